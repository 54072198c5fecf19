using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Orientation;
using QuaroTro.Bridge.Edge.Core.Scanning;
using ZXing;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

public sealed partial class ScanPipeline : IScanPipeline
{
    private async Task<(CapturedSession captured, OrientationDecision decision)> ApplyFaceOrientationProbeAsync(
        ScanSession session,
        CapturedSession captured,
        OrientationDecision decision,
        CancellationToken ct)
    {
        // Handheld-only captures and a missing probe or normalizer leave the base orientation as
        // it was.
        if (_faceOrientationProbe is null || captured.IsHandheldOnly || _imageNormalizer is null)
            return (captured, decision);

        FaceOrientationVerdict verdict;
        try
        {
            verdict = await _faceOrientationProbe.ProbeOrientationAsync(
                new FaceOrientationRequest(
                    FrontVis: captured.VisFrontImage,
                    FrontIr: captured.IrFrontImage,
                    BackVis: captured.VisBackImage),
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "FaceOrientationProbe session={SessionId} failed; keeping base orientation", session.SessionId);
            return (captured, decision);
        }

        if (!verdict.ShouldApplyRotation) return (captured, decision);

        var rotation = verdict.Rotation;

        // On the M500 a back-channel winner rotates only the back trio;
        // every other case rotates all channels uniformly.
        var backTrioOnly = session.ScannerFamily == ScannerFamily.M500 && verdict.FromBackChannel;

        // Each with expression makes a copy, so the captured session passed in keeps its
        // original images.
        CapturedSession rotated;
        if (!backTrioOnly)
        {
            // Uniform rotation — front (IR/VIS/UV) and back (IR/VIS/UV)
            // all pass through _imageNormalizer.Rotate(image, rotation).
            rotated = captured with
            {
                IrFrontImage = _imageNormalizer.Rotate(captured.IrFrontImage, rotation),
                IrBackImage = _imageNormalizer.Rotate(captured.IrBackImage, rotation),
                VisFrontImage = _imageNormalizer.Rotate(captured.VisFrontImage, rotation),
                VisBackImage = _imageNormalizer.Rotate(captured.VisBackImage, rotation),
                UvFrontImage = _imageNormalizer.Rotate(captured.UvFrontImage, rotation),
                UvBackImage = _imageNormalizer.Rotate(captured.UvBackImage, rotation),

                // The face rotation is composed onto the rotation normalization already applied, so
                // the recorded total matches what the images have actually been through.
                NormalizationAppliedRotation =
                    ComposeRotation(captured.NormalizationAppliedRotation, rotation),
            };
        }
        else
        {
            // Only the back trio is rotated; the front channels stay as captured.
            rotated = captured with
            {
                IrBackImage = _imageNormalizer.Rotate(captured.IrBackImage, rotation),
                VisBackImage = _imageNormalizer.Rotate(captured.VisBackImage, rotation),
                UvBackImage = _imageNormalizer.Rotate(captured.UvBackImage, rotation),
            };
        }

        var newVote = new OrientationVote(rotation, OrientationSignal.FacePosition, verdict.WinningConfidence);
        // The face vote goes last, after the earlier votes, so the existing vote order is kept.
        var votes = new OrientationVote[decision.Votes.Length + 1];
        Array.Copy(decision.Votes, votes, decision.Votes.Length);
        votes[^1] = newVote;

        // A face verdict that is applied always marks the decision as high confidence. The
        // aggregate confidence never drops below its earlier value.
        var newDecision = decision with
        {
            Rotation = ComposeRotation(decision.Rotation, rotation),
            Votes = votes,
            AggregateConfidence = Math.Max(decision.AggregateConfidence, verdict.WinningConfidence),
            IsHighConfidence = true,
        };

        _logger.LogInformation(
            "FaceOrientationProbe session={SessionId} family={Family} applied {Rotation} scope={Scope} (c0={C0:F2} c90={C90:F2} c180={C180:F2} c270={C270:F2}); composed rotation={Composed}",
            session.SessionId, session.ScannerFamily, rotation,
            backTrioOnly ? "BackTrio" : "Uniform",
            verdict.ConfidenceAt0, verdict.ConfidenceAt90, verdict.ConfidenceAt180, verdict.ConfidenceAt270,
            newDecision.Rotation);

        return (rotated, newDecision);
    }

    private async Task<ScanSession> MaybeApplyImageBarcodeFallbackAsync(
        ScanSession session,
        CancellationToken ct,
        bool promptSoftRescan)
    {
        if (!_imageBarcodeOptions.Enabled || _imageBarcodeReader is null)
            return session;

        var captured = session.Captured;
        if (captured is null) return session;
        // The fallback runs only when the policy says full card images will be shipped. Otherwise
        // the session already has the identity it needs.
        if (!IdentityLessScanPolicy.ShouldShipFullCardImages(
            captured.IsHandheldOnly,
            session.BarcodeSource,
            session.MrzData,
            session.BarcodeData)) return session;

        // Settings at zero or below are raised to 1 so that CancelAfter and the per-candidate
        // timeout always get a positive value. For example, TotalBudgetMs = 0 becomes a 1 ms
        // budget.
        var budgetMs = Math.Max(1, _imageBarcodeOptions.TotalBudgetMs);
        var perCandidateMs = Math.Max(1, _imageBarcodeOptions.PerCandidateTimeoutMs);
        // A card has at most four quarter-turn orientations, so MaxRotations is held to the range
        // 1 to 4. For example, 6 becomes 4.
        var maxRotations = Math.Clamp(_imageBarcodeOptions.MaxRotations, 1, 4);
        var maxParallel = Math.Max(1, _imageBarcodeOptions.MaxParallelDecodes);
        var reader = _imageBarcodeReader;

        var candidates = EnumerateImageBarcodeCandidates(captured).ToArray();
        var sw = Stopwatch.StartNew();
        ct.ThrowIfCancellationRequested();

        // The linked source ends all decodes either when the caller cancels or when the total
        // budget runs out. The caller's own token is also passed separately, so the two kinds of
        // stop can be told apart.
        using var totalCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var workerLimiter = new SemaphoreSlim(maxParallel, maxParallel);

        totalCts.CancelAfter(budgetMs);

        // All jobs start at once, but the semaphore allows at most maxParallel decodes to run at
        // the same time.
        var jobs = new Task<string?>[candidates.Length];
        for (var i = 0; i < candidates.Length; i++)
            jobs[i] = DecodeChannelAsync(reader, candidates[i].Png, maxRotations, perCandidateMs,
                workerLimiter, totalCts.Token, ct);

        // Results are taken in candidate order; the first resolvable identity wins.
        Exception? deferredException = null;
        var winner = false;
        ScanSession? won = null;
        try
        {
            // Jobs are awaited in candidate order, so an earlier candidate wins even if a later
            // one finishes first. Once one wins, the loop stops and the remaining jobs are
            // cancelled below.
            for (var i = 0; i < jobs.Length; i++)
            {
                var raw = await jobs[i].ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(raw)) continue;
                var data = _barcodeDecoder.Decode(raw);
                if (data is null || !IdentityLessScanPolicy.HasResolvableIdentity(data)) continue;

                _logger.LogInformation(
                    "Image PDF417 fallback recovered identity for {SessionId} from {Channel} ({ElapsedMs}ms)",
                    session.SessionId, candidates[i].Name, sw.ElapsedMilliseconds);
                _imageBarcodeMetrics?.RecordImageDecodeWin(captured.ScannerFamily);
                won = session with
                {
                    BarcodeData = data,
                    BarcodeSource = BarcodeDataSource.ImageBarcodeDecoded,
                };
                winner = true;
                break;
            }
        }
        catch (Exception ex)
        {
            // The exception is held until the jobs are cancelled and drained, then rethrown below
            // with its original stack trace.
            deferredException = ex;
        }

        // Cancelling here stops every decode still running, whether a winner was found, none was
        // found or a job threw. Without it the drain loop below could wait out the whole budget.
        totalCts.Cancel();

        // Every job is drained before returning, so no decode keeps using the semaphore or token
        // sources after the using blocks dispose them.
        foreach (var job in jobs)
            await SwallowCancelAsync(job).ConfigureAwait(false);

        if (deferredException is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(deferredException).Throw();

        if (winner)
            return won!;

        _logger.LogInformation(
            "Image PDF417 fallback found no barcode for {SessionId} ({ElapsedMs}ms)",
            session.SessionId, sw.ElapsedMilliseconds);

        // A win never reaches this point, so the soft-rescan prompt and the final-unknown metric
        // are only ever recorded for a miss.
        if (!promptSoftRescan)
            return session;

        // No image decode win — fire the soft-rescan banner so the operator can
        // reposition the card.
        if (_imageBarcodeOptions.SoftRescanWhenImageFails
            && Events.HasSoftRescanSubscribers)
        {
            await MaybePromptSoftRescanAsync(session, ct).ConfigureAwait(false);
        }

        _imageBarcodeMetrics?.RecordFinalUnknown(captured.ScannerFamily);
        return session;
    }

    private async Task<ScanSession> MaybeRunOcrReviewAsync(
        ScanSession session,
        TaggedOcrResult best,
        CancellationToken ct)
    {
        if (_ocrReviewOptions is null) return session;
        // Only consult the runtime settings store when it yields settings; when none are
        // available the review gate proceeds.
        var userSettings = TryLoadUserSettings();
        // If no settings can be loaded, the review gate still runs. Only an explicit
        // OcrVisualEnabled = false turns it off.
        if (userSettings is not null && !userSettings.OcrVisualEnabled) return session;
        var threshold = _ocrReviewOptions.ConfirmThreshold;
        // A threshold of zero or below turns operator review off completely.
        if (threshold <= 0f) return session;

        var isHandheldOnly = session.Captured.IsHandheldOnly;
        if (isHandheldOnly && !_ocrReviewOptions.EnableOnHandheld) return session;

        // Salvage a partial label seed before the OCR-review gate so the
        // operator dialog has structured fields to display.
        var seedFromPartial = TryGetPartialLabelSeed(session, best);
        var hasSeed = seedFromPartial is not null;

        // When the OCR label path has already produced a full AAMVA identity,
        // the review dialog is not needed.
        if (session.BarcodeSource == BarcodeDataSource.OcrLabelExtracted
            && AamvaLabelOcrExtractor.IsFullIdentity(session.BarcodeData))
        {
            _logger.LogDebug(
                "OCR review skipped for {SessionId}: full AAMVA label identity recovered (OCR confidence {Confidence:F2})",
                session.SessionId, best.Confidence);
            return session;
        }

        if (!hasSeed && best.Confidence >= threshold) return session;

        // If an identity source other than None is already recorded, don't fire the
        // review gate — reviewing would demote that identity back to Unknown via Discard.
        if (!hasSeed && session.BarcodeSource != BarcodeDataSource.None)
        {
            _logger.LogDebug(
                "OCR review skipped for {SessionId}: identity already resolved by {Source} (OCR confidence {Confidence:F2})",
                session.SessionId, session.BarcodeSource, best.Confidence);
            return session;
        }

        // The dialog is the wrong UX for a fully-blank document. Structural proof —
        // no barcode, no MRZ, no OCR text at all — short-circuits to UnknownDocument
        // without invoking the modal.
        if (_ocrReviewOptions.TreatBlankDocumentAsUnknown &&
            UnrecognizableDocument.Matches(
                hasBarcode: session.BarcodeData is not null,
                hasMrz: session.MrzData is not null,
                hasOcrText: best.HasText,
                isHandheld: isHandheldOnly))
        {
            _logger.LogInformation(
                "Blank document detected for {SessionId}: no barcode, no MRZ, no OCR text. Classifying as UnknownDocument (skipping review gate).",
                session.SessionId);
            return session with { BestOcrResult = TaggedOcrResult.Empty };
        }

        // Auto-classify path: when the integrator hasn't opted into operator review, low
        // OCR confidence is just "we couldn't read this card". Skip the modal entirely and
        // clear the OCR result and barcode identity.
        if (!_ocrReviewOptions.PauseForOperatorReview)
        {
            _logger.LogInformation(
                "OCR confidence {Confidence:F2} below threshold {Threshold:F2} for {SessionId}; auto-classifying as unknown identity (PauseForOperatorReview is off)",
                best.Confidence, threshold, session.SessionId);
            return session with
            {
                BestOcrResult = TaggedOcrResult.Empty,
                BarcodeData = null,
                BarcodeSource = BarcodeDataSource.None,
            };
        }

        // RunContinuationsAsynchronously stops the UI thread that completes the response from
        // running the rest of this pipeline inline.
        var tcs = new TaskCompletionSource<OcrReviewResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        var request = new OcrReviewRequest(
            SessionId: session.SessionId,
            Ocr: best,
            OcrConfidence: best.Confidence,
            FrontPreview: session.Captured.IrFrontImage ?? session.Captured.VisFrontImage,
            BackPreview: session.Captured.IrBackImage ?? session.Captured.VisBackImage,
            Response: tcs)
        {
            // Pass the partial seed through so the operator dialog shows the
            // structured fields; it is only shown, never auto-confirmed.
            SeedBarcode = seedFromPartial ?? session.BarcodeData,
        };

        _logger.LogInformation(
            "OCR confidence {Confidence:F2} below threshold {Threshold:F2} for {SessionId}; awaiting operator review",
            best.Confidence, threshold, session.SessionId);

        // The event is raised only after the completion source exists, so a handler that answers
        // straight away can still complete it.
        Events.OnOcrReviewRequested(request);

        var phaseSw = Stopwatch.StartNew();
        OcrReviewResponse response;
        try
        {
            response = await tcs.Task.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Propagate the cancel-detach into the response task so an awaiter that
            // bypasses this `await` sees the same cancellation rather than hanging on
            // a task that never settles.
            tcs.TrySetCanceled(ct);
            throw;
        }
        finally
        {
            phaseSw.Stop();
            // The operator wait time is reported on every exit path, including cancellation.
            Events.OnPhaseObserved(session, PipelinePhase.OperatorWait, phaseSw.Elapsed);
        }

        switch (response.Choice)
        {
            case OcrReviewChoice.Discard:
                // Discard and Rescan end the session by throwing exceptions, not by returning a
                // session, so callers must catch these specific types.
                throw new OcrReviewDiscardedException();

            case OcrReviewChoice.Rescan:
                throw new OcrReviewRescanException();

            case OcrReviewChoice.SaveUnknown:
                _logger.LogInformation("Operator saved session {SessionId} with unknown identity", session.SessionId);
                // Drop both the OCR result and the barcode identity: the operator chose
                // to save the session as identity-unknown.
                return session with
                {
                    BestOcrResult = TaggedOcrResult.Empty,
                    BarcodeData = null,
                    BarcodeSource = BarcodeDataSource.None,
                };

            case OcrReviewChoice.Confirm:
                var edits = response.Edits;
                if (edits is not null)
                {
                    // Apply the operator's edits over the existing barcode data or the seed;
                    // a missing source becomes OcrLabelExtracted.
                    var synthesisedBarcodeData = ApplyOcrEdits(session.BarcodeData ?? seedFromPartial, edits);
                    // Edits never change an existing identity source. A source that is None or
                    // null is recorded as OcrLabelExtracted.
                    var resultBarcodeSource = session.BarcodeSource is null or BarcodeDataSource.None
                        ? BarcodeDataSource.OcrLabelExtracted
                        : session.BarcodeSource;
                    _logger.LogInformation("Operator confirmed session {SessionId} with edits applied", session.SessionId);
                    return session with
                    {
                        BarcodeData = synthesisedBarcodeData,
                        BarcodeSource = resultBarcodeSource,
                    };
                }
                // With no edits, the seed is promoted only when there is no barcode data already,
                // so existing data is never overwritten by a partial seed.
                if (seedFromPartial is not null && session.BarcodeData is null)
                {
                    _logger.LogInformation(
                        "Operator confirmed session {SessionId} with Partial AAMVA label seed",
                        session.SessionId);
                    return session with
                    {
                        BarcodeData = seedFromPartial,
                        BarcodeSource = BarcodeDataSource.OcrLabelExtracted,
                    };
                }
                _logger.LogInformation("Operator confirmed session {SessionId} without edits", session.SessionId);
                return session;

            default:
                // Choices not listed here are treated as Confirm without edits, and the session is
                // returned unchanged.
                _logger.LogWarning(
                    "Unknown OCR review choice {Choice} for {SessionId}; continuing as confirmed",
                    response.Choice, session.SessionId);
                return session;
        }
    }
}
