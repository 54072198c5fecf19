/*
 * Wraps an OpenCV YuNet face detector that is loaded lazily from the first existing file across a
 * list of directories and file names, with only one load attempt per instance. Detect shrinks the
 * frame so its longest side fits the configured maximum and runs the detector on that copy. It
 * then scales each box and landmark back by the inverse factor and turns every usable row into a
 * PortraitCandidate. Contrast, skin fraction and area fraction are measured on the caller's
 * full-size frame. The detector and the last input size given to it persist between calls, and a
 * missing model or failed detection yields an empty list so the caller can fall back.
 */
using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Dnn;
using Emgu.CV.Structure;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// A neural face detector that locates faces and their five landmarks in a single pass.
/// </summary>
public sealed class YuNetPortraitLocator : IDisposable
{
    // Skin range in YCrCb: 0 <= Y <= 255, 133 <= Cr <= 180, 77 <= Cb <= 127.
    private static readonly MCvScalar SkinLowerYCrCb = new(0, 133, 77);
    private static readonly MCvScalar SkinUpperYCrCb = new(255, 180, 127);

    private readonly ILogger _logger;
    private readonly IReadOnlyList<string> _searchPaths;
    private readonly IReadOnlyList<string> _modelFileNames;
    private readonly float _scoreThreshold;
    private readonly float _nmsThreshold;
    private readonly int _topK;
    private readonly int _detectionMaxDimension;

    private FaceDetectorYN? _detector;
    /// <summary>
    /// Last size assigned to the detector, kept so InputSize is only reset when the working frame
    /// size changes between calls.
    /// </summary>
    private Size _detectorInputSize;
    /// <summary>
    /// Set when loading is first tried and never cleared.
    /// </summary>
    private bool _initAttempted;
    private bool _initFailed;
    private string? _loadedModelPath;

    public YuNetPortraitLocator(
        ILogger logger,
        IReadOnlyList<string> searchPaths,
        IReadOnlyList<string> modelFileNames,
        float scoreThreshold,
        float nmsThreshold,
        int topK,
        int detectionMaxDimension)
    {
        _logger = logger;
        _searchPaths = searchPaths;
        _modelFileNames = modelFileNames;
        _scoreThreshold = scoreThreshold;
        _nmsThreshold = nmsThreshold;
        _topK = topK;
        _detectionMaxDimension = detectionMaxDimension;
    }

    /// <summary>The resolved model path once initialisation has succeeded; null otherwise.</summary>
    public string? LoadedModelPath => _loadedModelPath;

    /// <summary>True once initialisation has been attempted and failed — callers should fall back and stop asking.</summary>
    public bool IsUnavailable => _initAttempted && _initFailed;

    /// <summary>
    /// Triggers the one-time load without running detection; true only while a detector is held.
    /// </summary>
    public bool EnsureLoaded() => EnsureDetector() is not null;

    /// <summary>
    /// Detects faces in a BGR frame.
    /// </summary>
    /// <remarks>
    /// The frame is downscaled before detection and every coordinate scaled back afterwards. Only YuNet sees the
    /// reduced image — the metrics in the returned candidates are measured on the original pixels.
    /// </remarks>
    public IReadOnlyList<PortraitCandidate> Detect(Mat bgr, bool isFromBackChannel)
    {
        ArgumentNullException.ThrowIfNull(bgr);
        var detector = EnsureDetector();
        // An empty frame or an unavailable model returns no candidates rather than throwing.
        if (detector is null || bgr.IsEmpty)
        {
            return Array.Empty<PortraitCandidate>();
        }

        var sourceSize = bgr.Size;
        // Example: a 1920x1080 frame with a maximum of 640 gives 640/1920 = 0.333, so the working
        // copy is 640x360 and coordinates are later multiplied by 3.
        var downscale = ResolveDownscale(sourceSize, _detectionMaxDimension);

        Mat? scaled = null;
        try
        {
            Mat detectionFrame;
            if (downscale < 1f)
            {
                scaled = new Mat();
                // Math.Max keeps each side at least one pixel for extreme aspect ratios; area
                // interpolation averages source pixels, which suits shrinking.
                var target = new Size(
                    Math.Max(1, (int)MathF.Round(sourceSize.Width * downscale)),
                    Math.Max(1, (int)MathF.Round(sourceSize.Height * downscale)));
                CvInvoke.Resize(bgr, scaled, target, 0, 0, Inter.Area);
                detectionFrame = scaled;
            }
            else
            {
                detectionFrame = bgr;
            }

            // The detector is given the size of the frame it receives, so the size is updated
            // whenever the working frame changes; repeated frames of one size skip the update.
            if (_detectorInputSize != detectionFrame.Size)
            {
                detector.InputSize = detectionFrame.Size;
                _detectorInputSize = detectionFrame.Size;
            }

            using var results = new Mat();
            var status = detector.Detect(detectionFrame, results);
            // A zero status is treated the same as an empty result.
            if (status == 0 || results.IsEmpty || results.Rows == 0)
            {
                return Array.Empty<PortraitCandidate>();
            }

            // Copying to a managed array lets the rows be read after results is disposed; data
            // that is not a 2-D float array yields no candidates.
            var rows = results.GetData(copy: true) as float[,];
            if (rows is null)
            {
                return Array.Empty<PortraitCandidate>();
            }

            // Detections come back in the coordinates of the frame that was handed in, so map them home.
            var inverse = downscale < 1f ? 1f / downscale : 1f;
            var candidates = new List<PortraitCandidate>(rows.GetLength(0));
            // Measured against the caller's frame rather than the working copy.
            var sourceArea = (double)sourceSize.Width * sourceSize.Height;
            for (var i = 0; i < rows.GetLength(0); i++)
            {
                // The original frame and size are passed so clamping and measurement use
                // full-resolution pixels.
                var candidate = BuildCandidate(bgr, rows, i, inverse, sourceSize, sourceArea, isFromBackChannel);
                if (candidate is not null)
                {
                    candidates.Add(candidate.Value);
                }
            }

            return candidates;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "YuNet detection failed; falling back to the SSD cascade");
            return Array.Empty<PortraitCandidate>();
        }
        finally
        {
            // Only the downscaled copy is disposed here; the caller's frame stays with the caller.
            scaled?.Dispose();
        }
    }

    /// <summary>
    /// One detection row: x, y, w, h, then (x, y) for the five landmarks, then confidence.
    /// </summary>
    private static PortraitCandidate? BuildCandidate(
        Mat source,
        float[,] rows,
        int row,
        float inverse,
        Size sourceSize,
        double sourceArea,
        bool isFromBackChannel)
    {
        // Rows need at least 15 columns because the confidence is read from index 14; narrower
        // output yields no candidate.
        if (rows.GetLength(1) <= 14)
        {
            return null;
        }

        var box = new RectangleF(
            rows[row, 0] * inverse,
            rows[row, 1] * inverse,
            rows[row, 2] * inverse,
            rows[row, 3] * inverse);

        // Scaling back can push the box past the frame edges, so it is clamped before cropping;
        // boxes one pixel or less wide or tall after clamping are dropped.
        var region = ClampToFrame(box, sourceSize);
        if (region.Width <= 1 || region.Height <= 1)
        {
            return null;
        }

        var landmarks = new FaceLandmarks(
            new PointF(rows[row, 4] * inverse, rows[row, 5] * inverse),
            new PointF(rows[row, 6] * inverse, rows[row, 7] * inverse),
            new PointF(rows[row, 8] * inverse, rows[row, 9] * inverse),
            new PointF(rows[row, 10] * inverse, rows[row, 11] * inverse),
            new PointF(rows[row, 12] * inverse, rows[row, 13] * inverse));

        var (contrast, skinIntensity) = MeasureRegion(source, region);

        // Example: a 300x400 region in a 1920x1080 frame gives 120000 / 2073600, about 0.058.
        var areaFraction = sourceArea > 0
            ? (float)((double)region.Width * region.Height / sourceArea)
            : 0f;

        return new PortraitCandidate(
            region,
            landmarks,
            rows[row, 14],
            areaFraction,
            contrast,
            skinIntensity,
            isFromBackChannel);
    }

    /// <summary>
    /// Measures the luminance spread and skin-pixel density of the detected region on the source frame.
    /// </summary>
    private static (float Contrast, float Skin) MeasureRegion(Mat source, Rectangle region)
    {
        // The crop is a view onto the source frame's pixels rather than a copy.
        using var roi = new Mat(source, region);
        if (roi.IsEmpty)
        {
            return (0f, 0f);
        }

        // GOTCHA: grayscale crops are already luminance-like, but converting a single-channel crop with
        // COLOR_BGR2GRAY fails. 3-channel BGR crops also get the Cr/Cb segmentation below.
        using var gray = new Mat();
        if (roi.NumberOfChannels == 1)
        {
            roi.CopyTo(gray);
        }
        else
        {
            CvInvoke.CvtColor(roi, gray, ColorConversion.Bgr2Gray, 0);
        }

        using var mean = new Mat();
        using var stddev = new Mat();
        CvInvoke.MeanStdDev(gray, mean, stddev, null);

        // Contrast is the grey standard deviation scaled to 0..1, so a deviation of 51 levels
        // gives 0.2.
        var contrast = 0f;
        if (stddev.GetData(copy: true) is double[,] stddevData && stddevData.Length > 0)
        {
            contrast = (float)(stddevData[0, 0] / 255.0);
        }

        var skin = 0f;
        // Skin density is the share of crop pixels whose Cr and Cb fall inside the range above;
        // single-channel crops keep a skin value of 0.
        if (roi.NumberOfChannels >= 3)
        {
            using var ycrcb = new Mat();
            CvInvoke.CvtColor(roi, ycrcb, ColorConversion.Bgr2YCrCb, 0);
            using var mask = new Mat();
            using var lower = new ScalarArray(SkinLowerYCrCb);
            using var upper = new ScalarArray(SkinUpperYCrCb);
            CvInvoke.InRange(ycrcb, lower, upper, mask);
            var area = region.Width * region.Height;
            if (area > 0)
            {
                skin = (float)CvInvoke.CountNonZero(mask) / area;
            }
        }

        return (Math.Clamp(contrast, 0f, 1f), Math.Clamp(skin, 0f, 1f));
    }

    /// <summary>
    /// Floors left and top and ceils right and bottom so fractional boxes grow outward to whole
    /// pixels, then clamps into the frame, with right and bottom never below the origin so sizes
    /// are never negative; e.g. box (-5.4, 10.2, 100.3, 50) in 640x480 gives (0, 10, 95, 51).
    /// </summary>
    internal static Rectangle ClampToFrame(RectangleF box, Size frame)
    {
        var x = Math.Clamp((int)MathF.Floor(box.X), 0, Math.Max(0, frame.Width - 1));
        var y = Math.Clamp((int)MathF.Floor(box.Y), 0, Math.Max(0, frame.Height - 1));
        var right = Math.Clamp((int)MathF.Ceiling(box.Right), x, frame.Width);
        var bottom = Math.Clamp((int)MathF.Ceiling(box.Bottom), y, frame.Height);
        return new Rectangle(x, y, right - x, bottom - y);
    }

    /// <summary>
    /// A maximum of zero or less disables downscaling, frames already within the limit get 1, and
    /// the result is below 1 only when shrinking is needed.
    /// </summary>
    internal static float ResolveDownscale(Size size, int maxDimension)
    {
        if (maxDimension <= 0)
        {
            return 1f;
        }

        var longest = Math.Max(size.Width, size.Height);
        if (longest <= maxDimension)
        {
            return 1f;
        }

        return maxDimension / (float)longest;
    }

    private FaceDetectorYN? EnsureDetector()
    {
        if (_detector is not null)
        {
            return _detector;
        }

        // A null detector after an attempt means loading failed or the instance was disposed, and
        // no second attempt is made.
        if (_initAttempted)
        {
            return null;
        }

        _initAttempted = true;

        // The warning is logged once, because later calls return at the attempted check above.
        if (!TryResolveModel(out var resolved))
        {
            _initFailed = true;
            _logger.LogWarning(
                "YuNet model not found (looked for {Names} under {Count} model directories); portrait detection falls back to the SSD cascade. Run scripts/download-models.ps1.",
                string.Join(", ", _modelFileNames),
                _searchPaths.Count);
            return null;
        }

        try
        {
            // A nominal input size; Detect assigns the real one whenever the frame it feeds differs.
            _detector = new FaceDetectorYN(resolved, string.Empty, new Size(320, 320), _scoreThreshold, _nmsThreshold, _topK);
            _detectorInputSize = new Size(320, 320);
            _loadedModelPath = resolved;
            _logger.LogInformation("YuNet portrait detector loaded from {Model}", Path.GetFileName(resolved));
            return _detector;
        }
        catch (Exception ex)
        {
            // A file that exists but fails to load is also marked failed, so IsUnavailable becomes
            // true and callers can stop asking.
            _initFailed = true;
            _logger.LogError(ex, "YuNet model failed to load from {Model}; portrait detection falls back to the SSD cascade", Path.GetFileName(resolved));
            return null;
        }
    }

    private bool TryResolveModel(out string resolved)
    {
        // Directories form the outer loop, so with directories A and B and names n1 and n2, A/n2
        // is chosen over B/n1.
        foreach (var directory in _searchPaths)
        {
            foreach (var name in _modelFileNames)
            {
                var candidate = Path.Combine(directory, name);
                if (File.Exists(candidate))
                {
                    resolved = candidate;
                    return true;
                }
            }
        }

        resolved = string.Empty;
        return false;
    }

    public void Dispose()
    {
        // Because the load attempt stays recorded, Detect returns no candidates after disposal
        // rather than reloading the model.
        _detector?.Dispose();
        _detector = null;
    }
}
