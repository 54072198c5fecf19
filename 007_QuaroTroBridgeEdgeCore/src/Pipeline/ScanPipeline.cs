/*
 * Runs the first two stages of an ID scan pipeline, orientation and decoding, and holds the
 * clock-based logic that suppresses image-only captures arriving shortly after a handheld success.
 * Each stage takes an immutable ScanSession and returns a copy made with `with`, carrying the new
 * Stage, results and possibly rotated Captured images. RunOrientedAsync gathers orientation votes,
 * may rotate every image plane through the optional normalizer, then passes the result through the
 * face orientation probe. RunDecoded fills BarcodeData from vendor-parsed fields, raw PDF417 or
 * raw MRZ, in a fixed priority. The handheld tracker links the two handheld helpers:
 * NoteHandheldSuccessIfApplicable records a success time that ShouldSuppressPostHandheld later
 * compares against.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Diagnostics;
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Imaging;
using QuaroTro.Bridge.Edge.Core.Jurisdiction;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Orientation;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Scoring;
using QuaroTro.Bridge.Edge.Core.Scoring.Templates;
using QuaroTro.Bridge.Edge.Core.Webcam;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Default pipeline that chains the individual stage interfaces. Stage completion is
/// surfaced to <see cref="PipelineEvents"/>.
///
/// <para>
/// Every stage beyond the core set is optional (the constructor allows null) so callers
/// can construct the pipeline without wiring all of them.
/// </para>
/// </summary>
public sealed partial class ScanPipeline : IScanPipeline
{
    // Minimum aggregate vote confidence before the orientation fallback rotates the
    // captured images.
    private const float OrientationFallbackHighConfidence = 0.7f;

    /// <summary>
    /// Non-nullable fields hold the core stages the constructor requires. Nullable fields are
    /// optional stages, and methods check them for null before use. Most options fields fall back
    /// to new default instances, but _ocrReviewOptions and _handheldSuppression stay null when not
    /// supplied.
    /// </summary>
    private readonly IOrientationService _orientation;
    private readonly IImageNormalizer? _imageNormalizer;
    private readonly IFaceOrientationProbe? _faceOrientationProbe;
    private readonly IBarcodeDecoder _barcodeDecoder;
    private readonly IMrzDecoder _mrzDecoder;
    private readonly IOcrService _ocrService;
    private readonly IMrzOcrService? _mrzOcr;
    private readonly IMrzImagePreprocessor? _mrzPreprocessor;
    private readonly MrzRecoveryOptions _mrzRecoveryOptions;
    private readonly IFaceDetector _faceDetector;
    private readonly IFraudScoringEngine _fraudScoring;
    private readonly IDecisionPolicy _decisionPolicy;
    private readonly IJurisdictionResolver? _jurisdictionResolver;
    private readonly IWatchBanListService? _watchBan;
    private readonly IPeerListCheckService? _peerListCheck;
    private readonly WatchBanOptions _watchBanOptions;
    private readonly IDuplicateDetector _duplicateDetector;
    private readonly ISessionPersister _persister;
    private readonly AgeVerificationOptions _ageOptions;
    private readonly FraudThresholdOptions _fraudOptions;
    private readonly DuplicateDetectionOptions _duplicateOptions;
    private readonly WebcamOptions _webcamOptions;
    private readonly OcrReviewOptions? _ocrReviewOptions;
    private readonly JurisdictionScanReliabilityOptions? _jurisdictionReliabilityOptions;
    private readonly OcrCandidateOptions _ocrCandidateOptions;
    /// <summary>
    /// Copied once from the resolved OcrCandidateOptions at construction, so it is a plain int
    /// snapshot rather than a live option read.
    /// </summary>
    private readonly int _irCandidateBudgetMs;
    private readonly SettingsSyncService? _settingsSync;
    private readonly NetworkHealthCheck? _networkHealth;
    private readonly IWebcamService? _webcam;
    private readonly IWebcamCaptureToggle? _webcamToggle;
    private readonly IHandheldSuccessTracker? _handheldTracker;
    private readonly HandheldSuppressionOptions? _handheldSuppression;
    private readonly ILayoutSampleLearner? _layoutLearner;
    private readonly ICloudVerdictSource? _cloudVerdictSource;

    /// <summary>
    /// Optional DI handle over IUserSettingsStore. When present the pipeline can
    /// reload the latest user settings at capture time. Nullable so the pipeline can be
    /// constructed without a store.
    /// </summary>
    private readonly IUserSettingsStore? _userSettingsStore;
    private readonly DoorAuthenticityMetrics? _doorMetrics;
    private readonly IAdaptiveScorer? _adaptiveScorer;

    // Image-only barcode fallback wiring. Optional/nullable so callers that construct
    // the pipeline without these deps still compile + run.
    private readonly IImageBarcodeReader? _imageBarcodeReader;
    private readonly ImageBarcodeFallbackOptions _imageBarcodeOptions;
    private readonly ImageBarcodeFallbackMetrics? _imageBarcodeMetrics;
    private readonly BarcodeSideLocator? _barcodeSideLocator;

    // OCR label-extraction options. Defaults to a new options instance when not supplied.
    private readonly OcrLabelExtractionOptions _ocrLabelExtractionOptions;

    // Per-session candidate-fields recorder. Optional so call sites can construct the
    // pipeline without an extra dep.
    private readonly IScoringCandidateRecorder? _scoringCandidateRecorder;
    /// <summary>
    /// Supplies the current UTC time for handheld success recording and window checks; injecting a
    /// different provider controls those timestamps.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<ScanPipeline> _logger;

    /// <summary>
    /// Receives stage completion notifications; RunDecoded calls OnStageCompleted on it directly.
    /// </summary>
    public PipelineEvents Events { get; }

    /// <summary>
    /// Nullable-dep constructor. Stages beyond the core set default to null; production
    /// wiring supplies all deps.
    /// </summary>
    public ScanPipeline(
        PipelineEvents events,
        IOrientationService orientation,
        IBarcodeDecoder barcodeDecoder,
        IMrzDecoder mrzDecoder,
        IOcrService ocrService,
        IFaceDetector faceDetector,
        IFraudScoringEngine fraudScoring,
        IDecisionPolicy decisionPolicy,
        IJurisdictionResolver? jurisdictionResolver,
        IWatchBanListService? watchBan,
        IDuplicateDetector duplicateDetector,
        ISessionPersister persister,
        IOptions<AgeVerificationOptions> ageOptions,
        IOptions<FraudThresholdOptions> fraudOptions,
        ILogger<ScanPipeline> logger,
        IOptions<OcrReviewOptions>? ocrReviewOptions = null,
        SettingsSyncService? settingsSync = null,
        NetworkHealthCheck? networkHealth = null,
        IWebcamService? webcam = null,
        IOptions<WebcamOptions>? webcamOptions = null,
        IWebcamCaptureToggle? webcamToggle = null,
        IOptions<DuplicateDetectionOptions>? duplicateOptions = null,
        IHandheldSuccessTracker? handheldTracker = null,
        IOptions<HandheldSuppressionOptions>? handheldSuppressionOptions = null,
        ILayoutSampleLearner? layoutLearner = null,
        ICloudVerdictSource? cloudVerdictSource = null,
        IOptions<JurisdictionScanReliabilityOptions>? jurisdictionReliabilityOptions = null,
        IUserSettingsStore? userSettingsStore = null,
        TimeProvider? timeProvider = null,
        IImageNormalizer? imageNormalizer = null,
        IPeerListCheckService? peerListCheck = null,
        IOptions<WatchBanOptions>? watchBanOptions = null,
        IFaceOrientationProbe? faceOrientationProbe = null,
        IMrzOcrService? mrzOcr = null,
        IMrzImagePreprocessor? mrzPreprocessor = null,
        IOptions<MrzRecoveryOptions>? mrzRecoveryOptions = null,
        DoorAuthenticityMetrics? doorMetrics = null,
        IAdaptiveScorer? adaptiveScorer = null,
        IImageBarcodeReader? imageBarcodeReader = null,
        IOptions<ImageBarcodeFallbackOptions>? imageBarcodeOptions = null,
        ImageBarcodeFallbackMetrics? imageBarcodeMetrics = null,
        IOptions<OcrCandidateOptions>? ocrCandidateOptions = null,
        IScoringCandidateRecorder? scoringCandidateRecorder = null,
        IOptions<OcrLabelExtractionOptions>? ocrLabelExtractionOptions = null,
        BarcodeSideLocator? barcodeSideLocator = null)
    {
        // Required dependencies are stored as given, with no null guards here; optional ones keep
        // null or get a default options instance.
        Events = events;
        _orientation = orientation;
        _imageNormalizer = imageNormalizer;
        _faceOrientationProbe = faceOrientationProbe;
        _barcodeDecoder = barcodeDecoder;
        _mrzDecoder = mrzDecoder;
        _ocrService = ocrService;
        _mrzOcr = mrzOcr;
        _mrzPreprocessor = mrzPreprocessor;
        _mrzRecoveryOptions = mrzRecoveryOptions?.Value ?? new MrzRecoveryOptions();
        _faceDetector = faceDetector;
        _fraudScoring = fraudScoring;
        _decisionPolicy = decisionPolicy;
        _jurisdictionResolver = jurisdictionResolver;
        _watchBan = watchBan;
        _duplicateDetector = duplicateDetector;
        _persister = persister;
        _settingsSync = settingsSync;
        _networkHealth = networkHealth;
        // ageOptions and fraudOptions are dereferenced without a null check, so a null IOptions
        // for either fails construction.
        _ageOptions = ageOptions.Value;
        _fraudOptions = fraudOptions.Value;
        _duplicateOptions = duplicateOptions?.Value ?? new DuplicateDetectionOptions();
        _webcamOptions = webcamOptions?.Value ?? new WebcamOptions();
        _webcam = webcam;
        _webcamToggle = webcamToggle;
        _ocrReviewOptions = ocrReviewOptions?.Value;
        _handheldTracker = handheldTracker;
        _handheldSuppression = handheldSuppressionOptions?.Value;
        _layoutLearner = layoutLearner;
        _cloudVerdictSource = cloudVerdictSource;
        // Although the field is declared nullable, this fallback means it is never null after
        // construction.
        _jurisdictionReliabilityOptions = jurisdictionReliabilityOptions?.Value ?? new JurisdictionScanReliabilityOptions();
        _ocrCandidateOptions = ocrCandidateOptions?.Value ?? new OcrCandidateOptions();
        // Must follow the assignment above because it reads from the already resolved options
        // instance, which is never null at this point.
        _irCandidateBudgetMs = _ocrCandidateOptions.IrCandidateBudgetMs;
        _userSettingsStore = userSettingsStore;
        _peerListCheck = peerListCheck;
        _watchBanOptions = watchBanOptions?.Value ?? new WatchBanOptions();
        _doorMetrics = doorMetrics;
        _adaptiveScorer = adaptiveScorer;
        _imageBarcodeReader = imageBarcodeReader;
        _imageBarcodeOptions = imageBarcodeOptions?.Value ?? new ImageBarcodeFallbackOptions();
        _imageBarcodeMetrics = imageBarcodeMetrics;
        _barcodeSideLocator = barcodeSideLocator;
        _ocrLabelExtractionOptions = ocrLabelExtractionOptions?.Value ?? new OcrLabelExtractionOptions();
        _scoringCandidateRecorder = scoringCandidateRecorder;
        // Falls back to the system clock when no provider is injected.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _logger = logger;
    }

    /// <summary>
    /// True when a non-handheld capture without barcode or MRZ text arrives inside the
    /// suppression window that follows a successful handheld scan.
    /// </summary>
    private bool ShouldSuppressPostHandheld(CapturedSession captured)
    {
        // Every guard below returns false, so suppression needs all of them to pass: tracker and
        // options present, feature enabled, a positive window, a non-handheld scanner, and no
        // barcode or MRZ text. Example: a non-handheld capture with blank barcode and MRZ strings
        // is suppressed only when IsWithinWindow accepts the current time for the configured
        // window.
        if (_handheldTracker == null || _handheldSuppression == null)
        {
            return false;
        }

        if (!_handheldSuppression.Enabled)
        {
            return false;
        }

        // A zero or negative window disables suppression even when Enabled is true.
        if (_handheldSuppression.SuppressionWindow <= TimeSpan.Zero)
        {
            return false;
        }

        if (captured.ScannerFamily == ScannerFamily.Handheld)
        {
            return false;
        }

        // Any non-blank barcode or MRZ text means the capture carries decodable data, so it is
        // never suppressed.
        if (!string.IsNullOrWhiteSpace(captured.RawBarcodeData))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(captured.RawMrzData))
        {
            return false;
        }

        // The current UTC time comes from _timeProvider, the same clock
        // NoteHandheldSuccessIfApplicable uses to record successes.
        return _handheldTracker.IsWithinWindow(
            _timeProvider.GetUtcNow().UtcDateTime,
            _handheldSuppression.SuppressionWindow);
    }

    /// <summary>
    /// Records a handheld success only for handheld sessions that ended up with barcode data. That
    /// timestamp is what ShouldSuppressPostHandheld measures its window from.
    /// </summary>
    private void NoteHandheldSuccessIfApplicable(ScanSession session)
    {
        if (_handheldTracker == null)
        {
            return;
        }

        if (session.ScannerFamily != ScannerFamily.Handheld)
        {
            return;
        }

        // RunDecoded can fill BarcodeData from MRZ sources too, so a handheld scan with only an
        // MRZ still counts as a success here.
        if (session.BarcodeData is null)
        {
            return;
        }

        _handheldTracker.NoteSuccess(_timeProvider.GetUtcNow().UtcDateTime);
    }

    /// <summary>
    /// Returns null both when no store is injected and when Load throws, so callers cannot tell the
    /// two cases apart and fall back to defaults either way.
    /// </summary>
    private UserSettings? TryLoadUserSettings()
    {
        if (_userSettingsStore == null)
        {
            return null;
        }

        // Any exception from Load is logged as a warning and swallowed rather than failing the
        // scan.
        try
        {
            return _userSettingsStore.Load();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load UserSettings; falling back to default pipeline behavior");
            return null;
        }
    }

    /// <summary>
    /// Produces the Oriented stage. When the scanner reports orientation as verified, it skips vote
    /// gathering entirely; otherwise it resolves votes, may rotate all image planes, and then
    /// applies the face orientation probe on both paths.
    /// </summary>
    private async Task<ScanSession> RunOrientedAsync(ScanSession session, CancellationToken ct)
    {
        // When the scanner already verified orientation, skip vote gathering and use
        // the no-rotation decision directly.
        var captured = session.Captured;
        // The verified path uses a fixed no-rotation decision with confidence 1 and no votes, so
        // no image bytes are rotated here; only the face probe can still change the capture.
        if (!captured.ScannerOrientationUnverified)
        {
            var skipDecision = new OrientationDecision(
                Rotation: RotateFlipType.RotateNoneFlipNone,
                AggregateConfidence: 1f,
                Votes: Array.Empty<OrientationVote>(),
                IsHighConfidence: true);
            // The face orientation probe still runs on this path.
            var (skipCaptured, skipFaceDecision) = await ApplyFaceOrientationProbeAsync(
                session, captured, skipDecision, ct).ConfigureAwait(false);
            return CompleteStage(session, PipelineStage.Oriented, _ => session with
            {
                Stage = PipelineStage.Oriented,
                Orientation = skipFaceDecision,
                Captured = skipCaptured,
            });
        }

        OrientationVote[] votes;
        try
        {
            // Cancellation is rethrown so the scan stops, while any other failure falls through to
            // an empty vote set and the session continues unrotated.
            votes = await _orientation.GatherVotesAsync(captured, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A failed vote collection leaves the capture unrotated so the session can
            // continue through the later stages.
            _logger.LogWarning(
                ex,
                "OrientationFallback session={SessionId} vote collection failed; leaving captured bytes unrotated",
                session.SessionId);
            votes = Array.Empty<OrientationVote>();
        }

        // Votes are resolved into one decision, and the log line below records the vote count
        // alongside the chosen rotation and confidence.
        var decision = OrientationResolver.Resolve(votes);
        _logger.LogInformation(
            "OrientationFallback session={SessionId} family={Family} votes={VoteCount} " +
            "decision={Rotation} confidence={Confidence:F2} highConfidence={HighConfidence}",
            session.SessionId,
            session.ScannerFamily,
            votes.Length,
            decision.Rotation,
            decision.AggregateConfidence,
            decision.IsHighConfidence);

        // Apply the chosen rotation to the raw image bytes so downstream OCR/decoder
        // stages see them upright. Only flip when the aggregate vote weight clears the
        // threshold AND the chosen rotation is non-trivial; otherwise Captured stays
        // unchanged.
        var capturedFinal = captured;
        // Rotation fires only at or above 0.7 confidence and only for a non-identity rotation.
        // Example: Rotate90 at 0.65 gives normalizeRotation RotateNoneFlipNone, while Rotate90 at
        // exactly 0.70 passes because the check is >=.
        var fireRotation = decision.AggregateConfidence >= OrientationFallbackHighConfidence
                           && decision.Rotation != RotateFlipType.RotateNoneFlipNone;
        var normalizeRotation = fireRotation
            ? decision.Rotation
            : RotateFlipType.RotateNoneFlipNone;

        // M500 back-side images get an extra half turn on top of the chosen rotation.
        var backRotation = session.ScannerFamily == ScannerFamily.M500
            ? Compose180(normalizeRotation)
            : normalizeRotation;
        // Front and back are decided separately because M500 backs get an extra half turn.
        // Example: an M500 with no fired rotation still has rotateBack true (Rotate180), and a
        // fired Rotate90 gives the back Rotate270.
        var rotateFront = normalizeRotation != RotateFlipType.RotateNoneFlipNone;
        var rotateBack = backRotation != RotateFlipType.RotateNoneFlipNone;

        // With a normalizer, each side's IR, visible and UV planes are rotated by that side's
        // rotation. Without one, nothing is rotated, and only the fired case below is logged; the
        // M500 back-only half turn is skipped silently.
        if ((rotateFront || rotateBack) && _imageNormalizer != null)
        {
            // NormalizationAppliedRotation records only the front rotation, not the back side's
            // composed value.
            capturedFinal = captured with
            {
                IrFrontImage = rotateFront ? _imageNormalizer.Rotate(captured.IrFrontImage, normalizeRotation) : captured.IrFrontImage,
                VisFrontImage = rotateFront ? _imageNormalizer.Rotate(captured.VisFrontImage, normalizeRotation) : captured.VisFrontImage,
                IrBackImage = rotateBack ? _imageNormalizer.Rotate(captured.IrBackImage, backRotation) : captured.IrBackImage,
                VisBackImage = rotateBack ? _imageNormalizer.Rotate(captured.VisBackImage, backRotation) : captured.VisBackImage,
                UvFrontImage = rotateFront ? _imageNormalizer.Rotate(captured.UvFrontImage, normalizeRotation) : captured.UvFrontImage,
                UvBackImage = rotateBack ? _imageNormalizer.Rotate(captured.UvBackImage, backRotation) : captured.UvBackImage,
                NormalizationAppliedRotation = normalizeRotation,
            };
        }
        else if (fireRotation && _imageNormalizer == null)
        {
            // Logged only when the vote decision itself fired, since that is the case where bytes
            // were expected to change.
            _logger.LogWarning(
                "OrientationFallback session={SessionId} would rotate to {Rotation} but no IImageNormalizer was injected; leaving bytes unrotated",
                session.SessionId,
                decision.Rotation);
        }

        // The probe receives the possibly rotated capture together with the original vote
        // decision, not the thresholded normalizeRotation.
        var (capturedAfterFace, decisionAfterFace) = await ApplyFaceOrientationProbeAsync(
            session, capturedFinal, decision, ct).ConfigureAwait(false);

        // The session returned here carries the probe's decision and capture, so later stages read
        // these rotated images from session.Captured.
        return CompleteStage(session, PipelineStage.Oriented, _ => session with
        {
            Stage = PipelineStage.Oriented,
            Orientation = decisionAfterFace,
            Captured = capturedAfterFace,
        });
    }

    /// <summary>
    /// Adds a half turn in quarter-turn space. Example: Rotate90 gives Rotate270, and Rotate270
    /// gives 3 + 2 = 5, which wraps to 1 and returns Rotate90.
    /// </summary>
    internal static RotateFlipType Compose180(RotateFlipType current)
    {
        return ComposeRotation(current, RotateFlipType.Rotate180FlipNone);
    }

    /// <summary>
    /// Composes two <see cref="RotateFlipType"/> rotations additively in quarter-turn space
    /// (0/90/180/270).
    /// </summary>
    internal static RotateFlipType ComposeRotation(RotateFlipType current, RotateFlipType additional)
    {
        // Only the three pure rotations map to non-zero quarters; RotateNoneFlipNone and every
        // flip variant count as 0, so flips are not carried into the result.
        int Quarters(RotateFlipType r) => r switch
        {
            RotateFlipType.Rotate90FlipNone => 1,
            RotateFlipType.Rotate180FlipNone => 2,
            RotateFlipType.Rotate270FlipNone => 3,
            _ => 0,
        };
        // Masking with 3 wraps the sum modulo 4, so sums from 4 to 6 map back to 0 to 2.
        RotateFlipType FromQuarters(int q) => (q & 3) switch
        {
            1 => RotateFlipType.Rotate90FlipNone,
            2 => RotateFlipType.Rotate180FlipNone,
            3 => RotateFlipType.Rotate270FlipNone,
            _ => RotateFlipType.RotateNoneFlipNone,
        };
        return FromQuarters(Quarters(current) + Quarters(additional));
    }

    /// <summary>
    /// Produces the Decoded stage synchronously. It times barcode and MRZ resolution with a
    /// stopwatch and raises the stage event directly on Events rather than through CompleteStage.
    /// </summary>
    private ScanSession RunDecoded(ScanSession session)
    {
        var sw = Stopwatch.StartNew();
        var captured = session.Captured;
        var vendor = captured.VendorParsed;

        // Barcode-first resolution:
        //   1. VendorParsed.Barcode (handheld SDK provided it directly)
        //   2. VendorParsed.Mrz projected into barcode shape (handheld SDK provided
        //      MRZ but no barcode — common for AAMVA-less documents)
        //   3. Decode raw PDF417 bytes on the box (Cashscan + everything else)
        //   4. Decode raw MRZ bytes on the box (passport / TD1 ID card)
        var (barcodeData, barcodeSource) = ResolveBarcodeData(captured, vendor);

        // The raw MRZ string prefers the vendor's own MRZ text and decodes the raw captured MRZ
        // only when the vendor supplied none; this is independent of which source won BarcodeData.
        var mrzData = vendor?.Mrz?.Raw
            ?? _barcodeDecoder.DecodeMrz(captured.RawMrzData);

        // When the parse left the ID number empty, recover it from the raw AAMVA payload.
        if (barcodeData is not null
            && string.IsNullOrEmpty(barcodeData.IdNumber)
            && !string.IsNullOrWhiteSpace(barcodeData.RawData))
        {
            // Runs only when parsed data exists with an empty IdNumber and a non-blank raw
            // payload. A recovered value replaces just IdNumber, and a blank result leaves the
            // data unchanged.
            var recoveredIdNumber = AamvaIdNumberExtractor.ExtractFromRawAamva(barcodeData.RawData);
            if (!string.IsNullOrWhiteSpace(recoveredIdNumber))
            {
                _logger.LogInformation(
                    "Recovered id_number for session {SessionId} via AamvaIdNumberExtractor (source={Source}; vendor parse omitted LicenceNumber)",
                    session.SessionId, barcodeSource);
                barcodeData = barcodeData with { IdNumber = recoveredIdNumber };
            }
        }

        // The stopwatch stops before the session copy, the event and the log line, so the reported
        // time covers only resolution and ID recovery.
        sw.Stop();

        // The session is copied rather than mutated, so the caller's original session keeps its
        // earlier stage and results.
        var updated = session with
        {
            Stage = PipelineStage.Decoded,
            BarcodeData = barcodeData,
            MrzData = mrzData,
            BarcodeSource = barcodeSource,
        };
        Events.OnStageCompleted(updated, PipelineStage.Decoded, sw.Elapsed);
        _logger.LogDebug(
            "Decoded {SessionId}: barcode={HasBarcode} mrz={HasMrz} vendorParsed={Vendor} source={Source} ({ElapsedMs}ms)",
            updated.SessionId,
            barcodeData is not null,
            mrzData is not null,
            vendor is not null,
            barcodeSource,
            sw.ElapsedMilliseconds);
        return updated;
    }

    /// <summary>
    /// Tries four sources in order and returns the first non-null result, tagged with its source;
    /// later sources are not consulted once one succeeds.
    /// </summary>
    private (ExtractedBarcodeData? Data, BarcodeDataSource Source) ResolveBarcodeData(
        CapturedSession captured,
        VendorParsedFields? vendor)
    {
        if (vendor?.Barcode is not null)
        {
            return (vendor.Barcode, BarcodeDataSource.VendorBarcode);
        }

        // A vendor MRZ projection is not used as-is; it is backfilled from the raw MRZ text before
        // being returned.
        var projectedMrz = VendorMrzToBarcodeProjector.Project(vendor?.Mrz);
        if (projectedMrz is not null)
        {
            return (BackfillFromRawMrz(_mrzDecoder, projectedMrz, captured.RawMrzData), BarcodeDataSource.VendorMrz);
        }

        // Raw PDF417 decoding is attempted only when the vendor supplied neither a barcode nor a
        // projectable MRZ.
        var fromBarcode = _barcodeDecoder.Decode(captured.RawBarcodeData);
        if (fromBarcode is not null)
        {
            return (fromBarcode, BarcodeDataSource.RawBarcodeDecoded);
        }

        var fromMrz = _mrzDecoder.Parse(captured.RawMrzData);
        if (fromMrz is not null)
        {
            return (fromMrz, BarcodeDataSource.RawMrzDecoded);
        }

        // When all four sources yield nothing, the session gets null BarcodeData with source None.
        return (null, BarcodeDataSource.None);
    }

    /// <summary>
    /// Fills the fields the vendor MRZ projection left empty from a parse of the raw MRZ
    /// text through <see cref="IMrzDecoder.Parse"/>, then normalizes the expiry date
    /// against the date of birth.
    /// </summary>
    internal static ExtractedBarcodeData BackfillFromRawMrz(IMrzDecoder mrzDecoder, ExtractedBarcodeData vendorMrz, string? rawMrzData)
    {
        // With blank raw text, the vendor data is returned untouched, so expiry normalization is
        // skipped on this path too.
        if (string.IsNullOrWhiteSpace(rawMrzData))
        {
            return vendorMrz;
        }

        // A raw string that fails to parse also returns the vendor data unchanged and
        // unnormalized.
        var rawParsed = mrzDecoder.Parse(rawMrzData);
        if (rawParsed is null)
        {
            return vendorMrz;
        }

        // Vendor values always win; a raw-parsed value fills a field only when the vendor's is
        // null. Because ?? tests only for null, an empty vendor string is kept over a non-empty
        // raw value.
        var merged = vendorMrz with
        {
            FirstName = vendorMrz.FirstName ?? rawParsed.FirstName,
            LastName = vendorMrz.LastName ?? rawParsed.LastName,
            MiddleName = vendorMrz.MiddleName ?? rawParsed.MiddleName,
            DateOfBirth = vendorMrz.DateOfBirth ?? rawParsed.DateOfBirth,
            ExpirationDate = vendorMrz.ExpirationDate ?? rawParsed.ExpirationDate,
            IdNumber = vendorMrz.IdNumber ?? rawParsed.IdNumber,
            JurisdictionCode = vendorMrz.JurisdictionCode ?? rawParsed.JurisdictionCode,
            Sex = vendorMrz.Sex ?? rawParsed.Sex,
            DocumentType = vendorMrz.DocumentType ?? rawParsed.DocumentType,
            Nationality = vendorMrz.Nationality ?? rawParsed.Nationality,
        };

        // Expiry is normalized after the merge so a date of birth filled from the raw parse can
        // inform it.
        return merged with { ExpirationDate = IdentityDateNormalizer.NormalizeExpiry(merged.DateOfBirth, merged.ExpirationDate) };
    }
}
