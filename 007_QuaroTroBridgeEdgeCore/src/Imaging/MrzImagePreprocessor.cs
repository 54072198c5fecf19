/*
 * Turns an encoded ID photo into a grayscale JPEG candidate for MRZ reading, encoded at quality
 * 95. BuildCandidate decodes the image to one channel, then runs ApplyRotation, the optional
 * CropBottomBand, CLAHE and Upscale. Each stage returns a new Mat that its using declaration
 * disposes. Empty input, an undecodable image, an empty encoding or any exception yields null.
 */
using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Imaging;

/// <summary>
/// OpenCV realisation of the MRZ candidate pipeline: grayscale decode -> rotate -> crop -> CLAHE ->
/// upscale -> JPEG-encode. See <see cref="IMrzImagePreprocessor"/> for rationale.
/// </summary>
public sealed class MrzImagePreprocessor : IMrzImagePreprocessor
{
    /// <summary>
    /// CLAHE settings are fixed here, unlike the OCR pipeline, which reads them from options.
    /// </summary>
    private const double ClaheClipLimit = 2.0;
    private static readonly Size ClaheTileGrid = new(8, 8);

    private readonly ILogger<MrzImagePreprocessor> _logger;

    public MrzImagePreprocessor(ILogger<MrzImagePreprocessor> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public byte[]? BuildCandidate(
        byte[] source,
        RotateFlipType rotation,
        bool cropBottomBand,
        float bottomBandFraction,
        int upscaleWidth)
    {
        if (source == null || source.Length == 0)
        {
            return null;
        }

        try
        {
            using var srcMat = new Mat();
            // The grayscale decode gives the single channel that CLAHE needs; an unreadable buffer
            // leaves the Mat empty rather than throwing.
            CvInvoke.Imdecode(source, ImreadModes.Grayscale, srcMat);
            if (srcMat.IsEmpty)
            {
                return null;
            }

            using var rotated = ApplyRotation(srcMat, rotation);
            // Cloning when no crop is requested keeps each stage owning its own Mat, so every
            // using disposes distinct data.
            using var cropped = cropBottomBand ? CropBottomBand(rotated, bottomBandFraction) : rotated.Clone();
            using var claheApplied = new Mat();
            CvInvoke.CLAHE(cropped, ClaheClipLimit, ClaheTileGrid, claheApplied);
            using var scaled = Upscale(claheApplied, upscaleWidth);

            using var jpegBuffer = new VectorOfByte();
            CvInvoke.Imencode(".jpg", scaled, jpegBuffer, new KeyValuePair<ImwriteFlags, int>(ImwriteFlags.JpegQuality, 95));
            var outBytes = jpegBuffer.ToArray();
            return outBytes.Length == 0 ? null : outBytes;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "MRZ preprocess failed (rotation={Rotation}, crop={Crop}); skipping candidate",
                rotation,
                cropBottomBand);
            return null;
        }
    }

    private static Mat ApplyRotation(Mat source, RotateFlipType rotation)
    {
        if (rotation == RotateFlipType.RotateNoneFlipNone)
        {
            return source.Clone();
        }

        // Only the three pure rotations map to OpenCV flags; flip variants fall through to an
        // unchanged clone, so any flip is dropped.
        RotateFlags? flags = rotation switch
        {
            RotateFlipType.Rotate90FlipNone => RotateFlags.Rotate90Clockwise,
            RotateFlipType.Rotate180FlipNone => RotateFlags.Rotate180,
            RotateFlipType.Rotate270FlipNone => RotateFlags.Rotate90CounterClockwise,
            _ => null
        };

        if (!flags.HasValue)
        {
            return source.Clone();
        }

        var dest = new Mat();
        CvInvoke.Rotate(source, dest, flags.Value);
        return dest;
    }

    private static Mat CropBottomBand(Mat source, float bottomBandFraction)
    {
        if (bottomBandFraction <= 0f || bottomBandFraction >= 1f || source.IsEmpty)
        {
            return source.Clone();
        }

        // Example: 1000 rows with fraction 0.3 gives bandHeight 300 and startY 700, so rows 700 to
        // 999 are kept.
        var bandHeight = Math.Max(1, (int)Math.Round(source.Rows * bottomBandFraction));
        var startY = Math.Max(0, source.Rows - bandHeight);
        var roi = new Rectangle(0, startY, source.Cols, source.Rows - startY);
        // The ROI Mat shares the source's pixels, so it is cloned before the view is disposed.
        using var view = new Mat(source, roi);
        return view.Clone();
    }

    private static Mat Upscale(Mat source, int upscaleWidth)
    {
        // This step only enlarges: a non-positive target, or an image already at least that wide,
        // passes through as a clone.
        if (upscaleWidth <= 0 || source.IsEmpty || source.Cols >= upscaleWidth)
        {
            return source.Clone();
        }

        var scale = (double)upscaleWidth / source.Cols;
        // Example: a 600x200 image scaled to width 1800 gives a scale of 3.0 and a height of 600.
        var targetHeight = Math.Max(1, (int)Math.Round(source.Rows * scale));
        var dest = new Mat();
        CvInvoke.Resize(source, dest, new Size(upscaleWidth, targetHeight), 0, 0, Inter.Cubic);
        return dest;
    }
}
