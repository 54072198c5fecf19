/*
 * Immutable record of one finished session: per-stage and total durations in milliseconds, budget
 * and failure flags, completion time, and optional face-detection, capture-timing, fraud-check and
 * time-split details, which default to null, false or zero when omitted.
 */
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

public sealed record CompletedSessionTelemetry(
    string SessionId,
    ScannerFamily ScannerFamily,
    IReadOnlyDictionary<PipelineStage, double> StageDurationsMs,
    double TotalMs,
    bool ExceededBudget,
    bool Failed,
    DateTime CompletedAtUtc,
    FaceDetectionTier? FaceTier = null,
    bool FaceFromBackChannel = false,
    CaptureTimings? CaptureTimings = null,
    FaceDetectionModelMode? FaceModelMode = null,
    int FraudChecksTotal = 0,
    int FraudChecksDropped = 0,
    double MachineMs = 0,
    double OperatorWaitMs = 0,
    double MrzRecoveryMs = 0);
