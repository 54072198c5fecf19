/*
 * Finds the cardholder face in card images and returns it as a JPEG crop, and separately judges
 * which rotation the card images are in. DetectAsync first tries a usable device-supplied crop;
 * otherwise it runs the YuNet escalation ladder with portrait screening or, when YuNet is off,
 * runs the SSD on VIS images (plain, CLAHE, rotated) and then localises on IR while cropping the
 * matching VIS pixels. Every detected crop, but not the device crop, passes through
 * EnsureUprightCrop, which may flip it 180°. ProbeOrientationAsync scores up to three channels at
 * four rotations and reduces the scores with ResolveProbeVerdict, with a Haar cascade as an
 * optional tie-breaker. The SSD network and Haar cascade get one load attempt each, the YuNet
 * locator is created once, and DetectAsync, ProbeOrientationAsync and GetModelStatus hold one
 * shared semaphore while they touch them.
 */
using System.Diagnostics;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Dnn;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

public sealed class DnnFaceDetector : IFaceDetector, IFaceOrientationProbe, IDisposable
{
    /// <summary>
    /// Maximum aspect ratio (long side / short side) of a region the detectors accept
    /// as a plausible face. Anything more elongated is rejected as a border or emboss
    /// artifact rather than shipped as a crop.
    /// </summary>
    private const float MaxPlausibleAspectRatio = 2.5f;
    /// <summary>
    /// File-name lists used when configuration supplies none or only blanks; TryResolveFile tries
    /// them in the listed order inside each search directory.
    /// </summary>
    private static readonly string[] DefaultDnnProtoFileNames = new[] { "deploy.prototxt" };
    private static readonly string[] DefaultDnnModelFileNames = new[] { "res10_300x300_ssd_iter_140000.caffemodel" };
    private static readonly string[] DefaultHaarCascadeFileNames = new[] { "haarcascade_frontalface_default.xml", "haarcascade_face.xml" };

    // Default thresholds for the classifier-path orientation decision.
    private const float DefaultFaceOrientationMinConfidence = 0.55f;
    private const float DefaultFaceOrientationMinMargin = 0.10f;
    private const float DefaultFaceOrientationStrongConfidence = 0.70f;

    // Default thresholds for the YuNet-path orientation decision, used when the
    // options carry no valid override.
    private const float DefaultYuNetFaceOrientationMinMargin = 0.02f;
    private const float DefaultYuNetFaceOrientationStrongConfidence = 0.80f;

    /// <summary>
    /// Margin by which the crop rectangle is expanded on each side so the chin and
    /// forehead are not clipped.
    /// </summary>
    private const float CropPadding = 0.15f;

    /// <summary>
    /// Maximum difference between the VIS and IR aspect ratios for the IR-located
    /// rectangle to be applied to the VIS image.
    /// </summary>
    private const double AspectRatioMismatchTolerance = 0.02;

    private readonly ILogger<DnnFaceDetector> _logger;
    private readonly IReadOnlyList<string> _searchPaths;
    private readonly IReadOnlyList<string> _dnnProtoNames;
    private readonly IReadOnlyList<string> _dnnModelNames;
    private readonly IReadOnlyList<string> _haarCascadeNames;
    /// <summary>
    /// When true, YuNet replaces the SSD everywhere: EnsureDnnNet returns null, DetectAsync takes
    /// the ladder path, and the orientation margins switch to the YuNet thresholds. Only the
    /// VisionOptions constructor can set it.
    /// </summary>
    private readonly bool _yuNetEnabled;
    private readonly IReadOnlyList<string> _yuNetModelNames;
    private readonly float _yuNetScoreThreshold;
    /// <summary>
    /// Admission floor for portrait candidates. It also caps the locator's own score floor and is
    /// the floor used when scoring a crop's 0° and 180° readings.
    /// </summary>
    private readonly float _portraitMinDetectorScore;
    private readonly float _yuNetNmsThreshold;
    private readonly int _yuNetTopK;
    private readonly int _yuNetDetectionMaxDimension;
    private readonly bool _portraitEscalationEnabled;
    /// <summary>
    /// Milliseconds after which non-guaranteed escalation rungs are skipped; always positive
    /// because the constructor substitutes the default for zero, negative or missing values.
    /// </summary>
    private readonly int _portraitEscalationBudgetMs;
    /// <summary>
    /// Initialised to defaults so the constructors that don't take VisionOptions still get a
    /// working discriminator configuration and tone enhancement on.
    /// </summary>
    private readonly PortraitDiscriminatorOptions _portraitOptions = PortraitDiscriminatorOptions.Default;
    private readonly bool _portraitCropToneEnhanced = true;

    // YuNet-path orientation thresholds, each configurable.
    private readonly float _yuNetFaceOrientationMinMargin = DefaultYuNetFaceOrientationMinMargin;
    private readonly float _yuNetFaceOrientationStrongConfidence = DefaultYuNetFaceOrientationStrongConfidence;

    /// <summary>The rotation decision uses the YuNet thresholds when YuNet is the
    /// configured detector, else the classifier thresholds.</summary>
    private float EffectiveOrientationMinMargin => _yuNetEnabled
        ? _yuNetFaceOrientationMinMargin
        : _faceOrientationMinMargin;

    private float EffectiveOrientationStrongConfidence => _yuNetEnabled
        ? _yuNetFaceOrientationStrongConfidence
        : _faceOrientationStrongConfidence;

    /// <summary>
    /// Clip limit for the colour-preserving portrait CLAHE in ApplyClahe; the classifier-path
    /// grayscale CLAHE passes its own literal 2.0 and 8x8 grid.
    /// </summary>
    private const double PortraitClaheClipLimit = 2.0;

    /// <summary>Tile grid for the portrait-path CLAHE.</summary>
    private static readonly System.Drawing.Size PortraitClaheTileGrid = new System.Drawing.Size(8, 8);

    /// <summary>
    /// Lazily created detectors. They are shared by every call and not safe to use concurrently,
    /// which is why the entry points serialise on _semaphore.
    /// </summary>
    private YuNetPortraitLocator? _yuNetLocator;
    private Emgu.CV.Dnn.Net? _dnnNet;
    private CascadeClassifier? _haarCascade;
    /// <summary>
    /// Once an attempt flag is set the load is never retried, so a missing file or load exception
    /// leaves that detector null for the lifetime of this instance.
    /// </summary>
    private bool _dnnInitAttempted;
    private bool _dnnInitFailed;
    private bool _haarInitAttempted;
    private bool _haarInitFailed;
    private string? _loadedDnnModelPath;
    private string? _loadedHaarCascadePath;
    /// <summary>
    /// Cached result of GetModelStatusLocked, written once through Volatile.Write and read
    /// lock-free by GetModelStatus.
    /// </summary>
    private FaceModelStatus? _modelStatus;
    private readonly DnnDetectionFilterOptions _filterOptions;
    private readonly bool _irClaheEnabled;
    /// <summary>
    /// Zero disables the early exit; any positive value stops the IR-localised loop at the first
    /// cross-channel hit whose confidence reaches it.
    /// </summary>
    private readonly float _dnnEarlyExitThreshold;

    // Orientation verification settings for the probe and the upright-crop check.
    private readonly bool _faceOrientationEnabled;
    private readonly float _faceOrientationMinConfidence;
    private readonly float _faceOrientationMinMargin;
    private readonly float _faceOrientationStrongConfidence;
    /// <summary>
    /// Lets the Haar cascade break ties both in the probe and in the upright-crop check; when
    /// false, Haar is never loaded for orientation purposes.
    /// </summary>
    private readonly bool _faceOrientationHaarArbitration;
    /// <summary>
    /// Capacity one, so detection, probing and first-time status computation run strictly one at a
    /// time per instance.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    /// <summary>
    /// Uses the default model directory and default file names, with orientation verification off
    /// because the private constructor defaults it to false.
    /// </summary>
    public DnnFaceDetector(ILogger<DnnFaceDetector> logger)
        : this(logger, ResolveDefaultModelDir())
    {
    }

    /// <summary>
    /// Delegates with null fallbacks and names, which become the built-in defaults, default filter
    /// options and IR CLAHE off.
    /// </summary>
    public DnnFaceDetector(ILogger<DnnFaceDetector> logger, string modelDir)
        : this(logger, modelDir, null, null, null, null)
    {
    }

    /// <summary>
    /// Production constructor. Reads optional operator overrides from
    /// <see cref="VisionOptions"/> so a deployment can point the DNN/Haar discovery at a
    /// custom directory or rename the model files without rebuilding. Callers that only
    /// have a model directory should keep using the (logger, modelDir) overload.
    /// </summary>
    public DnnFaceDetector(ILogger<DnnFaceDetector> logger, VisionOptions options)
        : this(
            logger,
            string.IsNullOrWhiteSpace(options?.FaceModelPath) ? ResolveDefaultModelDir() : options!.FaceModelPath,
            options?.FaceModelFallbackPaths,
            options?.DnnProtoFileNames,
            options?.DnnModelFileNames,
            options?.HaarCascadeFileNames,
            DnnDetectionFilterOptions.From(options),
            options?.IrClaheEnabled ?? false,
            options?.DnnEarlyExitConfidenceThreshold ?? 0f,
            options?.FaceOrientationVerificationEnabled ?? true,
            options?.FaceOrientationMinConfidence ?? DefaultFaceOrientationMinConfidence,
            options?.FaceOrientationMinMargin ?? DefaultFaceOrientationMinMargin,
            options?.FaceOrientationStrongConfidence ?? DefaultFaceOrientationStrongConfidence,
            options?.FaceOrientationHaarArbitrationEnabled ?? true)
    {
        // The YuNet and portrait settings are assigned only here; other constructors leave YuNet
        // off and the model names null, which EnsureYuNetLocator replaces with its built-in file
        // name.
        _yuNetEnabled = options?.YuNetEnabled ?? false;
        _yuNetFaceOrientationMinMargin = Clamp01OrDefault(options?.YuNetFaceOrientationMinMargin, DefaultYuNetFaceOrientationMinMargin);
        _yuNetFaceOrientationStrongConfidence = Clamp01OrDefault(options?.YuNetFaceOrientationStrongConfidence, DefaultYuNetFaceOrientationStrongConfidence);
        // Stays null when unconfigured; an empty array is treated the same way by
        // EnsureYuNetLocator because it checks Count > 0.
        _yuNetModelNames = options?.YuNetModelFileNames?.ToArray();
        // Score floor, NMS threshold, top-K and maximum detection dimension fall back to fixed
        // defaults when options are null or the values are missing; unlike the orientation
        // thresholds they are not range-checked.
        _yuNetScoreThreshold = options?.YuNetScoreThreshold ?? 0.8f;
        // A misconfigured value falls back to the discriminator's default detector floor.
        _portraitMinDetectorScore = Clamp01OrDefault(options?.PortraitMinDetectorScore, PortraitDiscriminatorOptions.Default.MinDetectorScore);
        _yuNetNmsThreshold = options?.YuNetNmsThreshold ?? 0.3f;
        _yuNetTopK = options?.YuNetTopK ?? 50;
        _yuNetDetectionMaxDimension = options?.YuNetDetectionMaxDimension ?? 1024;
        // Escalation beyond the guaranteed rungs is bounded by the budget and can be switched off.
        _portraitEscalationEnabled = options?.PortraitEscalationEnabled ?? true;
        // Comparing a null value with 0 is false, so null options, a missing value or a value of 0
        // or below all select VisionOptions.DefaultPortraitEscalationBudgetMs.
        _portraitEscalationBudgetMs = options?.PortraitEscalationBudgetMs > 0 ? options.PortraitEscalationBudgetMs : VisionOptions.DefaultPortraitEscalationBudgetMs;
        _portraitOptions = PortraitDiscriminatorOptions.From(options);
        _portraitCropToneEnhanced = options?.PortraitCropToneEnhancementEnabled ?? true;
    }

    /// <summary>
    /// Public overload for custom search paths and file names; orientation verification stays off
    /// and the filter options are the defaults.
    /// </summary>
    public DnnFaceDetector(
        ILogger<DnnFaceDetector> logger,
        string modelDir,
        IEnumerable<string>? fallbackPaths,
        IEnumerable<string>? protoFileNames,
        IEnumerable<string>? modelFileNames,
        IEnumerable<string>? haarFileNames)
        : this(logger, modelDir, fallbackPaths, protoFileNames, modelFileNames, haarFileNames, DnnDetectionFilterOptions.Default, irClaheEnabled: false)
    {
    }

    /// <summary>
    /// Every public constructor ends here. It resolves search paths and file-name lists once, so
    /// later file lookups only probe the file system.
    /// </summary>
    private DnnFaceDetector(
        ILogger<DnnFaceDetector> logger,
        string modelDir,
        IEnumerable<string>? fallbackPaths,
        IEnumerable<string>? protoFileNames,
        IEnumerable<string>? modelFileNames,
        IEnumerable<string>? haarFileNames,
        DnnDetectionFilterOptions filterOptions,
        bool irClaheEnabled,
        float dnnEarlyExitThreshold = 0f,
        bool faceOrientationEnabled = false,
        float faceOrientationMinConfidence = DefaultFaceOrientationMinConfidence,
        float faceOrientationMinMargin = DefaultFaceOrientationMinMargin,
        float faceOrientationStrongConfidence = DefaultFaceOrientationStrongConfidence,
        bool faceOrientationHaarArbitration = true)
    {
        _logger = logger;
        _searchPaths = BuildSearchPaths(modelDir, fallbackPaths);
        _dnnProtoNames = NormalizeNames(protoFileNames, DefaultDnnProtoFileNames);
        _dnnModelNames = NormalizeNames(modelFileNames, DefaultDnnModelFileNames);
        _haarCascadeNames = NormalizeNames(haarFileNames, DefaultHaarCascadeFileNames);
        _filterOptions = filterOptions;
        _irClaheEnabled = irClaheEnabled;
        _dnnEarlyExitThreshold = dnnEarlyExitThreshold;
        _faceOrientationEnabled = faceOrientationEnabled;
        // Thresholds are unit-interval scores; out-of-range config falls back to the defaults.
        _faceOrientationMinConfidence = faceOrientationMinConfidence is > 0f and <= 1f
            ? faceOrientationMinConfidence
            : DefaultFaceOrientationMinConfidence;
        _faceOrientationMinMargin = faceOrientationMinMargin is > 0f and <= 1f
            ? faceOrientationMinMargin
            : DefaultFaceOrientationMinMargin;
        _faceOrientationStrongConfidence = faceOrientationStrongConfidence is > 0f and <= 1f
            ? faceOrientationStrongConfidence
            : DefaultFaceOrientationStrongConfidence;
        _faceOrientationHaarArbitration = faceOrientationHaarArbitration;
    }

    /// <summary>
    /// Accepts a configured score only inside (0, 1]; for example 0.5 is kept, while null, 0 and
    /// 1.2 all yield the fallback.
    /// </summary>
    private static float Clamp01OrDefault(float? configured, float fallback)
        => configured is > 0f and <= 1f ? configured.Value : fallback;

    internal IReadOnlyList<string> DnnProtoNamesForTests => _dnnProtoNames;

    internal IReadOnlyList<string> DnnModelNamesForTests => _dnnModelNames;

    internal bool IrClaheEnabledForTests => _irClaheEnabled;

    /// <summary>Resolved portrait-crop tone-enhancement setting (test seam).</summary>
    internal bool PortraitCropToneEnhancedForTests => _portraitCropToneEnhanced;

    internal bool FaceOrientationEnabledForTests => _faceOrientationEnabled;

    private static IReadOnlyList<string> BuildSearchPaths(string primary, IEnumerable<string>? fallbacks)
    {
        // Primary path is always searched first; fallbacks are searched in order after it.
        // Duplicates are removed case-insensitively so a config that lists the same path
        // twice (or one that matches the primary) does not produce redundant File.Exists
        // checks.
        var paths = new List<string>();
        if (!string.IsNullOrWhiteSpace(primary))
        {
            paths.Add(primary);
        }
        if (fallbacks != null)
        {
            foreach (var candidate in fallbacks)
            {
                if (!string.IsNullOrWhiteSpace(candidate) &&
                    !paths.Any(p => string.Equals(p, candidate, StringComparison.OrdinalIgnoreCase)))
                {
                    paths.Add(candidate);
                }
            }
        }
        return paths;
    }

    /// <summary>
    /// Null or an all-blank list yields the defaults; otherwise blanks are dropped and names
    /// trimmed, so [" a.xml ", ""] becomes ["a.xml"].
    /// </summary>
    private static IReadOnlyList<string> NormalizeNames(IEnumerable<string>? configured, IReadOnlyList<string> defaults)
    {
        if (configured == null)
        {
            return defaults;
        }
        var names = configured.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList();
        return names.Count > 0 ? names : defaults;
    }

    /// <summary>
    /// Directory-major search: every candidate name is tried in the first directory before any name
    /// in the next, so a later-listed name in the primary directory beats an earlier name in a
    /// fallback directory.
    /// </summary>
    private bool TryResolveFile(IReadOnlyList<string> candidateNames, out string resolved)
    {
        foreach (var dir in _searchPaths)
        {
            foreach (var name in candidateNames)
            {
                var path = Path.Combine(dir, name);
                if (File.Exists(path))
                {
                    resolved = path;
                    return true;
                }
            }
        }
        // Callers must check the return value; the empty path is only there to satisfy the out
        // parameter.
        resolved = string.Empty;
        return false;
    }

    /// <summary>
    /// Tiers are tried in a fixed order and the first tier that produces any candidate returns;
    /// inside a tier the candidates from all channel groups compete through PickHighestConfidence.
    /// Cancellation propagates, and every other exception becomes FaceDetectionResult.None.
    /// </summary>
    public async Task<FaceDetectionResult> DetectAsync(FaceCropRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        var profile = request.EffectiveProfile;

        // Tier 0: a vendor-supplied face crop is already upright and processed by the
        // device, so it wins whenever it is usable.
        var vendorCrop = request.VendorPhotoCrop;
        // The 100-byte floor matches UsableImage and the probe's AddIfUsable, so tiny payloads are
        // ignored everywhere. The device crop is handled before the semaphore because it never
        // touches the shared detectors.
        if (vendorCrop != null && vendorCrop.Length > 100)
        {
            var vendorResult = TryEmitVendorCrop(vendorCrop, profile);
            if (vendorResult.HasFace)
            {
                return vendorResult;
            }
            // If the vendor crop is unusable (decode error / below the profile's
            // acceptability floor), fall through to detection on the side images.
        }

        // Groups are ordered by preferred side and then by larger VIS image; with no usable image
        // on either side there is nothing to detect.
        var groups = BuildChannelGroups(request, profile.PreferredSide);
        if (groups.Count == 0)
        {
            return FaceDetectionResult.None;
        }

        // Taken after the cheap early returns; the finally block below releases it on every path,
        // including cancellation thrown by WaitAsync's successors inside the try.
        await _semaphore.WaitAsync(ct);
        try
        {
            ct.ThrowIfCancellationRequested();

            // Confidence early-exit: a cross-channel hit at or above this threshold stops
            // the remaining groups (0 = off).
            var earlyExitThreshold = _dnnEarlyExitThreshold;

            // The YuNet path owns its own candidate handling and upright check, so none of the SSD
            // tiers below run when it is enabled.
            if (_yuNetEnabled)
            {
                // YuNet is the configured detector for every tier; it succeeds or
                // declines as a whole.
                return DetectWithYuNet(groups, profile, ct);
            }

            // Plain VIS tier: DetectWithDnn also retries each image with grayscale CLAHE before
            // giving up on that group.
            var visCandidates = new List<FaceDetectionResult>(groups.Count);
            foreach (var group in groups)
            {
                ct.ThrowIfCancellationRequested();
                if (group.Vis is not { } visBytes)
                {
                    continue;
                }
                var visResult = DetectWithDnn(visBytes, isIr: false, isBack: group.IsBack, profile);
                if (visResult.HasFace)
                {
                    visCandidates.Add(visResult);
                }
            }

            // Back-preferring profiles with rotated retry add the rotated VIS candidates
            // to the same pass so the highest-confidence hit anywhere wins.
            if (profile.RetryRotatedDetection && profile.PreferredSide == FaceCropPreferredSide.Back)
            {
                foreach (var group in groups)
                {
                    ct.ThrowIfCancellationRequested();
                    if (group.Vis is not { } visBytes)
                    {
                        continue;
                    }
                    var visRotationResult = DetectWithDnnRotatedFromBytes(visBytes, isIr: false, isBack: group.IsBack, profile);
                    if (visRotationResult.HasFace)
                    {
                        visCandidates.Add(visRotationResult);
                    }
                }
            }

            // The winning VIS candidate, not each candidate, goes through the upright check, so at
            // most one crop is decoded and possibly flipped.
            if (visCandidates.Count > 0)
            {
                return EnsureUprightCrop(PickHighestConfidence(visCandidates), profile);
            }

            // VIS produced nothing upright: rotated-retry profiles try the rotated VIS
            // images before falling through to IR.
            if (profile.RetryRotatedDetection)
            {
                var visRotatedCandidates = new List<FaceDetectionResult>(groups.Count);
                foreach (var group in groups)
                {
                    ct.ThrowIfCancellationRequested();
                    if (group.Vis is not { } visBytes)
                    {
                        continue;
                    }
                    var visRotated = DetectWithDnnRotatedFromBytes(visBytes, isIr: false, isBack: group.IsBack, profile);
                    if (visRotated.HasFace)
                    {
                        visRotatedCandidates.Add(visRotated);
                    }
                }
                if (visRotatedCandidates.Count > 0)
                {
                    return EnsureUprightCrop(PickHighestConfidence(visRotatedCandidates), profile);
                }
            }

            // IR-localized VIS crop: run the DNN on the IR image to find the face
            // region, then crop and emit the corresponding VIS pixels.
            var irLocalizedCandidates = new List<FaceDetectionResult>(groups.Count);
            // IR-localised tier: only groups with IR bytes take part, and
            // DetectWithDnnCrossChannel skips a group whose VIS is missing or has a different
            // aspect ratio.
            foreach (var group in groups)
            {
                ct.ThrowIfCancellationRequested();
                if (group.Ir is not { } irBytes)
                {
                    continue;
                }
                var crossChannel = DetectWithDnnCrossChannel(irBytes, group.Vis, group.IsBack, profile);
                if (crossChannel.HasFace)
                {
                    irLocalizedCandidates.Add(crossChannel);
                    // Candidates already collected are still compared, so a later group is skipped
                    // but an earlier, higher-confidence one can still win.
                    if (earlyExitThreshold > 0f && crossChannel.Confidence >= earlyExitThreshold)
                    {
                        break; // confident hit — skip the remaining groups
                    }
                }
            }

            if (irLocalizedCandidates.Count > 0)
            {
                return EnsureUprightCrop(PickHighestConfidence(irLocalizedCandidates), profile);
            }

            // Final fallback for rotated-retry profiles: rotate both channels and
            // re-localize on IR, still cropping VIS.
            if (profile.RetryRotatedDetection)
            {
                var irRotatedCandidates = new List<FaceDetectionResult>(groups.Count);
                foreach (var group in groups)
                {
                    ct.ThrowIfCancellationRequested();
                    if (group.Ir is not { } irBytes)
                    {
                        continue;
                    }
                    var crossChannelRotated = DetectWithDnnCrossChannelRotated(irBytes, group.Vis, group.IsBack, profile);
                    if (crossChannelRotated.HasFace)
                    {
                        irRotatedCandidates.Add(crossChannelRotated);
                    }
                }
                if (irRotatedCandidates.Count > 0)
                {
                    return EnsureUprightCrop(PickHighestConfidence(irRotatedCandidates), profile);
                }
            }

            // Reached when every tier came back empty, including when the SSD model could not be
            // loaded.
            return FaceDetectionResult.None;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets OperationCanceledException escape to the caller; everything else is
            // logged and reported as no face.
            _logger.LogWarning(ex, "Face detection failed, returning None");
            return FaceDetectionResult.None;
        }
        finally
        {
            // Released exactly once per successful WaitAsync; WaitAsync itself throwing on
            // cancellation happens before the try, so nothing is released then.
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Returns Inconclusive without touching any detector when verification is disabled or no
    /// channel has more than 100 bytes.
    /// </summary>
    public async Task<FaceOrientationVerdict> ProbeOrientationAsync(FaceOrientationRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!_faceOrientationEnabled)
        {
            return FaceOrientationVerdict.Inconclusive;
        }

        // Channel order front VIS, front IR, back VIS matters: ResolveProbeVerdict returns the
        // first strongly confirmed channel and uses the first unconfirmed one as fallback.
        var candidates = new List<(byte[] bytes, bool fromBack)>(3);
        AddIfUsable(request.FrontVis, fromBack: false);
        AddIfUsable(request.FrontIr, fromBack: false);
        AddIfUsable(request.BackVis, fromBack: true);
        if (candidates.Count == 0)
        {
            return FaceOrientationVerdict.Inconclusive;
        }

        await _semaphore.WaitAsync(ct);
        try
        {
            ct.ThrowIfCancellationRequested();
            // The returned sequence is lazy, so images are decoded and scored only as
            // ResolveProbeVerdict enumerates them, still inside this try and under the semaphore;
            // an early strong verdict skips the later channels.
            var channelScores = ScoreCandidateChannelsForProbe(candidates, ct);
            if (channelScores == null)
            {
                _logger.LogWarning(
                    "Face orientation probe has no usable detector (yuNet={YuNet}); cards will not be rotated upright. Face model mode is {Mode}",
                    _yuNetEnabled,
                    GetModelStatusLocked().Mode);
                return FaceOrientationVerdict.Inconclusive;
            }

            // The minimum confidence is always the classifier setting, while margin and strong
            // confidence follow the YuNet switch.
            return ResolveProbeVerdict(channelScores, _faceOrientationMinConfidence, EffectiveOrientationMinMargin, EffectiveOrientationStrongConfidence, _logger);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Face orientation probe failed; treating as inconclusive");
            return FaceOrientationVerdict.Inconclusive;
        }
        finally
        {
            _semaphore.Release();
        }

        // Local helper appending to the captured candidates list; it applies the same
        // more-than-100-bytes rule as UsableImage.
        void AddIfUsable(byte[]? data, bool fromBack)
        {
            if (data is not null && data.Length > 100)
            {
                candidates.Add((data, fromBack));
            }
        }
    }

    /// <summary>
    /// Judges the winning crop's own pixels at 0° and 180° and flips it when it reads
    /// as inverted, with Haar as arbitrator when the scores alone are inconclusive.
    /// A 180° flip leaves the crop's dimensions unchanged.
    /// </summary>
    private FaceDetectionResult EnsureUprightCrop(FaceDetectionResult result, IFaceCropProfile profile)
    {
        if (!result.HasFace)
        {
            return result;
        }

        // Any decode, scoring or encode failure keeps the crop as it was detected rather than
        // failing the detection.
        try
        {
            using var crop = new Mat();
            CvInvoke.Imdecode(result.CroppedJpeg, ImreadModes.Color, crop);
            if (crop.IsEmpty)
            {
                return result;
            }

            // Both scores come from the configured detector; when it is unavailable the
            // crop ships as detected.
            if (!TryScoreCropUpright(crop, out var c0, out var c180))
            {
                _logger.LogWarning(
                    "FaceCropUprightInvariant has no usable detector (yuNet={YuNet}, mode={Mode}); an inverted crop will ship as detected",
                    _yuNetEnabled,
                    GetModelStatusLocked().Mode);
                return result;
            }

            // Haar is consulted only when the scores neither call for a flip nor
            // confidently confirm the crop as upright.
            var minMargin = EffectiveOrientationMinMargin;
            bool haarAt0 = false, haarAt180 = false;
            // The crop counts as confidently upright when its 0° score clears the minimum and
            // beats 180° by the margin, e.g. c0 0.80, c180 0.20, margin 0.10; Haar is then not
            // run.
            var c0Confident = c0 >= _faceOrientationMinConfidence && (c0 - c180) >= minMargin;
            if (!ShouldFlipCrop180(c0, c180, _faceOrientationMinConfidence, minMargin) && !c0Confident && _faceOrientationHaarArbitration)
            {
                haarAt0 = HaarHitsAt(crop, RotateFlipType.RotateNoneFlipNone);
                haarAt180 = HaarHitsAt(crop, RotateFlipType.Rotate180FlipNone);
            }

            // Worked example with minimum 0.55 and margin 0.10: c0 0.30 and c180 0.75 flip (0.75 ≥
            // 0.55, 0.45 ≥ 0.10); c0 0.40 and c180 0.45 flip only if Haar hit at 180° and not at
            // 0°.
            if (!ShouldFlipCrop180(c0, c180, _faceOrientationMinConfidence, minMargin, haarAt0, haarAt180))
            {
                _logger.LogDebug(
                    "FaceCropUprightInvariant: crop kept (c0={C0:F2} c180={C180:F2} haar0={Haar0} haar180={Haar180} tier={Tier})",
                    c0,
                    c180,
                    haarAt0,
                    haarAt180,
                    result.TierUsed);
                return result;
            }

            using var flipped = new Mat();
            using var vector = new VectorOfByte();
            // A 180° rotation keeps width and height, so the crop still fits the profile's size
            // rules and needs no new acceptability check.
            CvInvoke.Rotate(crop, flipped, RotateFlags.Rotate180);
            if (flipped.IsEmpty)
            {
                return result;
            }

            // Re-encoded at the profile's JPEG quality but without resizing, since the rotated
            // crop is already within MaxCropDim.
            CvInvoke.Imencode(".jpg", flipped, vector, new KeyValuePair<ImwriteFlags, int>(ImwriteFlags.JpegQuality, profile.JpegQuality));
            _logger.LogInformation(
                "FaceCropUprightInvariant: winning crop flipped 180° (c0={C0:F2} c180={C180:F2} haar0={Haar0} haar180={Haar180} tier={Tier})",
                c0,
                c180,
                haarAt0,
                haarAt180,
                result.TierUsed);
            // AppliedRotation is composed rather than replaced, so a crop already found at 90°
            // becomes 270° and one found at 180° returns to none.
            return result with
            {
                CroppedJpeg = vector.ToArray(),
                AppliedRotation = Compose180(result.AppliedRotation),
            };
        }
        catch (Exception ex)
        {
            // Also covers a corrupt CroppedJpeg; the unmodified result is returned.
            _logger.LogWarning(ex, "Upright-crop verification failed; keeping the original crop");
            return result;
        }
    }

    /// <summary>
    /// The YuNet path: walks the escalation ladder, screening every candidate with the
    /// portrait discriminator and emitting the best admitted candidate of the first rung
    /// that yields an acceptable crop. Rungs beyond the guaranteed ones are skipped once
    /// the escalation budget is spent. When nothing is admitted, the nearest miss is
    /// reported on the result.
    /// </summary>
    private FaceDetectionResult DetectWithYuNet(
        IReadOnlyList<ChannelGroup> groups,
        IFaceCropProfile profile,
        CancellationToken ct)
    {
        // Null means the YuNet model could not be loaded; the whole path then declines without
        // falling back to the SSD.
        var locator = EnsureYuNetLocator();
        if (locator == null)
        {
            return FaceDetectionResult.None;
        }

        // Each VIS image is decoded once and reused by every rung; IR bytes are ignored on this
        // path, and the finally block disposes every decoded frame.
        var frames = new List<(Mat mat, bool isBack)>(groups.Count);
        try
        {
            foreach (var group in groups)
            {
                ct.ThrowIfCancellationRequested();
                if (group.Vis is not { } visBytes)
                {
                    continue;
                }
                var mat = new Mat();
                CvInvoke.Imdecode(visBytes, ImreadModes.Color, mat);
                if (mat.IsEmpty)
                {
                    mat.Dispose();
                    continue;
                }
                frames.Add((mat, group.IsBack));
            }

            if (frames.Count == 0)
            {
                return FaceDetectionResult.None;
            }

            // Times the whole ladder, so the budget covers decoding-free detection and screening
            // across all rungs tried so far.
            var timetable = Stopwatch.StartNew();
            var screened = 0;
            var rungsTried = 0;
            PortraitEscalationRung? deepestAttempted = null;
            var nearestMiss = default(NearestPortraitMiss);
            var budgetLoggedOnce = false;
            foreach (var rung in PortraitEscalation.Ladder)
            {
                ct.ThrowIfCancellationRequested();
                // With escalation disabled, only the Original rung runs and the loop stops at the
                // first other rung.
                if (rung != PortraitEscalationRung.Original && !_portraitEscalationEnabled)
                {
                    break;
                }
                // The budget bounds escalation only: guaranteed rungs still run, the
                // others are skipped once it is spent. The first skip is logged once.
                if (!PortraitEscalation.IsGuaranteed(rung) && timetable.ElapsedMilliseconds >= _portraitEscalationBudgetMs)
                {
                    if (!budgetLoggedOnce)
                    {
                        budgetLoggedOnce = true;
                        _logger.LogDebug(
                            "YuNet escalation stopped at budget: rungsTried={Rungs} elapsedMs={Elapsed} budgetMs={Budget}",
                            rungsTried,
                            timetable.ElapsedMilliseconds,
                            _portraitEscalationBudgetMs);
                    }
                    continue;
                }
                // Counts only rungs actually run; budget-skipped rungs leave rungsTried and
                // deepestAttempted unchanged.
                rungsTried++;
                deepestAttempted = rung;
                var selected = SelectPortraitAtRung(
                    locator,
                    frames,
                    rung,
                    ref screened,
                    ref nearestMiss,
                    ct,
                    out var winningCropSource,
                    out var transient,
                    out var winningScore);
                // Transformed frames are per rung; only the winner's frame survives the
                // selection so the crop can be taken from it, and it is disposed here.
                FaceDetectionResult emitted;
                try
                {
                    // The finally block still runs on this continue, so a transformed winner frame
                    // is never leaked.
                    if (selected is not { } candidate || winningCropSource == null)
                    {
                        continue;
                    }
                    emitted = EmitYuNetCrop(candidate, winningCropSource, winningScore, rung, profile);
                    if (!emitted.HasFace)
                    {
                        // A candidate that passed screening but whose crop was refused still
                        // counts towards the nearest miss, tagged CropRefused.
                        nearestMiss = nearestMiss.Consider(
                            candidate.DetectorScore,
                            PortraitDiscriminator.RejectReason.CropRefused,
                            candidate.AreaFraction,
                            candidate.Contrast,
                            candidate.SkinFraction,
                            rung);
                    }
                }
                finally
                {
                    transient?.Dispose();
                }
                if (emitted.HasFace)
                {
                    if (rung != PortraitEscalationRung.Original)
                    {
                        _logger.LogInformation(
                            "YuNet portrait recovered by escalation: rung={Rung} profile={Profile} elapsedMs={Elapsed}",
                            rung,
                            profile.Name,
                            timetable.ElapsedMilliseconds);
                    }
                    // The first rung that yields an acceptable crop ends the ladder; later rungs
                    // are not tried even if they might score higher.
                    return EnsureUprightCrop(emitted, profile);
                }
            }

            _logger.LogInformation(
                "YuNet found no cardholder portrait: profile={Profile} screened={Screened} nearestMiss={Reason} nearestScore={Score:F2} nearestArea={Area:F5} nearestContrast={Contrast:F4} nearestSkin={Skin:F3} deepestRung={DeepestRung} rungsTried={Rungs} elapsedMs={Elapsed}",
                profile.Name,
                screened,
                nearestMiss.Reason,
                nearestMiss.DetectorScore,
                nearestMiss.AreaFraction,
                nearestMiss.Contrast,
                nearestMiss.SkinFraction,
                deepestAttempted,
                rungsTried,
                timetable.ElapsedMilliseconds);
            // No face, but the result carries the screened count, the nearest miss and the deepest
            // rung so the caller can report why.
            return FaceDetectionResult.None with
            {
                ScreenedCandidates = screened,
                RefusedReason = nearestMiss.Reason,
                NearestMissAreaFraction = nearestMiss.AreaFraction,
                NearestMissContrast = nearestMiss.Contrast,
                NearestMissSkinFraction = nearestMiss.SkinFraction,
                DeepestRungAttempted = deepestAttempted,
            };
        }
        finally
        {
            // Disposes the decoded source frames on every exit path, including success, since the
            // emitted crop is already encoded bytes.
            foreach (var frame in frames)
            {
                frame.mat.Dispose();
            }
        }
    }

    /// <summary>
    /// Runs detection at one rung over every frame, screens each candidate with the
    /// portrait discriminator and returns the highest-scoring admitted candidate.
    /// Refused candidates update the nearest-miss record.
    /// </summary>
    /// <param name="winningCropSource">The frame the winning candidate should be cropped
    /// from: the untouched source frame or the rung's transformed frame.</param>
    /// <param name="transientFrame">Non-null only when the winner rode a transformed frame
    /// created for this rung; the caller disposes it.</param>
    private PortraitCandidate? SelectPortraitAtRung(
        YuNetPortraitLocator locator,
        IReadOnlyList<(Mat mat, bool isBack)> frames,
        PortraitEscalationRung rung,
        ref int screened,
        ref NearestPortraitMiss nearestMiss,
        CancellationToken ct,
        out Mat? winningCropSource,
        out Mat? transientFrame,
        out float winningScore)
    {
        // Outputs start empty with a negative-infinity score so the first admitted candidate
        // always becomes the winner.
        winningCropSource = null;
        transientFrame = null;
        winningScore = float.NegativeInfinity;
        PortraitCandidate? best = null;
        Mat? bestSource = null;
        // Collects every Mat created for this rung; TransformForRung adds each Mat before filling
        // it, so a throw mid-transform still gets it disposed.
        var owned = new List<Mat>(frames.Count);
        try
        {
            foreach (var (source, isBack) in frames)
            {
                ct.ThrowIfCancellationRequested();
                var frame = TransformForRung(source, rung, owned);
                if (frame == null)
                {
                    continue;
                }
                foreach (var candidate in locator.Detect(frame, isBack))
                {
                    // Counts every detection screened, admitted or refused, across all rungs
                    // through the caller's ref.
                    screened++;
                    var refusal = PortraitDiscriminator.Screen(candidate, _portraitOptions);
                    if (refusal != PortraitDiscriminator.RejectReason.None)
                    {
                        nearestMiss = nearestMiss.Consider(
                            candidate.DetectorScore,
                            refusal,
                            candidate.AreaFraction,
                            candidate.Contrast,
                            candidate.SkinFraction,
                            rung);
                        _logger.LogDebug(
                            "YuNet candidate refused: rung={Rung} reason={Reason} score={Score:F2} area={Area:F4} contrast={Contrast:F3} skin={Skin:F2} isBack={IsBack}",
                            rung,
                            refusal,
                            candidate.DetectorScore,
                            candidate.AreaFraction,
                            candidate.Contrast,
                            candidate.SkinFraction,
                            candidate.IsFromBackChannel);
                        continue;
                    }
                    var score = PortraitDiscriminator.Score(candidate, _portraitOptions);
                    // Strict comparison keeps the earlier candidate on a tie, so front-first frame
                    // order decides equal scores.
                    if (score > winningScore)
                    {
                        winningScore = score;
                        best = candidate;
                        bestSource = frame;
                        // The box coordinates come from the frame the detector saw; the crop
                        // source is the untouched frame only for rungs PortraitEscalation marks
                        // that way.
                        winningCropSource = PortraitEscalation.CropsFromUntouchedFrame(rung) ? source : frame;
                    }
                }
            }
            return best;
        }
        finally
        {
            foreach (var mat in owned)
            {
                // The winner's transformed frame survives and is handed back through
                // transientFrame; for the Original rung the frame is the source itself, not owned,
                // so transientFrame stays null.
                if (!ReferenceEquals(mat, bestSource) && !ReferenceEquals(mat, winningCropSource))
                {
                    mat.Dispose();
                    continue;
                }

                transientFrame = mat;
            }
        }
    }

    /// <summary>
    /// The rung transform is a frame rotation, a contrast enhancement, or nothing —
    /// the decoded source frame is reused unchanged when no transform applies.
    /// </summary>
    private Mat? TransformForRung(Mat source, PortraitEscalationRung rung, List<Mat> owned)
    {
        // Original returns the decoded frame itself, which the caller owns and must not dispose
        // here; every other rung makes a new Mat registered in owned.
        if (rung == PortraitEscalationRung.Original)
        {
            return source;
        }
        if (rung == PortraitEscalationRung.ContrastEnhanced)
        {
            var enhanced = new Mat();
            // Registered before ApplyClahe runs so it is disposed even when the enhancement throws
            // or yields an empty Mat.
            owned.Add(enhanced);
            ApplyClahe(source, enhanced);
            return enhanced.IsEmpty ? null : enhanced;
        }
        var rotated = new Mat();
        owned.Add(rotated);
        CvInvoke.Rotate(source, rotated, ToRotateFlags(PortraitEscalation.FrameRotation(rung)));
        return rotated.IsEmpty ? null : rotated;
    }

    /// <summary>
    /// The intermediate LAB image, channels and CLAHE output are all disposed here; only
    /// destination outlives the call.
    /// </summary>
    private static void ApplyClahe(Mat bgr, Mat destination)
    {
        // CLAHE on the LAB L-channel only, so colour is preserved.
        using var lab = new Mat();
        CvInvoke.CvtColor(bgr, lab, ColorConversion.Bgr2Lab);
        using var channels = new VectorOfMat();
        CvInvoke.Split(lab, channels);
        using var clahed = new Mat();
        CvInvoke.CLAHE(channels[0], PortraitClaheClipLimit, PortraitClaheTileGrid, clahed);
        using var mergedLab = new Mat();
        using var stack = new VectorOfMat(clahed, channels[1], channels[2]);
        CvInvoke.Merge(stack, mergedLab);
        CvInvoke.CvtColor(mergedLab, destination, ColorConversion.Lab2Bgr);
    }

    /// <summary>
    /// Crops straight from the frame the winning rung evidenced — no second decode.
    /// </summary>
    private FaceDetectionResult EmitYuNetCrop(
        PortraitCandidate winner,
        Mat source,
        float portraitScore,
        PortraitEscalationRung rung,
        IFaceCropProfile profile)
    {
        // The box is rounded and padded against the crop source's size; a box starting outside the
        // frame or with no area is rejected rather than clipped.
        var padded = PadRect(Rectangle.Round(winner.Box), source.Size);
        if (!new Rectangle(Point.Empty, source.Size).Contains(padded) || padded.Width <= 0 || padded.Height <= 0)
        {
            _logger.LogWarning(
                "YuNet crop rejected: padded rect {Rect} is not inside the {Width}x{Height} frame",
                padded,
                source.Size.Width,
                source.Size.Height);
            return FaceDetectionResult.None;
        }
        // The rung's frame rotation is reported as the applied rotation, so a crop taken from a
        // rotated frame reports that rotation.
        var rotation = PortraitEscalation.FrameRotation(rung);
        // Tone enhancement applies only on this portrait path and only when configured; the SSD
        // and device-crop paths call the overload that disables it.
        var jpeg = CropToJpeg(source, padded, profile, _portraitCropToneEnhanced);
        if (!IsCropAcceptable(jpeg, profile, FaceDetectionTier.YuNetPortrait))
        {
            return FaceDetectionResult.None;
        }
        _logger.LogInformation(
            "YuNet portrait accepted: profile={Profile} portraitScore={PortraitScore:F3} detector={Detector:F2} area={Area:F4} contrast={Contrast:F3} skin={Skin:F2} rotation={Rotation} isBack={IsBack} rung={Rung} toned={Toned}",
            profile.Name,
            portraitScore,
            winner.DetectorScore,
            winner.AreaFraction,
            winner.Contrast,
            winner.SkinFraction,
            rotation,
            winner.IsFromBackChannel,
            rung,
            _portraitCropToneEnhanced);
        return new FaceDetectionResult(
            jpeg,
            FaceDetectionTier.YuNetPortrait,
            winner.DetectorScore,
            rotation,
            IsFromIr: false,
            IsFromBackChannel: winner.IsFromBackChannel,
            DetectionAreaFraction: winner.AreaFraction,
            DetectionSkinFraction: winner.SkinFraction,
            EscalationRung: rung);
    }

    /// <summary>
    /// Maps the three rotations to Emgu.CV flags; any other value, including no rotation, becomes
    /// Rotate180.
    /// </summary>
    private static RotateFlags ToRotateFlags(RotateFlipType rotation) => rotation switch
    {
        RotateFlipType.Rotate90FlipNone => RotateFlags.Rotate90Clockwise,
        RotateFlipType.Rotate180FlipNone => RotateFlags.Rotate180,
        RotateFlipType.Rotate270FlipNone => RotateFlags.Rotate90CounterClockwise,
        _ => RotateFlags.Rotate180,
    };

    /// <summary>
    /// Created once with ??= and then asked to load on every call; the detector floor is the lower
    /// of the two, e.g. 0.8 and 0.6 give 0.6.
    /// </summary>
    private YuNetPortraitLocator? EnsureYuNetLocator()
    {
        _yuNetLocator ??= new YuNetPortraitLocator(
            _logger,
            _searchPaths,
            _yuNetModelNames?.Count > 0 ? _yuNetModelNames : new[] { "face_detection_yunet_2023mar.onnx" },
            // The detector's score floor never exceeds the portrait admission floor.
            Math.Min(_yuNetScoreThreshold, _portraitMinDetectorScore),
            _yuNetNmsThreshold,
            _yuNetTopK,
            _yuNetDetectionMaxDimension);
        // Null whenever loading fails, so callers treat YuNet as unavailable for that call.
        return _yuNetLocator.EnsureLoaded() ? _yuNetLocator : null;
    }

    /// <summary>
    /// Both readings use the same detector the detection path used, so a crop found by YuNet is
    /// judged by YuNet and one found by the SSD by the SSD.
    /// </summary>
    private bool TryScoreCropUpright(Mat crop, out float c0, out float c180)
    {
        if (_yuNetEnabled)
        {
            var locator = EnsureYuNetLocator();
            if (locator == null)
            {
                c0 = c180 = 0f;
                return false;
            }
            c0 = BestYuNetScore(locator, crop, false, _portraitMinDetectorScore);
            c180 = BestYuNetScoreRotated(locator, crop, false, RotateFlags.Rotate180, _portraitMinDetectorScore);
            return true;
        }

        // Reads the already loaded network instead of calling EnsureDnnNet; on the SSD path the
        // network was loaded by the detection that produced the crop.
        var net = _dnnNet;
        if (net == null)
        {
            c0 = c180 = 0f;
            return false;
        }
        c0 = BestFaceConfidence(net, crop);
        c180 = BestFaceConfidenceRotated(net, crop, RotateFlags.Rotate180);
        return true;
    }

    /// <summary>
    /// The flip rule shared by the YuNet and classifier paths. A crop is inverted iff
    /// its 180° reading is credible AND beats its 0° reading by the margin, OR Haar
    /// finds a face at 180° but not at 0°.
    /// </summary>
    internal static bool ShouldFlipCrop180(float c0, float c180, float minConfidence, float minMargin, bool haarAt0 = false, bool haarAt180 = false)
        => (c180 >= minConfidence && (c180 - c0) >= minMargin) || (haarAt180 && !haarAt0);

    /// <summary>180° composition over the four-value rotate-flip enum.</summary>
    private static RotateFlipType Compose180(RotateFlipType current) => current switch
    {
        RotateFlipType.RotateNoneFlipNone => RotateFlipType.Rotate180FlipNone,
        RotateFlipType.Rotate90FlipNone => RotateFlipType.Rotate270FlipNone,
        RotateFlipType.Rotate180FlipNone => RotateFlipType.RotateNoneFlipNone,
        RotateFlipType.Rotate270FlipNone => RotateFlipType.Rotate90FlipNone,
        _ => current,
    };

    /// <summary>
    /// Scores every candidate channel at the four rotations with the configured
    /// detector; null when no detector is available.
    /// </summary>
    private System.Collections.Generic.IEnumerable<ProbeChannelEvidence>? ScoreCandidateChannelsForProbe(
        IReadOnlyList<(byte[] bytes, bool fromBack)> candidates,
        CancellationToken ct)
    {
        // Only the detector availability is checked eagerly; the per-channel scoring in the
        // returned iterator runs later, when enumerated.
        if (_yuNetEnabled)
        {
            var locator = EnsureYuNetLocator();
            return locator == null ? null : ScoreCandidateChannelsWithYuNet(locator, candidates, ct);
        }
        var net = EnsureDnnNet();
        return net == null ? null : ScoreCandidateChannels(net, candidates, ct);
    }

    /// <summary>
    /// Per-channel orientation evidence from YuNet, with a Haar check per rotation
    /// attached when Haar arbitration is enabled and the cascade is available.
    /// </summary>
    private IEnumerable<ProbeChannelEvidence> ScoreCandidateChannelsWithYuNet(
        YuNetPortraitLocator locator,
        IEnumerable<(byte[] bytes, bool fromBack)> candidates,
        CancellationToken ct)
    {
        // Evaluated on first enumeration, since this is an iterator body; when Haar is unavailable
        // each evidence carries a null HaarHitAt and the verdict relies on scores alone.
        var haarAvailable = _faceOrientationHaarArbitration && EnsureHaarCascade() != null;
        foreach (var (bytes, fromBack) in candidates)
        {
            ct.ThrowIfCancellationRequested();
            using var frame = new Mat();
            CvInvoke.Imdecode(bytes, ImreadModes.Color, frame);
            if (frame.IsEmpty)
            {
                continue;
            }
            // The Haar callback re-decodes the original bytes in grayscale at each requested
            // rotation, so it is only paid for when ResolveProbeVerdict actually asks.
            var haarHitRot0 = haarAvailable ? (RotateFlipType r) => HaarHitsAt(bytes, r) : (Func<RotateFlipType, bool>?)null;
            yield return new ProbeChannelEvidence(
                BestYuNetScore(locator, frame, fromBack, _yuNetScoreThreshold),
                BestYuNetScoreRotated(locator, frame, fromBack, RotateFlags.Rotate90Clockwise, _yuNetScoreThreshold),
                BestYuNetScoreRotated(locator, frame, fromBack, RotateFlags.Rotate180, _yuNetScoreThreshold),
                BestYuNetScoreRotated(locator, frame, fromBack, RotateFlags.Rotate90CounterClockwise, _yuNetScoreThreshold),
                fromBack,
                haarHitRot0);
        }
    }

    /// <summary>
    /// Returns the best detector score at or above minScore, or 0 when none qualifies; e.g. floor
    /// 0.8 with scores 0.7 and 0.85 gives 0.85, with only 0.7 gives 0.
    /// </summary>
    private static float BestYuNetScore(YuNetPortraitLocator locator, Mat frame, bool fromBack, float minScore)
    {
        var best = 0f;
        foreach (var candidate in locator.Detect(frame, fromBack))
        {
            if (candidate.DetectorScore >= minScore && candidate.DetectorScore > best)
            {
                best = candidate.DetectorScore;
            }
        }
        return best;
    }

    /// <summary>
    /// A rotation that produces an empty Mat scores 0 rather than failing the probe.
    /// </summary>
    private static float BestYuNetScoreRotated(YuNetPortraitLocator locator, Mat frame, bool fromBack, RotateFlags rotation, float minScore)
    {
        using var rotated = new Mat();
        CvInvoke.Rotate(frame, rotated, rotation);
        return rotated.IsEmpty ? 0f : BestYuNetScore(locator, rotated, fromBack, minScore);
    }

    /// <summary>
    /// Same shape as the YuNet scorer but with SSD confidences, which BestFaceConfidence has
    /// already filtered by the confidence and area floors.
    /// </summary>
    private IEnumerable<ProbeChannelEvidence> ScoreCandidateChannels(
        Emgu.CV.Dnn.Net net,
        IEnumerable<(byte[] bytes, bool fromBack)> candidates,
        CancellationToken ct)
    {
        var haarAvailable = _faceOrientationHaarArbitration && EnsureHaarCascade() != null;
        foreach (var (bytes, fromBack) in candidates)
        {
            ct.ThrowIfCancellationRequested();
            using var mat = new Mat();
            CvInvoke.Imdecode(bytes, ImreadModes.Color, mat);
            if (mat.IsEmpty)
            {
                continue;
            }
            var haarHitRot0 = haarAvailable ? (RotateFlipType r) => HaarHitsAt(bytes, r) : (Func<RotateFlipType, bool>?)null;
            yield return new ProbeChannelEvidence(
                BestFaceConfidence(net, mat),
                BestFaceConfidenceRotated(net, mat, RotateFlags.Rotate90Clockwise),
                BestFaceConfidenceRotated(net, mat, RotateFlags.Rotate180),
                BestFaceConfidenceRotated(net, mat, RotateFlags.Rotate90CounterClockwise),
                fromBack,
                haarHitRot0);
        }
    }

    /// <summary>
    /// The orientation rule as a pure function over already-measured channel scores.
    /// A channel whose best score clears <paramref name="minConfidence"/> is confirmed
    /// when its margin over the runner-up clears <paramref name="minMargin"/> (with Haar
    /// corroboration below <paramref name="strongConfidence"/> when available), or, on
    /// a thin margin, when Haar hits exactly one of the two leading rotations. A
    /// confirmed channel at or above <paramref name="strongConfidence"/> decides at
    /// once; otherwise the strongest confirmed channel wins, then the first
    /// unconfirmed one.
    /// </summary>
    internal static FaceOrientationVerdict ResolveProbeVerdict(
        IEnumerable<ProbeChannelEvidence> channelScores,
        float minConfidence,
        float minMargin,
        float strongConfidence,
        ILogger? logger = null)
    {
        // firstPassAgreement holds the best confirmed but not strong channel; fallback holds the
        // first unconfirmed channel that still cleared minConfidence.
        FaceOrientationVerdict? firstPassAgreement = null;
        FaceOrientationVerdict? fallback = null;
        foreach (var evidence in channelScores)
        {
            var c0 = evidence.C0;
            var c90 = evidence.C90;
            var c180 = evidence.C180;
            var c270 = evidence.C270;

            // Channels where no rotation clears minConfidence contribute nothing, not even a
            // fallback.
            var chanBest = Math.Max(Math.Max(c0, c90), Math.Max(c180, c270));
            if (chanBest < minConfidence)
            {
                continue;
            }

            var chanWinner = SelectWinningOrientation(c0, c90, c180, c270, chanBest);
            var chanRunnerUp = RunnerUpConfidence(c0, c90, c180, c270, chanBest);
            var chanMargin = chanBest - chanRunnerUp;

            bool chanConsistent;
            // Worked example with minimum 0.55, margin 0.10, strong 0.70: c0 0.65 and c180 0.20
            // have margin 0.45, so with Haar present the channel is confirmed only if Haar hits at
            // 0°.
            if (chanMargin >= minMargin)
            {
                chanConsistent = chanBest >= strongConfidence
                    || evidence.HaarHitAt == null
                    || evidence.HaarHitAt(chanWinner);
            }
            else if (evidence.HaarHitAt != null && chanRunnerUp >= minConfidence)
            {
                // Thin margin with a credible runner-up, e.g. c0 0.60 and c180 0.58: Haar must hit
                // exactly one of the two, and if it hits only 180° the winner becomes 180° with
                // best 0.58.
                var chanRunnerUpRot = SelectRunnerUpOrientation(c0, c90, c180, c270, chanWinner);
                var winnerHit = evidence.HaarHitAt(chanWinner);
                var runnerUpHit = evidence.HaarHitAt(chanRunnerUpRot);
                chanConsistent = winnerHit != runnerUpHit;
                if (runnerUpHit && !winnerHit)
                {
                    chanWinner = chanRunnerUpRot;
                    chanBest = chanRunnerUp;
                }
            }
            else
            {
                // A thin margin without Haar, or with a runner-up below minConfidence, leaves the
                // channel unconfirmed and eligible only as fallback.
                chanConsistent = false;
            }
            logger?.LogDebug(
                "FaceOrientationProbe: c0={C0:F2} c90={C90:F2} c180={C180:F2} c270={C270:F2} margin={Margin:F2} confirmed={Confirmed} rotation={Rotation} fromBack={FromBack}",
                c0,
                c90,
                c180,
                c270,
                chanMargin,
                chanConsistent,
                chanWinner,
                evidence.FromBackChannel);

            var channelVerdict = new FaceOrientationVerdict(
                chanWinner,
                c0,
                c180,
                chanConsistent,
                c90,
                c270,
                evidence.FromBackChannel);
            // A strongly confirmed channel returns at once, so later channels are never scored;
            // otherwise the confirmed channel with the highest best score is kept, compared
            // against the held verdict's WinningConfidence.
            if (chanConsistent)
            {
                if (chanBest >= strongConfidence)
                {
                    return channelVerdict;
                }
                if (firstPassAgreement is null || chanBest > firstPassAgreement.WinningConfidence)
                {
                    firstPassAgreement = channelVerdict;
                }
            }
            else if (fallback is null)
            {
                fallback = channelVerdict;
            }
        }

        // Precedence: best confirmed channel, then first unconfirmed channel above the floor, then
        // Inconclusive.
        return firstPassAgreement ?? fallback ?? FaceOrientationVerdict.Inconclusive;
    }

    // The highest-scoring rotation other than the winner.
    private static RotateFlipType SelectRunnerUpOrientation(float c0, float c90, float c180, float c270, RotateFlipType winner)
    {
        // Ties keep the earliest rotation in 0°, 90°, 180°, 270° order because only a strictly
        // higher score replaces the current choice.
        var bestRotation = RotateFlipType.RotateNoneFlipNone;
        var bestScore = float.NegativeInfinity;
        void Consider(RotateFlipType rotation, float score)
        {
            if (rotation != winner && score > bestScore)
            {
                bestRotation = rotation;
                bestScore = score;
            }
        }

        Consider(RotateFlipType.RotateNoneFlipNone, c0);
        Consider(RotateFlipType.Rotate90FlipNone, c90);
        Consider(RotateFlipType.Rotate180FlipNone, c180);
        Consider(RotateFlipType.Rotate270FlipNone, c270);
        return bestRotation;
    }

    /// <summary>
    /// Runs the SSD against the image rotated by <paramref name="flag"/> and returns the
    /// highest detection confidence. 0.0 indicates no detection above the filter
    /// options' floors for that rotation.
    /// </summary>
    private float BestFaceConfidenceRotated(Emgu.CV.Dnn.Net net, Mat image, RotateFlags flag)
    {
        // A rotated Mat that comes out empty scores 0, the same as no detection.
        using var rotated = new Mat();
        CvInvoke.Rotate(image, rotated, flag);
        return rotated.IsEmpty ? 0f : BestFaceConfidence(net, rotated);
    }

    /// <summary>
    /// Ties go to the earliest rotation in 0°, 90°, 180°, 270° order, e.g. c90 and c180 both 0.8
    /// picks 90°.
    /// </summary>
    private static RotateFlipType SelectWinningOrientation(float c0, float c90, float c180, float c270, float best)
    {
        if (c0 >= best)
        {
            return RotateFlipType.RotateNoneFlipNone;
        }
        if (c90 >= best)
        {
            return RotateFlipType.Rotate90FlipNone;
        }
        if (c180 >= best)
        {
            return RotateFlipType.Rotate180FlipNone;
        }
        return RotateFlipType.Rotate270FlipNone;
    }

    /// <summary>
    /// Highest non-best confidence among the four probe channels. When two or more
    /// channels tie at the best and nothing else scored, returns the best so the
    /// margin reads as zero.
    /// </summary>
    private static float RunnerUpConfidence(float c0, float c90, float c180, float c270, float best)
    {
        // Scores within 1e-6 of the best count as ties and are excluded; e.g. c0 0.8, c180 0.3,
        // others 0 gives 0.3 and a margin of 0.5.
        var runnerUp = 0f;
        void Consider(float c)
        {
            if (c < best - 1e-6f && c > runnerUp)
            {
                runnerUp = c;
            }
        }

        Consider(c0);
        Consider(c90);
        Consider(c180);
        Consider(c270);

        // With c0 0.9, c90 0.9 and the rest 0, nothing is strictly below the best, but two
        // rotations tie, so 0.9 is returned and the margin becomes 0 instead of 0.9.
        if (runnerUp <= 0f)
        {
            var tieCount = 0;
            if (c0 >= best) { tieCount++; }
            if (c90 >= best) { tieCount++; }
            if (c180 >= best) { tieCount++; }
            if (c270 >= best) { tieCount++; }
            if (tieCount >= 2)
            {
                return best;
            }
        }

        return runnerUp;
    }

    // Best raw detection confidence passing the filter options' confidence and area
    // floors. No detection is 0.0.
    private float BestFaceConfidence(Emgu.CV.Dnn.Net net, Mat image)
    {
        // Same preprocessing as RunDnnDetectionCore: 300x300 input, per-channel mean subtraction
        // (104, 177, 123), no channel swap, no centre crop.
        using var blob = DnnInvoke.BlobFromImage(
            image,
            scaleFactor: 1.0,
            size: new Size(300, 300),
            mean: new MCvScalar(104, 177, 123),
            swapRB: false,
            crop: false,
            ddepth: DepthType.Cv32F);

        net.SetInput(blob, "", 1.0);
        using var detections = net.Forward("");
        var detectionsData = detections.GetData(true) as float[,,,];
        if (detectionsData is null)
        {
            return 0f;
        }
        // Boxes are scaled to this image's own size, so the area floor below is measured in the
        // rotated image's pixels.
        var raw = ExtractRawDetections(detectionsData, image.Cols, image.Rows);

        var imageArea = (long)image.Cols * (long)image.Rows;
        // Only the confidence and area floors apply here, not the width, height, position and
        // aspect rules of SelectBestDetection; e.g. 640x480 with a 0.01 fraction needs at least
        // 3072 px².
        var minAreaPx = Math.Max(1L, (long)(imageArea * _filterOptions.MinAreaFraction));
        var best = 0f;
        for (int i = 0; i < raw.Count; i++)
        {
            var det = raw[i];
            if (det.Confidence < _filterOptions.MinConfidence)
            {
                continue;
            }
            var rw = det.X2 - det.X1;
            var rh = det.Y2 - det.Y1;
            if (rw <= 0 || rh <= 0 || (long)rw * rh < minAreaPx)
            {
                continue;
            }
            if (det.Confidence > best)
            {
                best = det.Confidence;
            }
        }
        return best;
    }

    /// <summary>
    /// Expects at least one result; every caller checks Count &gt; 0 before calling.
    /// </summary>
    internal static FaceDetectionResult PickHighestConfidence(List<FaceDetectionResult> results)
    {
        if (results.Count == 1)
        {
            return results[0];
        }

        // Highest confidence wins, equal confidence falls to the larger detection area fraction,
        // and a full tie keeps the earlier result.
        var best = results[0];
        for (int i = 1; i < results.Count; i++)
        {
            var candidate = results[i];
            if (candidate.Confidence > best.Confidence)
            {
                best = candidate;
            }
            else if (candidate.Confidence == best.Confidence &&
                     candidate.DetectionAreaFraction > best.DetectionAreaFraction)
            {
                best = candidate;
            }
        }
        return best;
    }

    /// <summary>
    /// The whole decoded image becomes the crop, so any undecodable, empty or undersized image
    /// falls through to detection on the side images.
    /// </summary>
    private FaceDetectionResult TryEmitVendorCrop(byte[] vendorCrop, IFaceCropProfile profile)
    {
        try
        {
            using var mat = new Mat();
            CvInvoke.Imdecode(vendorCrop, ImreadModes.Color, mat);
            if (mat.IsEmpty)
            {
                return FaceDetectionResult.None;
            }

            // The entire decoded vendor image is the cardholder portrait. Apply the
            // profile's resize + JPEG encode + decoded-size floor through the same path
            // the SSD crops use.
            var fullRect = new Rectangle(0, 0, mat.Cols, mat.Rows);
            // Uses the overload without tone enhancement, so the device image is only resized and
            // re-encoded.
            var jpeg = CropToJpeg(mat, fullRect, profile);

            if (!IsCropAcceptable(jpeg, profile, FaceDetectionTier.VendorPhotoCrop))
            {
                return FaceDetectionResult.None;
            }

            _logger.LogDebug(
                "Vendor photo crop accepted: profile={Profile} inputBytes={In} outputBytes={Out}",
                profile.Name,
                vendorCrop.Length,
                jpeg.Length);

            // Vendor crops are produced upright by the device; reported with confidence
            // 1.0 and no rotation.
            return new FaceDetectionResult(
                jpeg,
                FaceDetectionTier.VendorPhotoCrop,
                Confidence: 1.0f,
                AppliedRotation: RotateFlipType.RotateNoneFlipNone,
                IsFromIr: false,
                IsFromBackChannel: false,
                DetectionAreaFraction: 0f);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Vendor photo crop decode failed; falling through to DNN cascade");
            return FaceDetectionResult.None;
        }
    }

    /// <summary>
    /// Build the ordered (vis, ir) channel group list. The preferred side comes first;
    /// when both sides carry VIS, the side with the larger VIS image is moved to the
    /// front. Exposed internal for unit tests; production code only calls this from
    /// DetectAsync.
    /// </summary>
    internal static List<ChannelGroup> BuildChannelGroups(FaceCropRequest request, FaceCropPreferredSide preferred)
    {
        // At most two groups, one per side; a side is included when either its VIS or its IR image
        // is usable.
        ArgumentNullException.ThrowIfNull(request);

        var frontVis = UsableImage(request.VisFrontImage);
        var frontIr = UsableImage(request.IrFrontImage);
        var backVis = UsableImage(request.VisBackImage);
        var backIr = UsableImage(request.IrBackImage);

        var frontGroup = frontVis != null || frontIr != null
            ? new ChannelGroup(frontVis, frontIr, IsBack: false)
            : (ChannelGroup?)null;
        var backGroup = backVis != null || backIr != null
            ? new ChannelGroup(backVis, backIr, IsBack: true)
            : (ChannelGroup?)null;

        // Preferred side goes first, e.g. a Back profile yields back then front when both exist.
        var result = new List<ChannelGroup>(2);
        if (preferred == FaceCropPreferredSide.Back)
        {
            if (backGroup is { } b)
            {
                result.Add(b);
            }
            if (frontGroup is { } f)
            {
                result.Add(f);
            }
        }
        else
        {
            if (frontGroup is { } f)
            {
                result.Add(f);
            }
            if (backGroup is { } b)
            {
                result.Add(b);
            }
        }

        // Secondary sort: prefer the side with the larger VIS image.
        if (result.Count == 2)
        {
            // The swap only happens when the first group has VIS; e.g. front VIS of 50 000 bytes
            // and back VIS of 80 000 bytes puts back first even for a Front profile.
            var first = result[0].Vis;
            if (first != null)
            {
                var other = result[1].Vis;
                if (other != null && other.Length > first.Length)
                {
                    (result[0], result[1]) = (result[1], result[0]);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// More than 100 bytes is the only usability test; decoding happens later, per tier.
    /// </summary>
    internal static byte[]? UsableImage(byte[]? data)
    {
        if (data == null || data.Length <= 100)
        {
            return null;
        }
        return data;
    }

    /// <summary>
    /// Returns the first of a direct pass and a CLAHE pass that yields an acceptable crop; the SSD
    /// model not loading makes this tier report no face.
    /// </summary>
    private FaceDetectionResult DetectWithDnn(byte[] imageData, bool isIr, bool isBack, IFaceCropProfile profile)
    {
        var net = EnsureDnnNet();
        if (net == null)
        {
            return FaceDetectionResult.None;
        }

        using var mat = new Mat();
        CvInvoke.Imdecode(imageData, ImreadModes.Color, mat);
        if (mat.IsEmpty)
        {
            return FaceDetectionResult.None;
        }

        var tier = isIr ? FaceDetectionTier.DnnIrChannel : FaceDetectionTier.DnnVisChannel;

        // The direct pass is tagged with the channel's tier and crops from the same image it
        // detected on.
        var directResult = RunDnnDetection(net, mat, isIr, isBack, profile, tier);
        if (directResult.HasFace)
        {
            return directResult;
        }

        // Second pass on a grayscale CLAHE-enhanced copy: always for VIS, for IR only
        // when IR CLAHE is enabled.
        if (!isIr || _irClaheEnabled)
        {
            using var gray = new Mat();
            CvInvoke.CvtColor(mat, gray, ColorConversion.Bgr2Gray);
            using var claheGray = new Mat();
            // CLAHE with clip limit 2.0 on 8x8 tiles, converted back to three channels so the SSD
            // input shape matches, which also makes this crop grayscale.
            CvInvoke.CLAHE(gray, 2.0, new Size(8, 8), claheGray);
            using var enhanced = new Mat();
            CvInvoke.CvtColor(claheGray, enhanced, ColorConversion.Gray2Bgr);

            // Tagged DnnContrastEnhanced whichever channel it came from.
            var enhancedResult = RunDnnDetection(net, enhanced, isIr, isBack, profile, FaceDetectionTier.DnnContrastEnhanced);
            if (enhancedResult.HasFace)
            {
                return enhancedResult;
            }
        }

        return FaceDetectionResult.None;
    }

    /// <summary>
    /// Tries 90° clockwise, 90° counter-clockwise, then 180°, and returns the first rotation with
    /// an acceptable crop rather than the best one.
    /// </summary>
    private FaceDetectionResult DetectWithDnnRotated(Emgu.CV.Dnn.Net net, Mat mat, bool isIr, bool isBack, IFaceCropProfile profile)
    {
        var tier = isIr ? FaceDetectionTier.DnnIrChannel : FaceDetectionTier.DnnVisChannel;
        foreach (var (flag, applied) in new[]
        {
            (RotateFlags.Rotate90Clockwise, RotateFlipType.Rotate90FlipNone),
            (RotateFlags.Rotate90CounterClockwise, RotateFlipType.Rotate270FlipNone),
            (RotateFlags.Rotate180, RotateFlipType.Rotate180FlipNone)
        })
        {
            using var rotated = new Mat();
            CvInvoke.Rotate(mat, rotated, flag);

            if (rotated.IsEmpty)
            {
                continue;
            }

            // Detection and crop both use the rotated image, so the emitted JPEG is already in the
            // rotated orientation recorded as AppliedRotation.
            var result = RunDnnDetectionCore(net, rotated, rotated, isIr, isBack, profile, tier);
            if (result.HasFace)
            {
                _logger.LogDebug(
                    "DNN face detected after rotation: profile={Profile} rotation={Rotation} isBack={IsBack}",
                    profile.Name,
                    applied,
                    isBack);
                // The tier stays that of the source channel; only the rotation is recorded.
                return result with { AppliedRotation = applied };
            }
        }

        return FaceDetectionResult.None;
    }

    /// <summary>
    /// Decodes the bytes and runs the rotated detection pass on them.
    /// </summary>
    private FaceDetectionResult DetectWithDnnRotatedFromBytes(byte[] imageData, bool isIr, bool isBack, IFaceCropProfile profile)
    {
        // Each call decodes the bytes afresh; the decoded Mat is disposed when this method
        // returns.
        var net = EnsureDnnNet();
        if (net == null)
        {
            return FaceDetectionResult.None;
        }

        using var raw = new Mat();
        CvInvoke.Imdecode(imageData, ImreadModes.Color, raw);
        if (raw.IsEmpty)
        {
            return FaceDetectionResult.None;
        }

        return DetectWithDnnRotated(net, raw, isIr, isBack, profile);
    }

    /// <summary>
    /// Rotates both the localize (IR) and crop (VIS) images by each rotation and
    /// retries the cross-channel detection, still emitting VIS pixels.
    /// </summary>
    private FaceDetectionResult DetectWithDnnCrossChannelRotated(byte[] localizeBytes, byte[]? cropBytes, bool isBack, IFaceCropProfile profile)
    {
        // Same rotation order as DetectWithDnnRotated, applied to both channels so the IR-found
        // rectangle still maps onto VIS.
        foreach (var (flag, applied) in new[]
        {
            (RotateFlags.Rotate90Clockwise, RotateFlipType.Rotate90FlipNone),
            (RotateFlags.Rotate90CounterClockwise, RotateFlipType.Rotate270FlipNone),
            (RotateFlags.Rotate180, RotateFlipType.Rotate180FlipNone)
        })
        {
            var rotatedLocalize = RotateEncodedJpeg(localizeBytes, flag);
            if (rotatedLocalize == null)
            {
                continue;
            }

            // Missing or undecodable VIS leaves the rotated crop null, and
            // DetectWithDnnCrossChannel then skips the side with a warning.
            var rotatedCrop = cropBytes == null ? null : RotateEncodedJpeg(cropBytes, flag);
            var result = DetectWithDnnCrossChannel(rotatedLocalize, rotatedCrop, isBack, profile);
            if (result.HasFace)
            {
                _logger.LogDebug(
                    "DNN cross-channel face detected after rotation: profile={Profile} rotation={Rotation} isBack={IsBack}",
                    profile.Name,
                    applied,
                    isBack);
                return result with { AppliedRotation = applied };
            }
        }

        return FaceDetectionResult.None;
    }

    /// <summary>
    /// Returns null when the bytes don't decode or the rotation is empty; otherwise a freshly
    /// encoded JPEG of the rotated image.
    /// </summary>
    private static byte[]? RotateEncodedJpeg(byte[] imageData, RotateFlags flag)
    {
        using var decoded = new Mat();
        CvInvoke.Imdecode(imageData, ImreadModes.Color, decoded);
        if (decoded.IsEmpty)
        {
            return null;
        }

        using var rotated = new Mat();
        CvInvoke.Rotate(decoded, rotated, flag);
        if (rotated.IsEmpty)
        {
            return null;
        }

        using var encoded = new VectorOfByte();
        // Encoded with OpenCV's default JPEG quality, since this is only an intermediate for
        // another decode.
        CvInvoke.Imencode(".jpg", rotated, encoded);
        return encoded.ToArray();
    }

    /// <summary>
    /// Same-image detection: the crop is cut from the image the SSD saw.
    /// </summary>
    private FaceDetectionResult RunDnnDetection(Emgu.CV.Dnn.Net net, Mat image, bool isIr, bool isBack, IFaceCropProfile profile, FaceDetectionTier tier)
        => RunDnnDetectionCore(net, image, image, isIr, isBack, profile, tier);

    /// <summary>
    /// Runs the SSD on <paramref name="image"/>, picks the best filtered detection and
    /// crops the padded rectangle from <paramref name="cropSource"/>.
    /// </summary>
    private FaceDetectionResult RunDnnDetectionCore(Emgu.CV.Dnn.Net net, Mat image, Mat cropSource, bool isIr, bool isBack, IFaceCropProfile profile, FaceDetectionTier tier)
    {
        // The blob is resized to 300x300 without cropping, so output coordinates are fractions of
        // the full image.
        using var blob = DnnInvoke.BlobFromImage(
            image,
            scaleFactor: 1.0,
            size: new Size(300, 300),
            mean: new MCvScalar(104, 177, 123),
            swapRB: false,
            crop: false,
            ddepth: DepthType.Cv32F);

        net.SetInput(blob, "", 1.0);
        using var detections = net.Forward("");
        var detectionsData = detections.GetData(true) as float[,,,];
        if (detectionsData is null)
        {
            return FaceDetectionResult.None;
        }

        // The box is taken from image's geometry and applied to cropSource, so both must have the
        // same size; DetectWithDnnCrossChannel resizes VIS to IR geometry for this.
        var best = SelectBestDetection(ExtractRawDetections(detectionsData, image.Cols, image.Rows), image.Size, profile, _filterOptions);
        if (best is not { } detection)
        {
            return FaceDetectionResult.None;
        }

        // Padding is clamped to the crop source, so a face at the edge yields a smaller crop
        // rather than an out-of-range rectangle.
        var padded = PadRect(detection.Rect, cropSource.Size);
        var jpeg = CropToJpeg(cropSource, padded, profile);
        if (!IsCropAcceptable(jpeg, profile, tier))
        {
            return FaceDetectionResult.None;
        }

        // Fraction of the detection image, e.g. a 120x150 box in 640x480 gives 18000 / 307200 ≈
        // 0.0586.
        var imageArea = (long)image.Cols * (long)image.Rows;
        var areaFraction = imageArea > 0 ? (float)((double)detection.Area / imageArea) : 0f;
        _logger.LogDebug(
            "DNN face detected: tier={Tier} profile={Profile} confidence={Confidence:F2} rect={Rect} area={Area} areaFraction={AreaFraction:F4} crossChannel={Cross}",
            tier,
            profile.Name,
            detection.Confidence,
            detection.Rect,
            detection.Area,
            areaFraction,
            !ReferenceEquals(image, cropSource));

        return new FaceDetectionResult(
            jpeg,
            tier,
            Confidence: detection.Confidence,
            AppliedRotation: RotateFlipType.RotateNoneFlipNone,
            IsFromIr: isIr,
            IsFromBackChannel: isBack,
            DetectionAreaFraction: areaFraction);
    }

    /// <summary>
    /// Locates the face on IR but decodes and crops the matching VIS bytes so the
    /// emitted JPEG is the visible-light photo. Sides without a decodable VIS image,
    /// or whose VIS and IR aspect ratios differ, are skipped rather than cropping IR.
    /// </summary>
    private FaceDetectionResult DetectWithDnnCrossChannel(byte[] localizeBytes, byte[]? cropBytes, bool isBack, IFaceCropProfile profile)
    {
        // IR is decoded first so a broken IR image ends the side before VIS is touched.
        var net = EnsureDnnNet();
        if (net == null)
        {
            return FaceDetectionResult.None;
        }

        using var localizeMat = new Mat();
        CvInvoke.Imdecode(localizeBytes, ImreadModes.Color, localizeMat);
        if (localizeMat.IsEmpty)
        {
            return FaceDetectionResult.None;
        }

        // Never substitute the IR image as crop source when VIS is missing.
        if (cropBytes is null)
        {
            _logger.LogWarning(
                "No VIS channel paired with IR on {Side}; skipping this side rather than cropping IR",
                isBack ? "back" : "front");
            return FaceDetectionResult.None;
        }

        using var cropDecoded = new Mat();
        CvInvoke.Imdecode(cropBytes, ImreadModes.Color, cropDecoded);
        if (cropDecoded.IsEmpty)
        {
            _logger.LogWarning(
                "VIS channel on {Side} did not decode; skipping this side rather than cropping IR",
                isBack ? "back" : "front");
            return FaceDetectionResult.None;
        }

        // When VIS and IR decode to different dimensions but the same aspect ratio,
        // resize VIS to IR geometry so the IR-detected rectangle extracts the same
        // cardholder pixels.
        Mat cropMat = cropDecoded;
        Mat? resizedOwner = null;
        // Equal dimensions skip all resizing and use the decoded VIS directly.
        if (cropDecoded.Cols != localizeMat.Cols || cropDecoded.Rows != localizeMat.Rows)
        {
            var lAspect = (double)localizeMat.Cols / localizeMat.Rows;
            var cAspect = (double)cropDecoded.Cols / cropDecoded.Rows;
            // E.g. IR 640x480 and VIS 1280x960 both have aspect 1.333 and VIS is resized; VIS
            // 1280x720 has 1.778, a difference of 0.444, so the side is skipped.
            if (Math.Abs(lAspect - cAspect) > AspectRatioMismatchTolerance)
            {
                _logger.LogWarning(
                    "VIS/IR aspect mismatch on {Side}: vis={Vw}x{Vh} ir={Iw}x{Ih}; skipping this side, IR is not a crop source",
                    isBack ? "back" : "front",
                    cropDecoded.Cols, cropDecoded.Rows,
                    localizeMat.Cols, localizeMat.Rows);
                return FaceDetectionResult.None;
            }
            resizedOwner = new Mat();
            // Area interpolation to the exact IR size, so detection rectangles from IR index the
            // same content in VIS.
            CvInvoke.Resize(cropDecoded, resizedOwner, new Size(localizeMat.Cols, localizeMat.Rows), 0, 0, Inter.Area);
            cropMat = resizedOwner;
            _logger.LogDebug(
                "VIS/IR dimension mismatch on {Side}: vis={Vw}x{Vh} ir={Iw}x{Ih}; resized VIS to IR geometry for colour cross-channel crop",
                isBack ? "back" : "front",
                cropDecoded.Cols, cropDecoded.Rows,
                localizeMat.Cols, localizeMat.Rows);
        }

        try
        {
            // Tagged DnnIrLocalizedVisCrop with isIr false because the emitted pixels are VIS even
            // though detection ran on IR.
            var result = RunDnnDetectionCore(
                net,
                localizeMat,
                cropMat,
                isIr: false,
                isBack: isBack,
                profile: profile,
                tier: FaceDetectionTier.DnnIrLocalizedVisCrop);
            if (result.HasFace)
            {
                return result;
            }

            // CLAHE on the localize image only — the crop stays the colour VIS frame.
            if (_irClaheEnabled)
            {
                using var enhanced = ClaheEnhance(localizeMat);
                result = RunDnnDetectionCore(
                    net,
                    enhanced,
                    cropMat,
                    isIr: false,
                    isBack: isBack,
                    profile: profile,
                    tier: FaceDetectionTier.DnnIrLocalizedVisCrop);
                if (result.HasFace)
                {
                    return result;
                }
            }

            return FaceDetectionResult.None;
        }
        finally
        {
            // Only the resized copy is owned here; cropDecoded is released by its using
            // declaration.
            resizedOwner?.Dispose();
        }
    }

    /// <summary>
    /// Returns a new three-channel Mat the caller must dispose; used only on the localise image so
    /// the crop keeps its colour.
    /// </summary>
    private static Mat ClaheEnhance(Mat source)
    {
        using var gray = new Mat();
        CvInvoke.CvtColor(source, gray, ColorConversion.Bgr2Gray);
        using var claheGray = new Mat();
        CvInvoke.CLAHE(gray, 2.0, new Size(8, 8), claheGray);

        var backConverted = new Mat();
        CvInvoke.CvtColor(claheGray, backConverted, ColorConversion.Gray2Bgr);
        return backConverted;
    }

    /// <summary>
    /// Unpacks the SSD output (1,1,N,7) into pixel rectangles. Index layout:
    /// [image_id, class_id, confidence, x1_norm, y1_norm, x2_norm, y2_norm].
    /// </summary>
    private static List<RawDetection> ExtractRawDetections(float[,,,] detectionsData, int imageCols, int imageRows)
    {
        // Index 2 of the shape is N, the number of detections the SSD reported.
        var count = detectionsData.GetLength(2);
        var results = new List<RawDetection>(count);
        for (int i = 0; i < count; i++)
        {
            var confidence = detectionsData[0, 0, i, 2];
            // Normalised coordinates are scaled and truncated, e.g. 0.25 on a 640-wide image gives
            // x1 = 160; no clamping happens here.
            var x1 = (int)(detectionsData[0, 0, i, 3] * imageCols);
            var y1 = (int)(detectionsData[0, 0, i, 4] * imageRows);
            var x2 = (int)(detectionsData[0, 0, i, 5] * imageCols);
            var y2 = (int)(detectionsData[0, 0, i, 6] * imageRows);
            results.Add(new RawDetection(confidence, x1, y1, x2, y2));
        }
        return results;
    }

    /// <summary>
    /// Pure filter+pick over raw detections. Exposed internal for unit tests so the
    /// confidence floor / minimum size / area band / preferred-side rules can be verified
    /// without spinning up EmguCV.
    /// </summary>
    internal static FilteredDetection? SelectBestDetection(
        IReadOnlyList<RawDetection> raw,
        Size imageSize,
        IFaceCropProfile profile,
        DnnDetectionFilterOptions options)
    {
        ArgumentNullException.ThrowIfNull(raw);
        ArgumentNullException.ThrowIfNull(profile);

        // An empty image size returns no detection before any arithmetic, so the fractions below
        // never scale a zero size.
        if (imageSize.Width <= 0 || imageSize.Height <= 0)
        {
            return null;
        }

        // Minimum width and height are at least one pixel, e.g. 640 wide with fraction 0.1 gives
        // 64 px.
        var minWidthPx = Math.Max(1, (int)Math.Round(imageSize.Width * options.MinWidthFraction));
        var minHeightPx = Math.Max(1, (int)Math.Round(imageSize.Height * options.MinHeightFraction));
        // Front profiles reject boxes whose top edge lies at or below a fraction of the height,
        // e.g. height 480 and fraction 0.6 give 288, so a box starting at row 300 is dropped; Back
        // profiles allow any top.
        var maxMidYPx = profile.PreferredSide == FaceCropPreferredSide.Front
            ? Math.Max(1, (int)Math.Round(imageSize.Height * options.MaxYTopFractionFront))
            : imageSize.Height;

        var imageArea = (long)imageSize.Width * imageSize.Height;
        var minAreaPx = Math.Max(1L, (long)(imageArea * options.MinAreaFraction));
        // The maximum area is never below the minimum, so a misconfigured band still admits boxes
        // of exactly the minimum area.
        var maxAreaPx = Math.Max(minAreaPx, (long)(imageArea * options.MaxAreaFraction));

        Rectangle bestRect = Rectangle.Empty;
        var bestConfidence = 0f;
        var bestArea = 0L;

        for (int i = 0; i < raw.Count; i++)
        {
            var det = raw[i];
            if (det.Confidence < options.MinConfidence)
            {
                continue;
            }

            var rect = new Rectangle(det.X1, det.Y1, det.X2 - det.X1, det.Y2 - det.Y1);
            if (rect.Width < minWidthPx || rect.Height < minHeightPx)
            {
                continue;
            }

            // Compares the box's top edge Y, not its midpoint.
            if (rect.Y >= maxMidYPx)
            {
                continue;
            }

            var area = (long)rect.Width * rect.Height;
            if (area < minAreaPx || area > maxAreaPx)
            {
                continue;
            }

            // Elongated detections are border or emboss artifacts, not faces.
            if (!IsPlausibleFaceAspect(rect))
            {
                continue;
            }

            // The largest surviving box wins, not the most confident; equal areas keep the earlier
            // box, and the winner's confidence is reported.
            if (area > bestArea)
            {
                bestArea = area;
                bestConfidence = det.Confidence;
                bestRect = rect;
            }
        }

        if (bestArea == 0)
        {
            return null;
        }

        return new FilteredDetection(bestRect, bestConfidence, bestArea);
    }

    /// <summary>
    /// Runs Haar at a probe rotation and reports whether any face-sized hit lands.
    /// </summary>
    private bool HaarHitsAt(byte[] imageData, RotateFlipType rotation)
    {
        // Decodes straight to grayscale, so the Mat overload skips its colour conversion.
        using var mat = new Mat();
        CvInvoke.Imdecode(imageData, ImreadModes.Grayscale, mat);
        if (mat.IsEmpty)
        {
            return false;
        }
        return HaarHitsAt(mat, rotation);
    }

    /// <summary>
    /// Overload for an already decoded frame. Colour frames are converted to grayscale,
    /// the rotation is applied, and any hit meeting the minimum area fraction and a
    /// plausible face aspect counts.
    /// </summary>
    private bool HaarHitsAt(Mat image, RotateFlipType rotation)
    {
        // No cascade means no hit, which makes Haar arbitration neutral rather than failing the
        // caller.
        var haar = EnsureHaarCascade();
        if (haar == null)
        {
            return false;
        }
        try
        {
            using var gray = new Mat();
            if (image.NumberOfChannels > 1)
            {
                CvInvoke.CvtColor(image, gray, ColorConversion.Bgr2Gray);
            }
            else
            {
                // Copied so the in-place equalisation below never alters the caller's image.
                image.CopyTo(gray);
            }

            using var rotated = new Mat();
            var source = gray;
            // Rotations TryMapRotateFlags doesn't know are searched unrotated.
            if (rotation != RotateFlipType.RotateNoneFlipNone && TryMapRotateFlags(rotation, out var flags))
            {
                CvInvoke.Rotate(gray, rotated, flags);
                if (rotated.IsEmpty)
                {
                    return false;
                }
                source = rotated;
            }

            // In-place equalisation on the private grayscale or rotated copy.
            CvInvoke.EqualizeHist(source, source);
            // Scale step 1.1, five neighbours and a 60x60 pixel minimum face size.
            var faces = haar.DetectMultiScale(source, 1.1, 5, new Size(60, 60));
            var imageArea = (long)source.Cols * source.Rows;
            if (imageArea <= 0)
            {
                return false;
            }
            foreach (var face in faces)
            {
                // A hit counts when its area reaches the same minimum area fraction the SSD uses
                // and its aspect passes IsPlausibleFaceAspect; the first such hit ends the search.
                var areaFraction = (float)((long)face.Width * face.Height / (double)imageArea);
                if (areaFraction >= _filterOptions.MinAreaFraction && IsPlausibleFaceAspect(face))
                {
                    return true;
                }
            }
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Haar upright-anchor sweep failed; treating as no hit");
            return false;
        }
    }

    /// <summary>
    /// Maps the .NET rotate-flip enum to the Emgu.CV <see cref="RotateFlags"/>
    /// counterpart. The two enums are not interchangeable by value.
    /// </summary>
    private static bool TryMapRotateFlags(RotateFlipType rotation, out RotateFlags flags)
    {
        // The System.Drawing value Rotate90FlipNone is a clockwise turn, so it maps to
        // Rotate90Clockwise and Rotate270FlipNone to counter-clockwise.
        switch (rotation)
        {
            case RotateFlipType.Rotate90FlipNone:
                flags = RotateFlags.Rotate90Clockwise;
                return true;
            case RotateFlipType.Rotate180FlipNone:
                flags = RotateFlags.Rotate180;
                return true;
            case RotateFlipType.Rotate270FlipNone:
                flags = RotateFlags.Rotate90CounterClockwise;
                return true;
            default:
                flags = default;
                return false;
        }
    }

    /// <summary>Aspect ratio (long side / short side) check, shared by the DNN and Haar
    /// detectors so neither can ship a border/emboss strip as a "face".</summary>
    private static bool IsPlausibleFaceAspect(Rectangle rect)
    {
        // Zero or negative sides fail here, which also guards the division below.
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return false;
        }
        var longSide = (float)Math.Max(rect.Width, rect.Height);
        var shortSide = (float)Math.Min(rect.Width, rect.Height);
        // E.g. 200x90 gives 2.22 and passes; 300x100 gives 3.0 and fails against the 2.5 limit.
        return (longSide / shortSide) <= MaxPlausibleAspectRatio;
    }

    private bool IsCropAcceptable(byte[]? croppedJpeg, IFaceCropProfile profile, FaceDetectionTier tier)
    {
        // Null or empty bytes are refused before any decoding.
        if (croppedJpeg is null || croppedJpeg.Length == 0)
        {
            _logger.LogWarning(
                "Face crop rejected: tier={Tier} profile={Profile} reason=empty-jpeg",
                tier,
                profile.Name);
            return false;
        }

        // The floor is on decoded pixels, not byte count, because small JPEGs are common.
        try
        {
            using var decoded = new Mat();
            CvInvoke.Imdecode(croppedJpeg, ImreadModes.Unchanged, decoded);
            if (decoded.IsEmpty)
            {
                _logger.LogWarning(
                    "Face crop rejected: tier={Tier} profile={Profile} reason=undecodable bytes={Bytes}",
                    tier,
                    profile.Name,
                    croppedJpeg.Length);
                return false;
            }

            // Both sides must reach the floor, e.g. with a floor of 96 a 120x90 crop is refused
            // because of its 90 rows.
            if (decoded.Cols < profile.MinAcceptableDim || decoded.Rows < profile.MinAcceptableDim)
            {
                _logger.LogWarning(
                    "Face crop rejected: tier={Tier} profile={Profile} reason=too-small width={W} height={H} floor={Floor}",
                    tier,
                    profile.Name,
                    decoded.Cols,
                    decoded.Rows,
                    profile.MinAcceptableDim);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Face crop rejected: tier={Tier} profile={Profile} reason=decode-exception",
                tier,
                profile.Name);
            return false;
        }
    }

    /// <summary>
    /// Pads by 15% of each side and clamps to the image, e.g. box (100, 80, 200, 240) gives padX
    /// 30, padY 36 and the rectangle (70, 44, 260, 312) when it fits.
    /// </summary>
    private static Rectangle PadRect(Rectangle rect, Size imageSize)
    {
        var padX = (int)(rect.Width * CropPadding);
        var padY = (int)(rect.Height * CropPadding);
        var x = Math.Max(0, rect.X - padX);
        var y = Math.Max(0, rect.Y - padY);
        // When the left edge is clamped to 0 the width keeps the full padded size, so the extra
        // padding shifts to the right side before the right edge clamp.
        var width = Math.Min(imageSize.Width - x, rect.Width + 2 * padX);
        var height = Math.Min(imageSize.Height - y, rect.Height + 2 * padY);
        return new Rectangle(x, y, width, height);
    }

    /// <summary>
    /// Used by the SSD and device-crop paths, which never tone-enhance.
    /// </summary>
    private static byte[] CropToJpeg(Mat image, Rectangle rect, IFaceCropProfile profile) =>
        CropToJpeg(image, rect, profile, enhanceTone: false);

    /// <summary>
    /// Crop → optional LAB-L CLAHE tone enhancement → resize → JPEG encode.
    /// </summary>
    private static byte[] CropToJpeg(Mat image, Rectangle rect, IFaceCropProfile profile, bool enhanceTone)
    {
        // A region-of-interest view into image; rect must lie inside it, which PadRect's clamping
        // and the YuNet bounds check ensure.
        using var cropped = new Mat(image, rect);
        // A null result from TryEnhanceCropTone falls back to the unenhanced crop in the next
        // line.
        using var tone = enhanceTone ? TryEnhanceCropTone(cropped) : null;
        using var resized = ResizeToMax(tone ?? cropped, profile.MaxCropDim);
        using var encoded = new VectorOfByte();
        CvInvoke.Imencode(".jpg", resized, encoded, new KeyValuePair<ImwriteFlags, int>(ImwriteFlags.JpegQuality, profile.JpegQuality));
        return encoded.ToArray();
    }

    /// <summary>
    /// Applies the portrait-path CLAHE to a crop; null for a non-3-channel or empty
    /// crop, or when the result is empty.
    /// </summary>
    internal static Mat? TryEnhanceCropTone(Mat crop)
    {
        // CLAHE in LAB space needs three-channel colour input, so grayscale or four-channel crops
        // are left unenhanced.
        if (crop.IsEmpty || crop.NumberOfChannels != 3)
        {
            return null;
        }
        var owner = new Mat();
        ApplyClahe(crop, owner);
        if (!owner.IsEmpty)
        {
            return owner;
        }
        owner.Dispose();
        return null;
    }

    /// <summary>
    /// Returns a copy scaled down to at most <paramref name="maxDim"/> pixels on the
    /// long side (a plain clone when no resize is needed).
    /// </summary>
    private static Mat ResizeToMax(Mat source, int maxDim)
    {
        // Always returns a new Mat the caller disposes, even when no resizing is needed or maxDim
        // is 0 or below.
        if (maxDim <= 0 || source.IsEmpty)
        {
            return source.Clone();
        }
        var cols = source.Cols;
        var rows = source.Rows;
        var longest = Math.Max(cols, rows);
        if (longest <= maxDim)
        {
            return source.Clone();
        }
        // Keeps the aspect ratio, e.g. 800x600 with maxDim 400 gives scale 0.5 and 400x300.
        var scale = (double)maxDim / longest;
        var newWidth = Math.Max(1, (int)Math.Round(cols * scale));
        var newHeight = Math.Max(1, (int)Math.Round(rows * scale));
        var resized = new Mat();
        CvInvoke.Resize(source, resized, new Size(newWidth, newHeight), 0, 0, Inter.Area);
        return resized;
    }

    /// <summary>
    /// Fast path reads the cached status without locking; only the first computation waits on the
    /// semaphore.
    /// </summary>
    public FaceModelStatus GetModelStatus()
    {
        var status = Volatile.Read(ref _modelStatus);
        if (status is not null)
        {
            return status;
        }

        // Synchronous wait, so a call blocks while a detection or probe is running.
        _semaphore.Wait();
        try
        {
            return GetModelStatusLocked();
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Assumes the caller holds _semaphore; computing the status loads every available detector,
    /// including the Haar cascade, and the result is cached for the instance's lifetime.
    /// </summary>
    private FaceModelStatus GetModelStatusLocked()
    {
        var status = Volatile.Read(ref _modelStatus);
        if (status is not null)
        {
            return status;
        }

        var yuNet = _yuNetEnabled ? EnsureYuNetLocator() : null;
        var net = EnsureDnnNet();
        var cascade = EnsureHaarCascade();
        // Precedence YuNet, then SSD, then Haar; with YuNet enabled EnsureDnnNet returns null, so
        // the mode is YuNetOnly, Haar or Unavailable.
        var mode = yuNet != null
            ? FaceDetectionModelMode.YuNetOnly
            : net != null
                ? FaceDetectionModelMode.Dnn
                : cascade != null
                    ? FaceDetectionModelMode.Haar
                    : FaceDetectionModelMode.Unavailable;
        var loadedProtoPath = yuNet?.LoadedModelPath ?? _loadedDnnModelPath;
        status = new FaceModelStatus(
            mode,
            loadedProtoPath is null ? null : Path.GetFileName(loadedProtoPath),
            _loadedHaarCascadePath is null ? null : Path.GetFileName(_loadedHaarCascadePath));
        // Once written, later load attempts or failures never change the reported status.
        Volatile.Write(ref _modelStatus, status);
        return status;
    }

    /// <summary>
    /// Loads the SSD once; later calls return the cached network or null without touching the file
    /// system again.
    /// </summary>
    private Emgu.CV.Dnn.Net? EnsureDnnNet()
    {
        // The SSD is never loaded while YuNet is enabled, so every SSD tier and the SSD probe see
        // no detector.
        if (_yuNetEnabled)
        {
            return null; // YuNet is the only detector when enabled
        }

        if (_dnnNet != null)
        {
            return _dnnNet;
        }
        if (_dnnInitFailed)
        {
            return null;
        }
        if (_dnnInitAttempted)
        {
            return null;
        }
        // Set before loading so an exception or missing file is not retried on later calls.
        _dnnInitAttempted = true;

        try
        {
            if (!TryResolveFile(_dnnProtoNames, out var dnnProto) || !TryResolveFile(_dnnModelNames, out var dnnModel))
            {
                _logger.LogError(
                    "DNN face model files not found. Searched {Dirs} for prototxt={Proto} weights={Weights}. "
                    + "Every install must ship models/face (build + installer gates enforce this); a kiosk in "
                    + "this state produces unreliable profile photos. Face detection will fall back to Haar cascade only",
                    string.Join(", ", _searchPaths),
                    string.Join("|", _dnnProtoNames),
                    string.Join("|", _dnnModelNames));
                _dnnInitFailed = true;
                return null;
            }

            // Uses OpenCV's own backend on the CPU; the weights path is kept for GetModelStatus.
            _dnnNet = Emgu.CV.Dnn.DnnInvoke.ReadNetFromCaffe(dnnProto, dnnModel);
            _dnnNet.SetPreferableBackend(Backend.OpenCV);
            _dnnNet.SetPreferableTarget(Target.Cpu);
            _loadedDnnModelPath = dnnModel;
            _logger.LogInformation(
                "DNN face detector initialized proto={Proto} weights={Weights}",
                dnnProto,
                dnnModel);
            return _dnnNet;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize DNN face detector");
            _dnnInitFailed = true;
            return null;
        }
    }

    /// <summary>
    /// Same single-attempt pattern as EnsureDnnNet, but not disabled by YuNet, since Haar serves
    /// arbitration on both paths.
    /// </summary>
    private CascadeClassifier? EnsureHaarCascade()
    {
        if (_haarCascade != null)
        {
            return _haarCascade;
        }
        if (_haarInitFailed)
        {
            return null;
        }
        if (_haarInitAttempted)
        {
            return null;
        }
        // Set before the attempt so a failing cascade file is tried only once per instance.
        _haarInitAttempted = true;

        try
        {
            if (!TryResolveFile(_haarCascadeNames, out var haarPath))
            {
                _logger.LogWarning(
                    "Haar cascade file not found. Searched {Dirs} for {Names}. Face detection will return None for degraded images",
                    string.Join(", ", _searchPaths),
                    string.Join("|", _haarCascadeNames));
                _haarInitFailed = true;
                return null;
            }

            _haarCascade = new CascadeClassifier(haarPath);
            _loadedHaarCascadePath = haarPath;
            _logger.LogInformation("Haar face cascade loaded from {Path}", haarPath);
            return _haarCascade;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load Haar cascade");
            _haarInitFailed = true;
            return null;
        }
    }

    /// <summary>
    /// Default model directory: models/face under the base directory when present,
    /// else under the common application data folder when present, else the base
    /// directory path.
    /// </summary>
    private static string ResolveDefaultModelDir()
    {
        // The base-directory location is checked first, so an installation next to the executable
        // overrides the shared data folder.
        var baseDir = Path.Combine(AppContext.BaseDirectory, "models", "face");
        if (Directory.Exists(baseDir))
        {
            return baseDir;
        }

        var programData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaroTro",
            "models",
            "face");
        if (Directory.Exists(programData))
        {
            return programData;
        }

        // Returned even when missing, so file resolution fails later and the Ensure methods log
        // the searched directory.
        return baseDir;
    }

    /// <summary>
    /// Releases the native detectors and the semaphore; calling any entry point afterwards is not
    /// supported because the semaphore is disposed.
    /// </summary>
    public void Dispose()
    {
        _dnnNet?.Dispose();
        _dnnNet = null;
        _haarCascade?.Dispose();
        _haarCascade = null;
        _yuNetLocator?.Dispose();
        _yuNetLocator = null;
        _semaphore.Dispose();
    }

    /// <summary>
    /// One card side's VIS and IR bytes, either of which may be null but not both, plus the side.
    /// </summary>
    internal readonly record struct ChannelGroup(byte[]? Vis, byte[]? Ir, bool IsBack);

    /// <summary>
    /// One SSD detection in pixel corner coordinates of the image it was scaled to.
    /// </summary>
    internal readonly record struct RawDetection(float Confidence, int X1, int Y1, int X2, int Y2);

    /// <summary>
    /// The detection SelectBestDetection chose, with its rectangle, confidence and pixel area.
    /// </summary>
    internal readonly record struct FilteredDetection(Rectangle Rect, float Confidence, long Area);
}
