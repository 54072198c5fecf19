/*
 * Builds an immutable diagnostic record from a ScanSession. Build copies most session fields as
 * they are and hands the capture, decode, OCR-candidate and OCR-field projections to helper
 * methods. It then sums the supplied stage durations into a total. Null session collections become
 * empty arrays, so the list properties are never null. The duration map is copied into a new
 * read-only dictionary, so later edits to the caller's map do not reach the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Orientation;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Scoring;
using QuaroTro.Bridge.Edge.Core.Scoring.Tamper;
using QuaroTro.Bridge.Edge.Core.WatchBan;

namespace QuaroTro.Bridge.Edge.Core.Diagnostics;

/// <summary>
/// Immutable diagnostic snapshot derived from a completed or failed
/// <see cref="ScanSession"/>.
/// </summary>
public sealed partial record ScanAnalysisSnapshot
{
    public required string SessionId { get; init; }
    /// <summary>
    /// Last eight characters of SessionId, or the whole id when it is eight characters or fewer;
    /// see ComputeSessionIdSuffix.
    /// </summary>
    public required string SessionIdSuffix { get; init; }
    public required ScannerFamily ScannerFamily { get; init; }
    public required DateTime CapturedAtUtc { get; init; }

    /// <summary>Terminal pipeline stage reached.</summary>
    public required PipelineStage TerminalStage { get; init; }

    /// <summary>Failing stage, or null when the session completed successfully.</summary>
    public PipelineStage? FailedAtStage { get; init; }

    /// <summary>Failure reason copied from the session.</summary>
    public string? FailureReason { get; init; }

    /// <summary>Compact capture summary (image sizes and vendor flags).</summary>
    public required CaptureSnapshot Capture { get; init; }

    /// <summary>Orientation decision of the session.</summary>
    public OrientationDecision? Orientation { get; init; }

    /// <summary>Decode results.</summary>
    public required DecodeSnapshot Decode { get; init; }

    /// <summary>Every OCR candidate of the session.</summary>
    public required IReadOnlyList<OcrCandidateSnapshot> OcrCandidates { get; init; }

    /// <summary>Best-candidate OCR fields projection, or Empty.</summary>
    public required OcrFieldsProjection OcrFieldsProjection { get; init; }

    /// <summary>Face detection result of the session.</summary>
    public FaceDetectionResult? Face { get; init; }

    /// <summary>Fraud score of the session, or null.</summary>
    public float? FraudScore { get; init; }

    /// <summary>Per-scorer fraud breakdown.</summary>
    public required IReadOnlyList<FraudCheckBreakdown> FraudBreakdown { get; init; }

    /// <summary>Document-tamper analysis, or null.</summary>
    public TamperAnalysisResult? Tamper { get; init; }

    /// <summary>
    /// Copied unchanged from the session flag of the same name.
    /// </summary>
    public bool IsDemoCardSentinel { get; init; }

    /// <summary>
    /// Copied unchanged from the session flag of the same name.
    /// </summary>
    public bool IsFraudFloorFromDegradedOcr { get; init; }

    /// <summary>Final decision verdict, or null if no decision was made.</summary>
    public DecisionVerdict? Verdict { get; init; }

    /// <summary>Structured decision reasons.</summary>
    public required IReadOnlyList<ReviewReason> Reasons { get; init; }

    /// <summary>Evidence profile of the decision.</summary>
    public EvidenceProfile? Evidence { get; init; }

    /// <summary>Watch / ban list check result.</summary>
    public WatchBanCheckResult? WatchBan { get; init; }

    /// <summary>Recent-duplicate alert of the session.</summary>
    public string? RecentDuplicateAlert { get; init; }

    /// <summary>Cloud verdict of the session.</summary>
    public CloudVerdict? CloudVerdict { get; init; }

    /// <summary>Session folder name, or null when the session has no folder path.</summary>
    public string? SessionFolderName { get; init; }

    /// <summary>Duration of each pipeline stage.</summary>
    public required IReadOnlyDictionary<PipelineStage, double> StageDurationsMs { get; init; }

    /// <summary>Sum of all stage durations.</summary>
    public required double TotalMs { get; init; }

    /// <summary>Machine time; the stage total when not supplied.</summary>
    public double MachineMs { get; init; }

    /// <summary>Wall-clock wait attributable to the operator.</summary>
    public double OperatorWaitMs { get; init; }

    /// <summary>Wall-clock spent on MRZ recovery.</summary>
    public double MrzRecoveryMs { get; init; }

    /// <summary>
    /// Build a snapshot from a completed or failed <see cref="ScanSession"/>.
    /// </summary>
    public static ScanAnalysisSnapshot Build(
        ScanSession session,
        IReadOnlyDictionary<PipelineStage, double> stageDurationsMs,
        double operatorWaitMs = 0.0,
        double mrzRecoveryMs = 0.0,
        double machineMs = 0.0)
    {
        // Both arguments are used below, so a null argument throws here before any helper runs.
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(stageDurationsMs);

        // A missing capture is allowed; the helper then returns an all-zero, all-false capture
        // summary.
        CaptureSnapshot captureSnapshot = BuildCaptureSnapshot(session.Captured);
        DecodeSnapshot decodeSnapshot = BuildDecodeSnapshot(session);
        IReadOnlyList<OcrCandidateSnapshot> candidateSnapshots = BuildOcrCandidates(session);
        OcrFieldsProjection projection = BuildOcrFieldsProjection(session);

        // The total is a plain sum of every entry. For example, durations of 120 and 30.5 give
        // 150.5. An empty map gives 0.
        double total = 0.0;
        foreach (KeyValuePair<PipelineStage, double> kvp in stageDurationsMs)
            total += kvp.Value;

        string sessionIdSuffix = ComputeSessionIdSuffix(session.SessionId);

        // When the session has no decision, Verdict and Evidence stay null and Reasons becomes an
        // empty array. MachineMs falls back to the stage total unless machineMs is positive. For
        // example, a total of 150.5 with the default 0 gives 150.5, while 140 gives 140.
        // SessionFolderName keeps only the last path segment, so a path that ends in a separator
        // yields an empty string.
        return new ScanAnalysisSnapshot
        {
            SessionId = session.SessionId,
            SessionIdSuffix = sessionIdSuffix,
            ScannerFamily = session.ScannerFamily,
            CapturedAtUtc = session.CapturedAtUtc,
            TerminalStage = session.Stage,
            FailedAtStage = session.FailedAtStage,
            FailureReason = session.FailureReason,
            Capture = captureSnapshot,
            Orientation = session.Orientation,
            Decode = decodeSnapshot,
            OcrCandidates = candidateSnapshots,
            OcrFieldsProjection = projection,
            Face = session.FaceResult,
            FraudScore = session.FraudScore,
            FraudBreakdown = session.FraudBreakdown ?? Array.Empty<FraudCheckBreakdown>(),
            Tamper = session.TamperAnalysis,
            IsDemoCardSentinel = session.IsDemoCardSentinel,
            IsFraudFloorFromDegradedOcr = session.IsFraudFloorFromDegradedOcr,
            Verdict = session.Decision?.Verdict,
            Reasons = session.Decision?.Reasons ?? Array.Empty<ReviewReason>(),
            Evidence = session.Decision?.Evidence,
            WatchBan = session.WatchBanResult,
            RecentDuplicateAlert = session.RecentDuplicateAlert,
            CloudVerdict = session.CloudVerdict,
            SessionFolderName = string.IsNullOrEmpty(session.SessionFolderPath)
                ? null
                : Path.GetFileName(session.SessionFolderPath!),
            StageDurationsMs = new ReadOnlyDictionary<PipelineStage, double>(
                stageDurationsMs.ToDictionary(kv => kv.Key, kv => kv.Value)),
            TotalMs = total,
            MachineMs = machineMs > 0.0 ? machineMs : total,
            OperatorWaitMs = operatorWaitMs,
            MrzRecoveryMs = mrzRecoveryMs,
        };
    }

    /// <summary>
    /// Uses the ^8.. range to take the tail. For example, "ABCDEF0123456789" becomes "23456789",
    /// and "ABC" is returned unchanged.
    /// </summary>
    private static string ComputeSessionIdSuffix(string sessionId)
    {
        // Last 8 chars of the session id.
        return sessionId.Length <= 8 ? sessionId : sessionId[^8..];
    }

    /// <summary>
    /// Summarises the captured images as byte counts and the vendor data as presence flags, so the
    /// snapshot holds no image data.
    /// </summary>
    private static CaptureSnapshot BuildCaptureSnapshot(CapturedSession? captured)
    {
        // Without a capture, every count is zero, every flag is false, the security text is null
        // and the rotation is RotateNoneFlipNone. Consumers can therefore read Capture without a
        // null check.
        if (captured is null)
        {
            return new CaptureSnapshot
            {
                IrFrontBytes = 0,
                IrBackBytes = 0,
                VisFrontBytes = 0,
                VisBackBytes = 0,
                UvFrontBytes = 0,
                UvBackBytes = 0,
                HasRawBarcode = false,
                HasRawMrz = false,
                HasVendorParsed = false,
                HasVendorBarcode = false,
                HasVendorMrz = false,
                VendorSecurityRaw = null,
                VendorIrCheckFailed = false,
                VendorUvCheckFailed = false,
                HasVendorPhoto = false,
                NormalizationAppliedRotation = RotateFlipType.RotateNoneFlipNone,
                IsHandheldOnly = false,
            };
        }

        // Image sizes go through BytesOrZero, so a missing image reads as 0. Raw barcode or MRZ
        // text that is empty or whitespace only counts as absent.
        CaptureSnapshot snapshot = new CaptureSnapshot
        {
            IrFrontBytes = BytesOrZero(captured.IrFrontImage),
            IrBackBytes = BytesOrZero(captured.IrBackImage),
            VisFrontBytes = BytesOrZero(captured.VisFrontImage),
            VisBackBytes = BytesOrZero(captured.VisBackImage),
            UvFrontBytes = BytesOrZero(captured.UvFrontImage),
            UvBackBytes = BytesOrZero(captured.UvBackImage),
            HasRawBarcode = !string.IsNullOrWhiteSpace(captured.RawBarcodeData),
            HasRawMrz = !string.IsNullOrWhiteSpace(captured.RawMrzData),
            HasVendorParsed = captured.VendorParsed is not null,
        };

        // When VendorParsed or VendorSecuritySignals is null, the null-conditional chains leave
        // the flags false and VendorSecurityRaw null, matching the no-capture summary.
        snapshot.HasVendorBarcode = captured.VendorParsed?.Barcode is not null;
        snapshot.HasVendorMrz = captured.VendorParsed?.Mrz is not null;
        snapshot.VendorSecurityRaw = captured.VendorSecuritySignals?.Raw;
        snapshot.VendorIrCheckFailed = captured.VendorSecuritySignals?.IrCheckFailed ?? false;
        snapshot.VendorUvCheckFailed = captured.VendorSecuritySignals?.UvCheckFailed ?? false;
        byte[]? photo = captured.PhotoImage;
        // A photo counts as present only when the array is non-null and has at least one byte. An
        // empty array is treated the same as no photo.
        snapshot.HasVendorPhoto = photo is { Length: > 0 };
        snapshot.NormalizationAppliedRotation = captured.NormalizationAppliedRotation;
        snapshot.IsHandheldOnly = captured.IsHandheldOnly;

        return snapshot;
    }

    /// <summary>
    /// Produces one snapshot per OCR result, in the session's order. Index is the position in the
    /// array.
    /// </summary>
    private static IReadOnlyList<OcrCandidateSnapshot> BuildOcrCandidates(ScanSession session)
    {
        TaggedOcrResult[]? results = session.OcrResults;
        // A null or empty result array yields an empty list rather than null.
        if (results is null || results.Length == 0)
            return Array.Empty<OcrCandidateSnapshot>();

        // The winner is matched only when BestOcrResult exists and has text. Each result for which
        // IsSameCandidateAs returns true is marked as a winner.
        TaggedOcrResult? winner = session.BestOcrResult;
        List<OcrCandidateSnapshot> list = new List<OcrCandidateSnapshot>(results.Length);
        for (int i = 0; i < results.Length; i++)
        {
            TaggedOcrResult result = results[i];
            list.Add(new OcrCandidateSnapshot
            {
                Index = i,
                Engine = result.Engine,
                Confidence = result.Confidence,
                TextLength = result.Text?.Length ?? 0,
                Duration = result.Duration,
                HasText = result.HasText,
                IsWinner = winner is not null && winner.HasText && result.IsSameCandidateAs(winner),
                Text = result.Text ?? string.Empty,
            });
        }
        return list;
    }

    /// <summary>
    /// The projection needs both the best candidate's OCR text and decoded barcode data. If either
    /// is missing, or the text is blank, it returns the shared Empty value.
    /// </summary>
    private static OcrFieldsProjection BuildOcrFieldsProjection(ScanSession session)
    {
        string? ocrText = session.BestOcrResult?.Text;
        if (string.IsNullOrWhiteSpace(ocrText) || session.BarcodeData is null)
            return OcrFieldsProjection.Empty;

        // The null-forgiving operator is sound here because the blank-text check above has already
        // returned for null text.
        return OcrFieldsProjection.From(ocrText!, session.BarcodeData);
    }

    /// <summary>
    /// Returns 0 for a null array and the array length otherwise. The method is internal, so other
    /// code in the assembly can reuse it.
    /// </summary>
    internal static int BytesOrZero(byte[]? bytes)
    {
        return bytes is null ? 0 : bytes.Length;
    }
}
