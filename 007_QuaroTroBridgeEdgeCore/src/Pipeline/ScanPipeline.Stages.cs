/*
 * Each stage method takes an immutable ScanSession and returns a copy made with `with` that
 * carries the stage's outputs. Most stages time their work, then report it through
 * Events.OnStageCompleted and the logger. The OCR stage reads the capture candidates, picks a best
 * result and promotes military identity data. When neither a barcode nor a promotion gave identity
 * data, it tries MRZ recovery, whose data can replace the session's barcode data. The scoring
 * stage skips sessions without identity evidence, then resolves the jurisdiction and scores fraud.
 * The persist stage stores the folder path, and the webcam step attaches a JPEG snapshot when a
 * frame arrives in time.
 */
using System.Diagnostics;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Jurisdiction;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Scoring;
using QuaroTro.Bridge.Edge.Core.Webcam;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Channels;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Executes the scan pipeline stages in sequence.
/// </summary>
public sealed partial class ScanPipeline : IScanPipeline
{
    private enum MrzRecoveryStrategy
    {
        /// <summary>
        /// None is zero, so it is the value of an unassigned field of this enum.
        /// </summary>
        None = 0,
        PerResult = 1,
        CombinedChannel = 2,
        LineSet = 3,
        VisPreprocessed = 4,
    }

    /// <summary>
    /// OCR stage: runs the OCR service over the session's candidates, promotes
    /// military identity data and, when no barcode was decoded, tries a cheap MRZ recovery.
    /// </summary>
    private async Task<ScanSession> RunOcrAsync(
        ScanSession session,
        CancellationToken ct,
        Task<MrzRecovery?> earlyMrzTask)
    {
        // Handheld-only captures only get their stage set, so OcrResults and BestOcrResult keep
        // whatever values they already had.
        if (session.Captured.IsHandheldOnly)
            return CompleteStage(session, PipelineStage.OcrComplete, _ => session with { Stage = PipelineStage.OcrComplete });

        // If settings fail to load, `?.` yields null, which does not equal false, so the full OCR
        // path still runs.
        if (TryLoadUserSettings()?.OcrVisualEnabled == false)
        {
            // A decoded barcode already supplies identity, so OCR is skipped entirely; otherwise
            // only the MRZ path is tried.
            if (session.BarcodeSource != BarcodeDataSource.None)
                return CompleteStage(session, PipelineStage.OcrComplete, _ => session with { Stage = PipelineStage.OcrComplete });

            return await RunMrzOnlyAsync(session, ct, earlyMrzTask);
        }

        var stopwatch = Stopwatch.StartNew();
        var (candidates, labels, budgets) = BuildOcrCandidates(session, _irCandidateBudgetMs, false, _ocrCandidateOptions);
        // With zero candidates the OCR service is not called and the results stay empty.
        TaggedOcrResult[] results = candidates.Length == 0
            ? Array.Empty<TaggedOcrResult>()
            : await _ocrService.RunOcrAsync(candidates, labels, budgets, ct);

        var best = OcrWinnerSelector.SelectBest(results, session.BarcodeData);
        var promoted = EdipiExtractor.PromoteFromResults(session.BarcodeData, results);
        // A different reference from PromoteFromResults counts as a promotion; the same instance
        // means nothing was promoted.
        var militaryPromoted = !ReferenceEquals(promoted, session.BarcodeData);
        ExtractedBarcodeData? mrzData = null;
        string? mrzText = null;

        // Recovery runs only when no identity source exists yet, so decoded or promoted data is
        // never overwritten by MRZ data.
        if (session.BarcodeSource == BarcodeDataSource.None && !militaryPromoted)
        {
            var recovery = await TryCheapFirstPassMrzAsync(session, results, earlyMrzTask, ct);
            if (recovery.Data is not null)
            {
                mrzText = recovery.MrzText;
                // A tolerant recovery does not trust the date of birth.
                mrzData = recovery.Tolerant
                    ? recovery.Data with { DateOfBirth = null }
                    : recovery.Data;
            }
        }

        // Stopped before the session is rebuilt, so the reported time covers OCR plus MRZ recovery
        // only.
        stopwatch.Stop();

        var barcodeData = promoted;
        var barcodeSource = session.BarcodeSource;
        var mrz = session.MrzData;
        // Here no promotion happened, so MRZ data replaces the original barcode data. Any MrzData
        // already on the session is kept; the recovered text only fills a null.
        if (mrzData is not null)
        {
            barcodeData = mrzData;
            barcodeSource = BarcodeDataSource.OcrMrzDecoded;
            mrz ??= mrzText;
        }

        var updated = session with
        {
            Stage = PipelineStage.OcrComplete,
            OcrResults = results,
            BestOcrResult = best,
            BarcodeData = barcodeData,
            BarcodeSource = barcodeSource,
            MrzData = mrz,
        };

        // Label extraction is applied only for scanner families whose hardware decodes barcodes
        // itself.
        if (ScannerBarcodeCapabilities.HasVendorBarcodeDecode(session.ScannerFamily))
            updated = MaybeApplyOcrLabelExtraction(updated);

        Events.OnStageCompleted(updated, PipelineStage.OcrComplete, stopwatch.Elapsed);
        _logger.LogDebug(
            "OCR {SessionId}: {Count} results, best={Engine} confidence={Confidence:F2} militaryPromoted={Promoted} mrzPromoted={MrzPromoted} ({ElapsedMs}ms)",
            updated.SessionId, results.Length, best.Engine, best.Confidence, militaryPromoted, mrzData is not null, stopwatch.ElapsedMilliseconds);
        return updated;
    }

    /// <summary>
    /// Runs the OCR stage; an OCR failure (other than cancellation or an operator review
    /// outcome) continues the scan without OCR data.
    /// </summary>
    private async Task<ScanSession> RunOcrWithSoftFailAsync(
        ScanSession session,
        CancellationToken ct,
        Task<MrzRecovery?>? earlyMrzTask)
    {
        try
        {
            // A null early MRZ task is replaced by NoEarlyMrz, so RunOcrAsync always receives a
            // task.
            return await RunOcrAsync(session, ct, earlyMrzTask ?? NoEarlyMrz);
        }
        catch (Exception ex) when (ex is not OperationCanceledException
                                   and not OcrReviewDiscardedException
                                   and not OcrReviewRescanException)
        {
            // The fallback keeps BarcodeData and BarcodeSource as they were and only clears the
            // OCR fields.
            _logger.LogWarning(ex, "OCR failed for {SessionId}, continuing without OCR data", session.SessionId);
            return session with
            {
                Stage = PipelineStage.OcrComplete,
                OcrResults = Array.Empty<TaggedOcrResult>(),
                BestOcrResult = TaggedOcrResult.Empty,
            };
        }
    }

    /// <summary>Scoring stage: resolves the jurisdiction and runs fraud scoring.</summary>
    private async Task<ScanSession> RunScoredAsync(ScanSession session, CancellationToken ct)
    {
        // These two skips match the OCR stage, so scoring never runs on data that stage did not
        // read.
        if (session.Captured.IsHandheldOnly)
            return CompleteStage(session, PipelineStage.Scored, _ => session with { Stage = PipelineStage.Scored });

        if (TryLoadUserSettings()?.OcrVisualEnabled == false)
            return CompleteStage(session, PipelineStage.Scored, _ => session with { Stage = PipelineStage.Scored });

        // Both conditions must hold. A military promotion leaves BarcodeSource at None but sets
        // BarcodeData, so such a session is still scored.
        if (session.BarcodeSource == BarcodeDataSource.None && session.BarcodeData is null)
        {
            _logger.LogInformation(
                "Scoring skipped for {SessionId}: no identity evidence (unknown scan)",
                session.SessionId);
            return CompleteStage(session, PipelineStage.Scored, _ => session with { Stage = PipelineStage.Scored });
        }

        // The jurisdiction is set before scoring because ScoreAsync receives it as an input.
        var jurisdiction = ResolveJurisdiction(session);
        session = session with { Jurisdiction = jurisdiction };

        var stopwatch = Stopwatch.StartNew();
        var result = await _fraudScoring.ScoreAsync(
            session.Captured,
            session.BarcodeData,
            session.BestOcrResult,
            session.Jurisdiction,
            ct,
            session.OcrResults);
        stopwatch.Stop();

        // A non-null jurisdiction from the scorer overrides the resolved one; a null keeps it.
        var scored = session with
        {
            Stage = PipelineStage.Scored,
            FraudScore = result.Score,
            Jurisdiction = result.Jurisdiction ?? session.Jurisdiction,
            TamperAnalysis = result.TamperAnalysis,
            FraudBreakdown = result.Breakdown,
            IsDemoCardSentinel = result.IsDemoCardSentinel,
            IsFraudFloorFromDegradedOcr = result.IsFraudFloorFromDegradedOcr,
        };

        Events.OnStageCompleted(scored, PipelineStage.Scored, stopwatch.Elapsed);
        _logger.LogDebug(
            "Scored {SessionId}: fraud={Score:F1} jurisdiction={Jur} ({ElapsedMs}ms)",
            scored.SessionId, result.Score, result.Jurisdiction?.Code, stopwatch.ElapsedMilliseconds);
        return scored;
    }

    /// <summary>Persist stage: writes the session and records its folder path.</summary>
    private async Task<ScanSession> RunPersistedAsync(ScanSession session, CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        // The persister writes the session and returns the folder path recorded on the persisted
        // copy.
        var folderPath = await _persister.PersistAsync(session, ct);
        stopwatch.Stop();

        var persisted = session with
        {
            Stage = PipelineStage.Persisted,
            SessionFolderPath = folderPath,
        };

        Events.OnStageCompleted(persisted, PipelineStage.Persisted, stopwatch.Elapsed);
        _logger.LogDebug(
            "Persisted {SessionId}: {Path} ({ElapsedMs}ms)",
            persisted.SessionId, folderPath, stopwatch.ElapsedMilliseconds);
        return persisted;
    }

    /// <summary>
    /// Attaches a JPEG webcam frame to the session. It returns the session unchanged when no camera
    /// is available, capture is disabled, no frame arrives, or capture fails; only cancellation
    /// escapes.
    /// </summary>
    private async Task<ScanSession> CaptureWebcamSnapshotAsync(
        ScanSession session,
        bool skipColdStartWait,
        CancellationToken ct)
    {
        if (_webcam is null || !_webcam.IsAvailable)
            return session;

        // Operator toggle: capture disabled → no wait and no frame grab.
        if (_webcamToggle is not null && !_webcamToggle.IsEnabled)
        {
            _logger.LogDebug(
                "Webcam snapshot skipped for {SessionId}: capture disabled by operator",
                session.SessionId);
            return session;
        }
        try
        {
            Bitmap? latest = null;
            // The inner finally disposes the grabbed bitmap after encoding, including on early
            // return or an exception.
            try
            {
                latest = _webcam.GrabLatestFrame();
                // No frame yet: poll until the snapshot wait expires.
                if (latest is null && !skipColdStartWait)
                {
                    // The wait has a 100 ms floor. With ScanSnapshotWaitMs at 50 the deadline is
                    // 100 ms, so the loop sleeps once, grabs again, then finds the deadline
                    // passed.
                    var deadline = DateTime.UtcNow + TimeSpan.FromMilliseconds(
                        Math.Max(100, _webcamOptions.ScanSnapshotWaitMs));
                    while (latest is null && DateTime.UtcNow < deadline)
                    {
                        // Cancellation is checked before each sleep; the
                        // OperationCanceledException is rethrown below rather than logged.
                        ct.ThrowIfCancellationRequested();
                        await Task.Delay(100, ct).ConfigureAwait(false);
                        latest = _webcam.GrabLatestFrame();
                    }
                }

                if (latest is null)
                {
                    _logger.LogInformation(
                        "Webcam snapshot skipped for {SessionId}: no frame within {TimeoutMs}ms",
                        session.SessionId, skipColdStartWait ? 0 : _webcamOptions.ScanSnapshotWaitMs);
                    return session;
                }

                // The frame is encoded to JPEG using the configured maximum width and quality;
                // only these bytes are kept on the session.
                var bytes = WebcamSnapshotEncoder.EncodeJpeg(
                    latest,
                    _webcamOptions.SnapshotMaxWidth,
                    _webcamOptions.SnapshotJpegQuality);
                _logger.LogDebug(
                    "Webcam snapshot captured for {SessionId}: {Bytes} bytes",
                    session.SessionId, bytes.Length);
                return session with { WebcamImage = bytes };
            }
            finally
            {
                latest?.Dispose();
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so a cancelled scan stops instead of being treated as a snapshot failure.
            throw;
        }
        catch (Exception ex)
        {
            // Snapshot failure must never block persistence.
            _logger.LogWarning(ex, "Webcam snapshot failed for {SessionId}", session.SessionId);
            return session;
        }
    }
}
