using System.Drawing;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Orientation;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using QuaroTro.Bridge.Edge.Core.Webcam;
using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

public sealed partial class ScanPipeline : IScanPipeline
{
    public async Task<ScanSession> ProcessAsync(CapturedSession captured, CancellationToken ct)
    {
        var session = ScanSession.FromCapture(captured);

        _logger.LogInformation(
            "Pipeline started for session {SessionId}, scanner {Family}",
            session.SessionId, session.ScannerFamily);

        // The scan is dropped before OnSessionStarted, so subscribers see only a failure for it
        // and never a start. It is also not persisted.
        if (ShouldSuppressPostHandheld(captured))
        {
            var suppressed = session.Fail(PipelineStage.Captured, "Suppressed: evidence-empty scan within handheld suppression window");
            _logger.LogInformation(
                "PL-17 suppression: dropping {SessionId} from {Family} (no barcode, no MRZ) within {WindowSeconds:F1}s of last handheld success",
                session.SessionId, session.ScannerFamily,
                _handheldSuppression?.SuppressionWindow.TotalSeconds ?? 0);
            // The window is logged as 0 when no handheld suppression is configured.
            Events.OnSessionFailed(suppressed);
            return suppressed;
        }

        Events.OnSessionStarted(session);

        try
        {
            // Pull min-age from the master portal so image-cut verdicts
            // reflect the bar's current setting. Skipped while offline.
            if (_settingsSync is { } sync && _networkHealth?.IsOffline != true)
            {
                // The sync gets a 3-second budget so a slow portal cannot hold up the scan. Only
                // cancellation gets out of it, and the outer catch turns that into a failed session.
                await sync.TrySyncMinAgeAsync(ct, TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            }

            // Early IR+MRZ overlap: start the MRZ scan in parallel with orientation.
            // It is cancelled as soon as decode or recovery no longer needs it.
            CancellationTokenSource? earlyIrMrzCts = null;
            Task<MrzRecovery?>? earlyIrMrzTask = null;
            if (ShouldStartEarlyIrMrzOverlap(captured))
            {
                // The token is linked to the caller's ct, so cancelling the whole pipeline also
                // stops the overlap, while earlyIrMrzCts can stop it alone without touching the
                // rest of the scan.
                earlyIrMrzCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                earlyIrMrzTask = RunEarlyIrMrzOverlapAsync(captured, earlyIrMrzCts.Token);
            }

            try
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    session = await RunOrientedAsync(session, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Orientation failed for {SessionId}, continuing with default",
                        session.SessionId);
                    // Fall back to an unrotated orientation without consensus and
                    // mark the stage as oriented so downstream stages proceed.
                    // A zero confidence that is not high confidence marks this orientation as a
                    // fallback rather than a real decision.
                    session = session with
                    {
                        Stage = PipelineStage.Oriented,
                        Orientation = new OrientationDecision(
                            Rotation: RotateFlipType.RotateNoneFlipNone,
                            AggregateConfidence: 0f,
                            Votes: Array.Empty<OrientationVote>(),
                            IsHighConfidence: false),
                    };
                }

                ct.ThrowIfCancellationRequested();
                session = RunDecoded(session);
                // This runs right after decode, so that later handheld-suppression checks see the
                // success even if a later stage fails.
                NoteHandheldSuccessIfApplicable(session);

                // Cancel early IR+MRZ as soon as decode confirms identity. The MRZ recovery
                // path below short-circuits on BarcodeSource != None, so leaving the early task
                // running just wastes a SmartFormat/IR-MRZ pass on data we no longer need.
                if (session.BarcodeSource != BarcodeDataSource.None)
                {
                    earlyIrMrzCts?.Cancel();
                }

                ct.ThrowIfCancellationRequested();
                ScanSession afterOcr;
                ScanSession faceSession;
                using (var ocrFaceCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // Full-card OCR can block for tens of seconds. Face detection touches Emgu CV
                    // DNN (often the longest tail). Launch face as a sibling so it overlaps OCR
                    // instead of serializing the full visual stack.
                    var ocrTask = RunOcrWithSoftFailAsync(session, ocrFaceCts.Token, earlyIrMrzTask);
                    var faceSessionTask = RunFaceWithSoftFailAsync(session, ocrFaceCts.Token);
                    // Only OCR is awaited here. The face task keeps running so that it can still
                    // be cancelled below when OCR comes back blank.
                    afterOcr = await ocrTask;
                    ct.ThrowIfCancellationRequested();

                    // When barcode/MRZ did not prove identity, run the image recovery
                    // paths; otherwise the early IR+MRZ task is no longer needed.
                    if (QuaroTro.Bridge.Edge.Core.Decision.IdentityLessScanPolicy.ShouldShipFullCardImages(
                            afterOcr.Captured.IsHandheldOnly,
                            afterOcr.BarcodeSource,
                            afterOcr.MrzData,
                            afterOcr.BarcodeData))
                    {
                        var bundleUser = TryLoadUserSettings();
                        // Win-of-visual-gate: if the operator has disabled OCR-OnDevice,
                        // skip the recovery race and run only the image-barcode fallback.
                        // Cancel the early-IR-MRZ task first because the fallback runs
                        // sequentially below.
                        if (bundleUser?.OcrVisualEnabled == false)
                        {
                            // The fallback runs sequentially here, so the early MRZ pass is
                            // stopped first to keep it from competing with it.
                            earlyIrMrzCts?.Cancel();
                            afterOcr = await MaybeApplyImageBarcodeFallbackAsync(
                                afterOcr, ct, promptSoftRescan: false
                            );
                        }
                        else
                        {
                            // Unknown-path white/UV: fallback image-barcode (DM/QR) folded into
                            // the existing parallel block. The fallback is the preferred recovery,
                            // OCR is the safety net; the race below returns whichever lands
                            // MRZ + face proof first and cancels the loser.
                            afterOcr = await RaceUnknownPathRecoveryAsync(
                                afterOcr, earlyIrMrzTask, earlyIrMrzCts, ct
                            );
                        }

                        // 3rd-party readers own barcode decode; OCR still labels the card for
                        // sender JSON (DL#, DOB, DT).
                        if (!QuaroTro.Bridge.Edge.Core.Scanning.ScannerBarcodeCapabilities
                                .HasVendorBarcodeDecode(afterOcr.ScannerFamily))
                        {
                            afterOcr = MaybeApplyOcrLabelExtraction(afterOcr);
                        }
                    }
                    else
                    {
                        // When identity is already proven there is no recovery race, so nothing
                        // else will consume the early MRZ result.
                        earlyIrMrzCts?.Cancel();
                    }

                    // Blank OCR carries no identity evidence: cancel the face DNN instead of
                    // waiting for it.
                    if (ShouldCancelFaceForBlankOcr(afterOcr))
                    {
                        // This cancels only the linked OCR/face source, not the caller's ct. The
                        // face task is awaited anyway so it is not left running past the using
                        // block that disposes its token source.
                        ocrFaceCts.Cancel();
                        await SwallowCancelAsync(faceSessionTask);
                        // The fallback session is built from the pre-OCR session, which matches
                        // what the face task itself was given, so MergeOcrAndFace sees the same
                        // base either way.
                        faceSession = session with { FaceResult = FaceDetectionResult.None };
                        _logger.LogInformation(
                            "Blank OCR session={SessionId}: cancelled face DNN (no identity evidence)",
                            afterOcr.SessionId);
                    }
                    else
                    {
                        faceSession = await faceSessionTask;
                    }
                }
                // The merge takes both branches because OCR and face ran concurrently from the
                // same starting session. Neither result includes the other's changes.
                session = MergeOcrAndFace(session, afterOcr, faceSession);

                // Identity still unproven: record the unknown result and offer a soft
                // rescan when the image path failed or the back image is missing.
                if (QuaroTro.Bridge.Edge.Core.Decision.IdentityLessScanPolicy.ShouldShipFullCardImages(
                        session.Captured.IsHandheldOnly,
                        session.BarcodeSource,
                        session.MrzData,
                        session.BarcodeData))
                {
                    _imageBarcodeMetrics?.RecordFinalUnknown(session.ScannerFamily);
                    var backMissing = !HasBackImage(session.Captured);
                    // A soft rescan is offered only when someone is subscribed to it. A missing
                    // back image triggers it even when SoftRescanWhenImageFails is off.
                    if (Events.HasSoftRescanSubscribers
                        && (_imageBarcodeOptions.SoftRescanWhenImageFails || backMissing))
                    {
                        await MaybePromptSoftRescanAsync(session, ct).ConfigureAwait(false);
                    }
                }

                ct.ThrowIfCancellationRequested();

                // OCR review gate. When the OCR confidence is below the user-
                // configured bar, the operator approves, edits, discards
                // (OcrReviewDiscardedException) or requests a rescan
                // (OcrReviewRescanException).
                session = await MaybeRunOcrReviewAsync(session, session.BestOcrResult ?? TaggedOcrResult.Empty, ct);
                ct.ThrowIfCancellationRequested();

                ct.ThrowIfCancellationRequested();
                session = await RunWebcamSnapAsync(
                        session,
                        ct,
                        partialWebcamEmptyBarcodeGate: session.BarcodeSource == BarcodeDataSource.None
                            && session.BarcodeData == null);
                ct.ThrowIfCancellationRequested();

                try
                {
                    session = await RunScoredAsync(session, ct);
                }
                catch (Exception score) when (score is not OperationCanceledException)
                {
                    _logger.LogWarning(score, "Scoring failed for {SessionId}, continuing with null score", session.SessionId);
                    // When scoring fails, the session is still marked Scored with a null score and
                    // jurisdiction, so the decision and save steps can still run. Cancellation is
                    // not caught here.
                    session = session with { Stage = PipelineStage.Scored, FraudScore = null, Jurisdiction = null };
                }

                ct.ThrowIfCancellationRequested();
                session = await RunDecidedAsync(session, ct);
                // Learning runs on the decided session before persistence, so a failed or
                // cancelled save does not undo it.
                _layoutLearner?.Learn(session);
                ct.ThrowIfCancellationRequested();
                session = await RunPersistedAsync(session, ct);
                Events.OnSessionCompleted(session);
                _logger.LogInformation(
                    "Pipeline completed for session {SessionId}: {Verdict}",
                    session.SessionId, session.Decision?.Verdict);
                return session;
            }
            finally
            {
                // Every exit path, including exceptions and cancellation, cancels and then awaits
                // the early MRZ task, so it never outlives this call or runs against a disposed
                // token source. Its cancellation is swallowed and any other fault is only logged,
                // because the pipeline result does not depend on it.
                if (earlyIrMrzTask != null)
                {
                    earlyIrMrzCts?.Cancel();
                    try
                    {
                        await earlyIrMrzTask.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception overlapEx)
                    {
                        _logger.LogWarning(overlapEx, "Early MRZ overlap task faulted for {SessionId}",
                            session.SessionId);
                    }
                }

                // Disposal comes only after the early task has been awaited, because the task
                // still observes this source's token.
                earlyIrMrzCts?.Dispose();
            }
        }
        catch (OcrReviewDiscardedException)
        {
            // Operator clicked Discard: fail the session and notify subscribers
            // without persisting it.
            _logger.LogInformation(
                "Session {SessionId} discarded by operator during OCR review",
                session.SessionId);
            session = session.Fail(PipelineStage.OcrComplete, "Operator discarded scan");
            Events.OnSessionFailed(session);
            return session;
        }
        catch (OcrReviewRescanException)
        {
            // Operator clicked Rescan: fail the session with its own reason and
            // notify subscribers without persisting it.
            _logger.LogInformation(
                "Session {SessionId} rescan requested by operator during OCR review",
                session.SessionId);
            session = session.Fail(PipelineStage.OcrComplete, "Operator requested rescan");
            Events.OnSessionFailed(session);
            return session;
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Pipeline cancelled for session {SessionId} at stage {Stage}",
                session.SessionId, session.Stage);
            // Fail keeps the stage reached when the cancel landed, so the persisted partial
            // session records how far the scan got.
            session = session.Fail(session.Stage, "Pipeline cancelled");

            // Persist whatever we did scan before the cancel landed.
            // CancellationToken.None on purpose: caller's ct is already
            // cancelled, so reusing it would kill the write.
            try
            {
                // This uses CancellationToken.None because the caller's token has already fired,
                // and reusing it would abort the write.
                var persisted = await RunPersistedAsync(
                    session, CancellationToken.None).ConfigureAwait(false);
                // RunPersistedAsync may advance Stage, so it is forced back to Failed; subscribers
                // and the caller must see this session as failed even when the partial write
                // succeeded.
                session = persisted with { Stage = PipelineStage.Failed };
                _logger.LogInformation(
                    "Pipeline cancellation finalized for {SessionId}: partial session persisted to {Path}",
                    session.SessionId, session.SessionFolderPath);
            }
            catch (Exception persistEx)
            {
                _logger.LogError(persistEx,
                    "Failed to persist cancelled session {SessionId} at stage {Stage}; partial data not recoverable",
                    session.SessionId, session.Stage);
            }

            Events.OnSessionFailed(session);
            return session;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Pipeline failed for session {SessionId} at stage {Stage}",
                session.SessionId, session.Stage);
            // Fail receives only the exception message. The stack trace is kept in the log entry
            // above.
            session = session.Fail(session.Stage, ex.Message);
            Events.OnSessionFailed(session);
            return session;
        }
    }
}
