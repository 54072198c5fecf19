/*
 * Runs three scan-pipeline stages: the final access decision, face cropping with front/back
 * channel correction, and MRZ-only OCR recovery. Each stage returns a copy of the incoming
 * ScanSession with its Stage advanced, raises Events.OnStageCompleted with the stage's stopwatch
 * time, and logs a one-line summary. RunFaceWithSoftFailAsync wraps RunFaceCroppedAsync so that a
 * detector failure degrades to a session without face data. RunDecisionAsync merges local and peer
 * watch/ban checks, duplicate detection, an optional cloud verdict and the evidence profile, then
 * hands them all to the decision policy.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.WatchBan;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

public sealed partial class ScanPipeline : IScanPipeline
{
    /// <summary>
    /// Collects every decision input first and calls _decisionPolicy.Evaluate once. The returned
    /// session carries both the outcome and the inputs that produced it.
    /// </summary>
    public async Task<ScanSession> RunDecisionAsync(ScanSession session, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();

        var ocrText = session.BestOcrResult?.Text;
        // With no watch-ban checker configured, this falls back to a result with both flags false,
        // so the local side contributes no match.
        var localCheck = _watchBan?.Check(session.BarcodeData, ocrText) ?? new WatchBanCheckResult(false, false);
        var peerCheck = await ResolvePeerBanAsync(session, ocrText, ct).ConfigureAwait(false);
        var merged = MergeLocalAndPeer(localCheck, peerCheck);

        // BOS decides locally - middleware is optional reporting, not decision logic.
        var now = DateTimeOffset.Now;
        // utcNow drives the duplicate window and the policy clock. today is the local calendar
        // day, so date checks follow local time: late in the evening in a zone behind UTC, the UTC
        // date has already rolled over while today has not.
        var utcNow = now.UtcDateTime;
        var today = DateOnly.FromDateTime(now.DateTime);

        var dupIdentity = _duplicateDetector.CheckIdentity(session.BarcodeData, session.SessionId, utcNow);
        // The image duplicate check prefers the IR front image and falls back to the visible front
        // image when IR is missing. A hit on either identity or image counts as a duplicate.
        var dupImage = _duplicateDetector.IsDuplicate(session.SessionId, session.Captured.IrFrontImage ?? session.Captured.VisFrontImage);
        var isDuplicate = dupIdentity.IsDuplicate || dupImage;

        CloudVerdict? cloudVerdict = null;
        // A throwing verdict source is logged and treated as no verdict, so a cloud fault never
        // blocks the local decision.
        try { cloudVerdict = _cloudVerdictSource?.GetVerdictForSession(session.SessionId); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cloud verdict source threw for {SessionId}; treating as no verdict.", session.SessionId);
        }

        var profile = BuildEvidenceProfile(session, merged, cloudVerdict);

        // Cloud-authoritative gate config from the node settings client.
        // Edge-local appsettings is a best-effort fallback when the cloud
        // snapshot has not arrived yet (or the device is air-gapped).
        var dob = session.BarcodeData?.DateOfBirth;
        var expiration = session.BarcodeData?.ExpirationDate;
        // The comparison with true makes a null _settingsSync yield null instead of throwing. The
        // cloud minimum age is used only once the sync reports it has arrived.
        int? effectiveMinAge = _settingsSync?.HasMinAgeFromCloud == true
            ? _settingsSync.EffectiveMinAge
            : null;

        // The guard skips building the large boxed argument list when Debug logging is off.
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug(
                "Deciding {SessionId}: family={Family} barcode={Bc} mrz={Mrz} ocr={Ocr}({OcrConf:F2}) fraud={HasFraud}({FraudScore:F2}) face={Face} ir={Ir} uv={Uv} webcam={Webcam} orient={Orient:F2} military={Mil} offline={Offline} dob={Dob} exp={Exp} ban={Ban} watch={Watch} dup={Dup}",
                session.SessionId, profile.ScannerFamily, profile.HasBarcodeData, profile.HasMrzData,
                profile.HasOcrData, profile.OcrConfidence, profile.HasFraudScore, profile.FraudScore,
                profile.HasFaceCrop, profile.HasIrImages, profile.HasUvImages, profile.HasWebcamPhoto,
                profile.OrientationConfidence, profile.IsMilitaryDocument, profile.IsNetworkOffline,
                dob, expiration, merged.IsBanMatch, merged.IsWatchMatch, isDuplicate);
        }

        // The original verdict of a matching identity within the duplicate window is passed on as
        // priorVerdictWithinWindow.
        var outcome = _decisionPolicy.Evaluate(
            profile,
            dob, expiration,
            merged.IsBanMatch, merged.IsWatchMatch, isDuplicate,
            utcNow: utcNow,
            ageOptions: _ageOptions,
            fraudOptions: _fraudOptions,
            effectiveMinAge: effectiveMinAge,
            duplicateOptions: _duplicateOptions,
            priorVerdictWithinWindow: dupIdentity.OriginalVerdict,
            localToday: today);

        // Records whether this scan went to manual review, tagged with the adaptive scorer's model
        // version, or 0 when no scorer is present.
        _doorMetrics?.RecordScored(outcome.Verdict == DecisionVerdict.ManualReview,
            _adaptiveScorer?.ModelVersion ?? 0);

        sw.Stop();

        // Duplicate alert text, elapsed time and prior session id are copied from the identity
        // check only. An image-only duplicate sets isDuplicate but leaves these fields as that
        // check returned them.
        var result = session with
        {
            Stage = PipelineStage.Decided,
            Decision = outcome,
            RecentDuplicateAlert = dupIdentity.AlertText,
            DuplicateElapsed = dupIdentity.Elapsed,
            DuplicatePriorSessionId = dupIdentity.PriorSessionId,
            WatchBanResult = merged,
            CloudVerdict = cloudVerdict
        };

        // The scoring recorder sees the decided session before the stage-completed event is
        // raised.
        _scoringCandidateRecorder?.Record(result);
        Events.OnStageCompleted(result, PipelineStage.Decided, sw.Elapsed);
        _logger.LogInformation(
            "Decided {SessionId}: {Verdict} reasons=[{Reasons}] ({ElapsedMs}ms)",
            result.SessionId, outcome.Verdict,
            string.Join(", ", outcome.Reasons), sw.ElapsedMilliseconds);

        return result;
    }

    private async Task<ScanSession> RunFaceCroppedAsync(ScanSession session, CancellationToken ct)
    {
        // Handheld-only captures have no face candidate and no portrait
        // buffers: skip face detection entirely.
        if (session.Captured.IsHandheldOnly)
            return CompleteStage(session, PipelineStage.FaceCropped, _ => session);

        // The profile's PreferredSide is the reference for both swap decisions below.
        var profile = FaceCropProfileSelector.SelectFor(session.BarcodeData);
        var request = new FaceCropRequest(
            session.Captured.VisFrontImage,
            session.Captured.IrFrontImage,
            session.Captured.VisBackImage,
            session.Captured.IrBackImage,
            profile,
            // Webcam scan ride-along: the holder's quick-capture still is an
            // additional live portrait candidate.
            session.Captured.PhotoImage);

        // The stopwatch times only face detection. The side checks and swaps that follow are not
        // included in the reported elapsed time.
        var sw = Stopwatch.StartNew();
        var faceResult = await _faceDetector.DetectAsync(request, ct);
        sw.Stop();

        // A detection spanning most of its own channel is a full-bleed photo,
        // not a portrait anchor - rejecting it lets the side ranking below
        // fall through to the barcode-side probe.
        var usableAnchor = ChannelSideCanonicalizer.IsUsablePortraitAnchor(
            faceResult.HasFace, faceResult.DetectionAreaFraction);
        // An oversize face is still a detected face, so the result is rebuilt from the empty
        // result. Math.Max keeps the screened count at least 1 even if the detector reported 0, so
        // the log and session show that one candidate was refused.
        if (faceResult.HasFace && !usableAnchor)
        {
            _logger.LogInformation(
                "FaceCrop {SessionId}: rejecting oversize detection as a portrait anchor (areaFraction={Area:F3} tier={Tier}); falling through to barcode side probe",
                session.SessionId, faceResult.DetectionAreaFraction, faceResult.TierUsed);
            // Replace the rejected detection with an empty result that records
            // the screened candidate and why it was refused.
            faceResult = FaceDetectionResult.None with
            {
                ScreenedCandidates = Math.Max(faceResult.ScreenedCandidates, 1),
                RefusedReason = PortraitDiscriminator.RejectReason.TooLarge
            };
        }

        var capture = session.Captured;
        // A swap driven by the face happens only when the anchor is usable. The check also lets
        // ShouldSwapFrontBack see whether the face came from the back channel.
        if (capture is not null && usableAnchor &&
            ChannelSideCanonicalizer.ShouldSwapFrontBack(
                profile.PreferredSide, faceResult.HasFace, faceResult.IsFromBackChannel))
        {
            _logger.LogInformation(
                "FaceCrop {SessionId}: winning face is on the non-preferred side for profile {Profile} (preferred={Preferred} faceFromBack={FromBack}); swapping Fr/Bk channel pairs (mixed insertion — no Face Up toggle required)",
                session.SessionId, profile.Name, profile.PreferredSide, faceResult.IsFromBackChannel);
            capture = SwapChannelPairs(capture);
        }
        else if (!usableAnchor && capture is not null)
        {
            // No usable face anchor: probe the barcode's home slot. A PDF417
            // in the front slot means that slot holds the card back and the
            // channels are mislabelled.
            var barcodeSide = _barcodeSideLocator?.Locate(
                capture.VisFrontImage, capture.VisBackImage, ct) ?? BarcodeSide.Unknown;
            // This branch also runs when no face was found at all. A missing locator yields
            // BarcodeSide.Unknown, which goes through the same swap test as a located side.
            if (ChannelSideCanonicalizer.ShouldSwapFromBarcodeSide(
                    profile.PreferredSide, ToFrontChannelFlag(barcodeSide)))
            {
                _logger.LogInformation(
                    "FaceCrop {SessionId}: no usable face anchor; PDF417 decoded from the front slot for profile {Profile}, so that slot holds the card back; swapping Fr/Bk channel pairs",
                    session.SessionId, profile.Name);
                capture = SwapChannelPairs(capture);
            }
        }

        // Captured may now be the swapped copy, and FaceResult may be the rebuilt empty result,
        // not what the detector returned.
        var updated = session with
        {
            Stage = PipelineStage.FaceCropped,
            Captured = capture,
            FaceResult = faceResult
        };

        Events.OnStageCompleted(updated, PipelineStage.FaceCropped, sw.Elapsed);
        _logger.LogInformation(
            "FaceCrop {SessionId}: hasFace={HasFace} tier={Tier} profile={Profile} fromBack={FromBack} ({ElapsedMs}ms)",
            updated.SessionId, faceResult.HasFace, faceResult.TierUsed, profile.Name,
            faceResult.IsFromBackChannel, sw.ElapsedMilliseconds);
        return updated;
    }

    /// <summary>
    /// Any failure other than cancellation still advances the stage to FaceCropped with
    /// FaceDetectionResult.None, and the capture is left unswapped. Cancellation propagates so the
    /// pipeline stops.
    /// </summary>
    private async Task<ScanSession> RunFaceWithSoftFailAsync(ScanSession session, CancellationToken ct)
    {
        try
        {
            return await RunFaceCroppedAsync(session, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Face detection failed for {SessionId}, continuing without face data",
                session.SessionId);
            return session with
            {
                Stage = PipelineStage.FaceCropped,
                FaceResult = FaceDetectionResult.None
            };
        }
    }

    /// <summary>
    /// The optional earlyMrzTask is passed through to RecoverOcrMrzAsync so that an MRZ recovery
    /// started earlier can be reused.
    /// </summary>
    private async Task<ScanSession> RunMrzOnlyAsync(
        ScanSession session,
        CancellationToken ct,
        Task<MrzRecovery?>? earlyMrzTask = null)
    {
        var sw = Stopwatch.StartNew();

        var (candidates, sources, budgets) = BuildOcrCandidates(session, _irCandidateBudgetMs,
            includeLineRecoveryCandidates: true, _ocrCandidateOptions);
        // When no candidates are built, the OCR service is not called and MRZ recovery works from
        // an empty result set.
        var results = candidates.Length == 0
            ? Array.Empty<TaggedOcrResult>()
            : await _ocrService.RunOcrAsync(candidates, sources, budgets, ct);

        var mrzRecovery = await RecoverOcrMrzAsync(session, results, ct, earlyMrzTask);
        var recoveredMrzText = mrzRecovery.MrzText;
        var recoveredMrzLineCandidates = mrzRecovery.MrzLineCandidates;
        var barcodeData = mrzRecovery.Data;
        if (mrzRecovery.Tolerant && barcodeData is not null)
            // The line-set rescue aligned a valid DOB on a defective
            // issuer layout, but proved ONLY the identity digits (SAC).
            // The unanchored fixed-offset parse on that same garbage
            // produced a DOB nobody verified - under the age gate, a
            // plausible wrong DOB admits a minor. Trust the rescue's
            // identity; drop the parser's unverified date and let the
            // decision engine treat the identity as DOB-unverified.
            barcodeData = barcodeData with { DateOfBirth = null };

        sw.Stop();

        // Raw OCR output is used only for MRZ recovery and logging; the session itself gets empty
        // OCR fields. BarcodeData and BarcodeSource change only on a successful decode. MrzData
        // keeps any existing value and takes the recovered text only when a decode succeeded.
        var updated = session with
        {
            Stage = PipelineStage.OcrComplete,
            OcrResults = Array.Empty<TaggedOcrResult>(),
            BestOcrResult = TaggedOcrResult.Empty,
            BarcodeData = barcodeData ?? session.BarcodeData,
            BarcodeSource = barcodeData != null ? BarcodeDataSource.OcrMrzDecoded : session.BarcodeSource,
            MrzData = barcodeData is null ? session.MrzData : session.MrzData ?? recoveredMrzText
        };

        Events.OnStageCompleted(updated, PipelineStage.OcrComplete, sw.Elapsed);
        // For example, recovered text with no decoded data logs "decode-rejected", and a tolerant
        // decode logs "decoded-tolerant" even though its DateOfBirth was cleared above.
        var mrzDecodeOutcome = recoveredMrzText is null
            ? "no-mrz-shape"
            : barcodeData is null
                ? "decode-rejected"
                : mrzRecovery.Tolerant ? "decoded-tolerant" : "decoded-strict";
        // textLengths lists each OCR result's text length, with 0 for a null text, so empty
        // channel reads can be seen without logging the text itself.
        _logger.LogInformation(
            "OCR(MRZ-only) {SessionId}: results={Count} textLengths=[{TextLengths}] mrzLineCandidates={LineCandidates} mrzShapeFound={ShapeFound} combinedExtract={Combined} lineSetRecover={LineSet} visPreprocessed={VisPreprocessed} winningRotation={WinningRotation} orientationRetry={Retry} decode={Outcome} (visual OCR disabled) ({ElapsedMs}ms)",
            updated.SessionId,
            results.Length,
            string.Join(",", results.Select(r => r.Text?.Length ?? 0)),
            recoveredMrzLineCandidates,
            recoveredMrzText is not null,
            mrzRecovery.Strategy == MrzRecoveryStrategy.CombinedChannel,
            mrzRecovery.Strategy == MrzRecoveryStrategy.LineSet,
            mrzRecovery.Strategy == MrzRecoveryStrategy.VisPreprocessed,
            RotationTag(mrzRecovery.WinningRotation),
            mrzRecovery.UsedOrientationRetry,
            mrzDecodeOutcome,
            sw.ElapsedMilliseconds);

        return updated;
    }
}
