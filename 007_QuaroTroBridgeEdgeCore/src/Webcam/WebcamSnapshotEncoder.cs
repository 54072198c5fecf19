using System.Drawing;
using System.Drawing.Imaging;

namespace QuaroTro.Bridge.Edge.Core.Webcam;

/// <summary>
/// JPEG encoder for webcam frames. Pure System.Drawing; resizes and encodes
/// in a single step.
/// </summary>
public static class WebcamSnapshotEncoder
{
    /// <summary>
    /// Encode <paramref name="source"/> as JPEG at the requested quality,
    /// resizing to at most <paramref name="maxWidth"/> pixels wide
    /// using <see cref="System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic"/>.
    /// Returns the encoded byte array. Caller owns disposing the source bitmap.
    /// </summary>
    public static byte[] EncodeJpeg(Bitmap source, int maxWidth, int quality)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Widths below 64 are raised to 64, so a zero or negative maxWidth still gives a usable
        // image and never a zero-width bitmap.
        if (maxWidth < 64)
        {
            maxWidth = 64;
        }

        quality = Math.Clamp(quality, 1, 100);

        Bitmap? resized = null;
        try
        {
            Bitmap working = source;
            // Only wider images are shrunk; a narrower one is encoded at its own size and never
            // enlarged.
            if (source.Width > maxWidth)
            {
                double scaleF = (double)maxWidth / source.Width;
                // Height keeps the aspect ratio: 1920x1080 with maxWidth 640 gives scale 0.333…
                // and height 360.
                int height = (int)Math.Round(source.Height * scaleF);
                resized = new Bitmap(maxWidth, height);
                using var g = Graphics.FromImage(resized);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(source, 0, 0, maxWidth, height);
                working = resized;
            }

            using var ms = new MemoryStream();
            var codec = GetJpegCodec();
            using var encoderParams = new EncoderParameters(1);
            encoderParams.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
            // Without a JPEG encoder, the plain ImageFormat.Jpeg save is used and the quality
            // setting is not applied.
            if (codec != null)
            {
                working.Save(ms, codec, encoderParams);
            }
            else
            {
                working.Save(ms, ImageFormat.Jpeg);
            }

            return ms.ToArray();
        }
        finally
        {
            // Only the resized copy is disposed here; the source bitmap stays with the caller.
            resized?.Dispose();
        }
    }

    private static ImageCodecInfo? GetJpegCodec()
    {
        var encoders = ImageCodecInfo.GetImageEncoders();
        foreach (var codec in encoders)
        {
            if (codec.FormatID == ImageFormat.Jpeg.Guid)
            {
                return codec;
            }
        }
        return null;
    }
}
