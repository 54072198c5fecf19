namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// The separate fraud feedback streams; each member names one channel.
/// </summary>
public enum FraudFeedbackChannel
{
    IrTelemetry,
    LayoutSamples,
    UvTelemetry,
    UvProfiles,
    OcrQuality,
    PortraitOutcome,
    ScoringFeedback,
    TamperFeedback,
    ScoringCandidates,
}
