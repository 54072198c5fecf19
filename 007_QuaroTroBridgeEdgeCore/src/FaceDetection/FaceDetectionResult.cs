using System.Drawing;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// A refusal keeps CroppedJpeg null and reports RefusedReason plus the nearest-miss figures so the
/// caller can see how close a candidate came.
/// </summary>
public sealed record FaceDetectionResult(
    byte[]? CroppedJpeg,
    FaceDetectionTier TierUsed,
    float Confidence,
    RotateFlipType AppliedRotation,
    bool IsFromIr,
    bool IsFromBackChannel = false,
    float DetectionAreaFraction = 0.0f,
    float DetectionSkinFraction = 0.0f,
    // Which escalation rung produced this crop; null on a refusal.
    PortraitEscalationRung? EscalationRung = null,
    // Number of candidate regions screened.
    int ScreenedCandidates = 0,
    PortraitDiscriminator.RejectReason? RefusedReason = null,
    // The closest screened candidate (0 = none screened), reported on refusal.
    float NearestMissAreaFraction = 0.0f,
    float NearestMissContrast = 0.0f,
    float NearestMissSkinFraction = 0.0f,
    // The deepest escalation rung that was attempted.
    PortraitEscalationRung? DeepestRungAttempted = null)
{
    /// <summary>
    /// Shared instance for "nothing found": every optional diagnostic stays at its default, so
    /// RefusedReason and both rungs are null.
    /// </summary>
    public static FaceDetectionResult None { get; } = new(
        CroppedJpeg: null,
        TierUsed: FaceDetectionTier.None,
        Confidence: 0.0f,
        AppliedRotation: RotateFlipType.RotateNoneFlipNone,
        IsFromIr: false,
        IsFromBackChannel: false);

    /// <summary>
    /// An empty array counts as no face, not only null, so callers can test this alone instead of
    /// checking TierUsed.
    /// </summary>
    public bool HasFace => CroppedJpeg is { Length: > 0 };
}
