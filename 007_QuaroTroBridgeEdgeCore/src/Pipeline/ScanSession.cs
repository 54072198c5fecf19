#nullable enable

using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Jurisdiction;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Orientation;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Scoring;
using QuaroTro.Bridge.Edge.Core.Scoring.Tamper;
using QuaroTro.Bridge.Edge.Core.WatchBan;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// The central domain object threaded through the pipeline stages. Every
/// stage reads what earlier stages produced from the <em>same</em> record and
/// writes its own output onto a new instance (which is why every field is
/// <c>init</c>-only and stage outputs flow via <c>with</c>) — no stage can
/// half-init a session.
///
/// Field groups, all nullable until the stage that computes them has run:
///   • Source lineage: <see cref="SessionId"/>, <see cref="Stage"/>,
///     <see cref="ScannerFamily"/>, <see cref="CapturedAtUtc"/> — who created
///     the record and when.
///   • Captured + orientation: <see cref="Captured"/> (raw frames) and
///     <see cref="Orientation"/> (rotation/flip decision).
///   • Identity extraction: <see cref="BarcodeData"/>, <see cref="MrzData"/>,
///     <see cref="BarcodeSource"/>, plus the raw <see cref="OcrResults"/> /
///     <see cref="BestOcrResult"/> / <see cref="FaceResult"/> /
///     <see cref="WebcamImage"/>.
///   • Decision inputs: <see cref="FraudScore"/>, <see cref="Jurisdiction"/>,
///     <see cref="TamperAnalysis"/>, <see cref="FraudBreakdown"/>,
///     <see cref="IsDemoCardSentinel"/>, <see cref="IsFraudFloorFromDegradedOcr"/>.
///   • Outcomes: <see cref="Decision"/>, <see cref="WatchBanResult"/> and the
///     duplicate fields.
///   • Upload/save/cloud: <see cref="SessionFolderPath"/>,
///     <see cref="UploadedAtUtc"/>, <see cref="CrossBridgeAlert"/>,
///     <see cref="CloudVerdict"/>, <see cref="Override"/>, the cloud
///     profile/reference fields, and the <see cref="IsManualCheckIn"/> flag.
///   • Failure: <see cref="FailureReason"/> + <see cref="FailedAtStage"/> are
///     populated by <see cref="Fail"/>.
/// </summary>
public sealed record ScanSession
{
    // ── Source lineage ──────────────────────────────────────────────────

    /// <summary>Unique session id.</summary>
    public required string SessionId { get; init; }

    /// <summary>
    /// The last stage reached by this session, or <see cref="PipelineStage.Failed"/>
    /// once <see cref="Fail"/> has been applied.
    /// </summary>
    public required PipelineStage Stage { get; init; }

    // ── Captured + orientation ──────────────────────────────────────────

    /// <summary>Which scanner produced this capture.</summary>
    public required ScannerFamily ScannerFamily { get; init; }

    /// <summary>When the scan completed, in UTC.</summary>
    public required DateTime CapturedAtUtc { get; init; }

    /// <summary>The raw capture (front face image, optional back image).</summary>
    public CapturedSession? Captured { get; init; }

    /// <summary>
    /// The rotation/flip decision, or <c>null</c> for imageless (barcode-only)
    /// captures.
    /// </summary>
    public OrientationDecision? Orientation { get; init; }

    // ── Identity extraction ─────────────────────────────────────────────

    /// <summary>Decoded barcode fields, or <c>null</c> when nothing decoded.</summary>
    public ExtractedBarcodeData? BarcodeData { get; init; }

    /// <summary>MRZ text when the MRZ lane decoded something, <c>null</c> otherwise.</summary>
    public string? MrzData { get; init; }

    /// <summary>The source the barcode data came from, or <c>null</c> when nothing decoded.</summary>
    public BarcodeDataSource? BarcodeSource { get; init; }

    /// <summary>Every OCR result the scan produced.</summary>
    public TaggedOcrResult[]? OcrResults { get; init; }

    /// <summary>The best OCR result, or <c>null</c> when there is none.</summary>
    public TaggedOcrResult? BestOcrResult { get; init; }

    /// <summary>Face detection outcome, or <c>null</c> when the face lane didn't run.</summary>
    public FaceDetectionResult? FaceResult { get; init; }

    /// <summary>Raw webcam bytes, <c>null</c> for card-only sessions.</summary>
    public byte[]? WebcamImage { get; init; }

    // ── Decision inputs ─────────────────────────────────────────────────

    /// <summary>Fraud score; higher = more suspicious.</summary>
    public float? FraudScore { get; init; }

    /// <summary>Jurisdiction validation outcome, or <c>null</c> when no region could be resolved.</summary>
    public JurisdictionResult? Jurisdiction { get; init; }

    /// <summary>Structural tamper analysis, or <c>null</c> when none was produced.</summary>
    public TamperAnalysisResult? TamperAnalysis { get; init; }

    /// <summary>Per-contributor fraud breakdown, or <c>null</c> when none was set.</summary>
    public IReadOnlyList<FraudCheckBreakdown>? FraudBreakdown { get; init; }

    /// <summary>True when the DL number is one of the well-known demo-card sentinels.</summary>
    public bool IsDemoCardSentinel { get; init; }

    /// <summary>True when the fraud floor was set because of degraded OCR.</summary>
    public bool IsFraudFloorFromDegradedOcr { get; init; }

    // ── Outcomes ────────────────────────────────────────────────────────

    /// <summary>The client-side decision.</summary>
    public DecisionOutcome? Decision { get; init; }

    /// <summary>Watch/ban list check result, or <c>null</c> when no check ran.</summary>
    public WatchBanCheckResult? WatchBanResult { get; init; }

    /// <summary>Non-null when this scan's DL number matches the recent-duplicate history.</summary>
    public string? RecentDuplicateAlert { get; init; }

    /// <summary>Time since the prior scan of the same DL; <c>null</c> when no duplicate.</summary>
    public TimeSpan? DuplicateElapsed { get; init; }

    /// <summary>Session id of the prior scan matching the same DL; <c>null</c> when no duplicate.</summary>
    public string? DuplicatePriorSessionId { get; init; }

    // ── Upload / save / cloud ───────────────────────────────────────────

    /// <summary>
    /// Absolute path of the per-scan session folder, or <c>null</c> when it
    /// was not created.
    /// </summary>
    public string? SessionFolderPath { get; init; }

    /// <summary>When the session was uploaded; <c>null</c> while pending.</summary>
    public DateTime? UploadedAtUtc { get; init; }

    /// <summary>Non-blocking cross-bridge alert, or <c>null</c>.</summary>
    public CrossBridgeAlert? CrossBridgeAlert { get; init; }

    /// <summary>Cloud evaluation of this scan, or <c>null</c> when there was none.</summary>
    public CloudVerdict? CloudVerdict { get; init; }

    /// <summary>Reviewer override of the displayed outcome.</summary>
    public OverrideRecord? Override { get; init; }

    // Profile-card data lifted off the cloud scan-session record.
    /// <summary>The cloud member/profile id; <c>null</c> when there's no cloud record.</summary>
    public long? CloudProfileId { get; init; }
    /// <summary>The member's verified flag; <c>null</c> when the cloud didn't return one.</summary>
    public bool? ProfileVerified { get; init; }
    /// <summary>True for a manual check-in.</summary>
    public bool IsManualCheckIn { get; init; }
    /// <summary>The member's profile/reference image URL, or <c>null</c>.</summary>
    public string? ReferenceProfileImageUrl { get; init; }
    /// <summary>Whether the cloud reported a reference profile image; null when it didn't say.</summary>
    public bool? ReferenceProfileImageAvailable { get; init; }
    /// <summary>True when the reference image is a prior visit image for this same member.</summary>
    public bool ReferenceProfileImageIsPriorVisit { get; init; }
    /// <summary>The member's back image URL, or <c>null</c>.</summary>
    public string? ReferenceBackImageUrl { get; init; }
    /// <summary>Cloud flags text for the member-flagged banner.</summary>
    public string? CloudFlagsText { get; init; }
    /// <summary>Cloud station label, or <c>null</c> when the cloud returned no station.</summary>
    public string? RemoteStationName { get; init; }

    /// <summary>The source session id matched by the cloud, or <c>null</c>.</summary>
    public string? CloudSourceSessionId { get; init; }

    /// <summary>Set by <see cref="Fail"/>; <c>null</c> on success.</summary>
    public string? FailureReason { get; init; }

    /// <summary>The stage the pipeline was on when it failed; <c>null</c> on success.</summary>
    public PipelineStage? FailedAtStage { get; init; }

    /// <summary>Build the initial session for a completed capture.</summary>
    /// <param name="captured">A non-null capture.</param>
    public static ScanSession FromCapture(CapturedSession captured) =>
        new()
        {
            SessionId = captured.SessionId,
            Stage = PipelineStage.Captured,
            ScannerFamily = captured.ScannerFamily,
            CapturedAtUtc = captured.CapturedAtUtc,
            Captured = captured,
        };

    /// <summary>
    /// Mark this session failed at <paramref name="atStage"/>, capturing
    /// <paramref name="reason"/>.
    /// </summary>
    public ScanSession Fail(PipelineStage atStage, string reason) =>
        this with
        {
            Stage = PipelineStage.Failed,
            FailedAtStage = atStage,
            FailureReason = reason,
        };
}
