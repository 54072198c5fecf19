/*
 * Prepares an OCR candidate image using the configured options. The image is decoded to grayscale
 * and passed through CLAHE with the configured clip limit and a clamped tile size. Its width is
 * then clamped, and it is encoded as JPEG at the clamped quality. For non-null input it never
 * returns null: when preprocessing is disabled, when decoding or encoding yields nothing, or when
 * any exception is thrown, it returns the original bytes.
 */
using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Imaging;

/// <summary>
/// OpenCV realisation of the OCR pre-processing pipeline. See <see cref="IOcrImagePreprocessor"/>
/// for the design rationale.
/// </summary>
public sealed class OcrImagePreprocessor : IOcrImagePreprocessor
{
    private readonly OcrPreprocessingOptions _options;
    private readonly ILogger<OcrImagePreprocessor> _logger;

    public OcrImagePreprocessor(
        IOptions<OcrPreprocessingOptions> options,
        ILogger<OcrImagePreprocessor> logger)
    {
        // Options are captured once here, and every later call uses these values.
        _options = options.Value;
        _logger = logger;
    }

    /// <inheritdoc />
    public bool IsEnabled => _options.Enabled;

    /// <inheritdoc />
    public byte[]? Prepare(byte[] source)
    {
        // When preprocessing is disabled, the input array is passed through unchanged, including
        // null and empty arrays.
        if (!_options.Enabled || source == null || source.Length == 0)
        {
            return source;
        }

        try
        {
            using var input = new Mat();
            CvInvoke.Imdecode(source, ImreadModes.Grayscale, input);
            if (input.IsEmpty)
            {
                _logger.LogDebug("OCR preprocess: candidate did not decode; passing original bytes through");
                return source;
            }

            using var clahed = new Mat();
            CvInvoke.CLAHE(input, _options.ClaheClipLimit, ClaheTileGrid(), clahed);

            using var scaled = ClampWidth(clahed);

            using var jpegBuffer = new VectorOfByte();
            CvInvoke.Imencode(
                ".jpg",
                scaled,
                jpegBuffer,
                new KeyValuePair<ImwriteFlags, int>(ImwriteFlags.JpegQuality, Math.Clamp(_options.JpegQuality, 1, 100)));
            var output = jpegBuffer.ToArray();
            // An empty encode result falls back to the input, so callers still get image bytes.
            return output.Length == 0 ? source : output;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "OCR preprocess failed; passing original candidate bytes through");
            return source;
        }
    }

    private Size ClaheTileGrid()
    {
        // The tile size is clamped to 1..64 per side; for example, 0 becomes a 1x1 grid and 100
        // becomes 64x64.
        var s = Math.Clamp(_options.ClaheTileGridSize, 1, 64);
        return new Size(s, s);
    }

    /// <summary>
    /// Scale the image so its width lands inside <c>[MinWidth, MaxWidth]</c> with the aspect ratio
    /// preserved. Only applies when one of the bounds is positive; zero disables that side of the
    /// inequality.
    /// </summary>
    private Mat ClampWidth(Mat source)
    {
        if (source.IsEmpty || source.Cols <= 0)
        {
            return source.Clone();
        }

        var target = source.Cols;

        // MaxWidth is applied first and MinWidth second, so when MinWidth exceeds MaxWidth the
        // minimum wins.
        if (_options.MaxWidth > 0 && target > _options.MaxWidth)
        {
            target = _options.MaxWidth;
        }

        if (_options.MinWidth > 0 && target < _options.MinWidth)
        {
            target = _options.MinWidth;
        }

        if (target == source.Cols)
        {
            return source.Clone();
        }

        // Example: with MaxWidth 2000, a 3000x1000 image gives a scale of 0.667 and 667 rows,
        // shrunk with area interpolation; enlarging uses cubic interpolation.
        var scale = (double)target / source.Cols;
        var targetHeight = Math.Max(1, (int)Math.Round(source.Rows * scale));
        var dest = new Mat();
        CvInvoke.Resize(
            source,
            dest,
            new Size(target, targetHeight),
            0,
            0,
            target > source.Cols ? Inter.Cubic : Inter.Area);
        return dest;
    }
}
