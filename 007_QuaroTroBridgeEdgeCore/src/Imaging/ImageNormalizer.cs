/*
 * Rotates or flips an encoded image and re-encodes the result as JPEG at quality 90. Empty or null
 * input yields null, and the no-op rotation returns the same array. Any decode, rotate or encode
 * exception is logged, and the input array is returned unchanged.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Imaging;

/// <summary>
/// Safe wrapper around the raw <see cref="Bitmap.RotateFlip"/> call. A failed decode or rotation
/// is logged as a warning and the original bytes are returned, so a rotation hiccup never halts a
/// live capture.
/// </summary>
public sealed class ImageNormalizer : IImageNormalizer
{
    private const long DefaultJpegQuality = 90L;

    private readonly ILogger<ImageNormalizer> _logger;

    public ImageNormalizer(ILogger<ImageNormalizer> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public byte[]? Rotate(byte[]? imageBytes, RotateFlipType rotation)
    {
        if (imageBytes == null || imageBytes.Length == 0)
        {
            return null;
        }

        // Returning the input array here also skips the JPEG re-encode, so only this path keeps a
        // PNG source in its own format.
        if (rotation == RotateFlipType.RotateNoneFlipNone)
        {
            return imageBytes;
        }

        try
        {
            // GDI+ images read from their source stream for as long as they live, so the stream is
            // declared first; using declarations dispose in reverse order, which frees the bitmap
            // before the stream.
            using var stream = new MemoryStream(imageBytes, writable: false);
            using var bmp = (Bitmap)Image.FromStream(stream);
            bmp.RotateFlip(rotation);
            return EncodeJpeg(bmp, DefaultJpegQuality);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "ImageNormalizer.Rotate failed (rotation={Rotation}, bytes={Length}); returning original",
                rotation,
                imageBytes.Length);
            return imageBytes;
        }
    }

    private static byte[] EncodeJpeg(Bitmap bmp, long quality)
    {
        // Looks up the JPEG encoder by MIME type so the quality parameter can be passed; if none
        // is found, the save uses default JPEG settings without a quality value.
        var jpegCodec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(e => e.MimeType == "image/jpeg");
        using var ms = new MemoryStream();
        if (jpegCodec != null)
        {
            using var eps = new EncoderParameters(1);
            eps.Param[0] = new EncoderParameter(Encoder.Quality, quality);
            bmp.Save(ms, jpegCodec, eps);
        }
        else
        {
            bmp.Save(ms, ImageFormat.Jpeg);
        }

        return ms.ToArray();
    }
}
