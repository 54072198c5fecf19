using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

internal static class ImageConversion
{
    private const long DefaultJpegQuality = 90L;

    public static byte[]? BitmapToJpegBytes(Bitmap? bmp, long quality = DefaultJpegQuality)
    {
        if (bmp == null)
        {
            return null;
        }

        try
        {
            // Clone the bitmap because the original might be a pointer-backed bitmap 
            // that becomes invalid after the SDK callback returns.
            using (var clone = (Bitmap)bmp.Clone())
            {
                return EncodeJpeg(clone, quality);
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static byte[]? RawPointerToJpegBytes(IntPtr scan0, int width, int height, int bytesPerPixel = 3, long quality = DefaultJpegQuality)
    {
        var pixels = CopyNativePixels(scan0, width, height, bytesPerPixel);
        if (pixels is null)
        {
            return null;
        }

        return EncodeOwnedPixels(pixels, width, height, bytesPerPixel, quality);
    }

    /// <summary>
    /// Returns null for a null pointer or non-positive size; copies exactly
    /// width*height*bytesPerPixel bytes, so rows are assumed tightly packed with no padding.
    /// </summary>
    internal static byte[]? CopyNativePixels(IntPtr scan0, int width, int height, int bytesPerPixel)
    {
        if (scan0 == IntPtr.Zero || width <= 0 || height <= 0 || bytesPerPixel <= 0)
        {
            return null;
        }

        // Large or corrupt dimensions could overflow the Int32 area multiplication;
        // checked() raises OverflowException instead of allocating a wrong-sized buffer.
        var byteCount = checked(width * height * bytesPerPixel);

        var pixels = new byte[byteCount];
        Marshal.Copy(scan0, pixels, 0, byteCount);
        return pixels;
    }

    internal static byte[] EncodeOwnedPixels(byte[] pixels, int width, int height, int bytesPerPixel, long quality = DefaultJpegQuality)
    {
        ArgumentNullException.ThrowIfNull(pixels);

        if (width <= 0 || height <= 0 || bytesPerPixel <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Width, height, and bytesPerPixel must be positive.");
        }

        // Source rows are width*bytesPerPixel with no row padding; GDI+ expects a stride that is a
        // multiple of 4 for these formats, so 8-bit rows are copied into a padded buffer when
        // needed (24-bit rows go into a bitmap with its own padded stride below).
        var stride = width * bytesPerPixel;
        var expectedLength = checked(stride * height);
        if (pixels.Length < expectedLength)
        {
            throw new ArgumentException(
                $"Pixel buffer length {pixels.Length} is shorter than stride*height ({expectedLength}).",
                nameof(pixels));
        }

        if (bytesPerPixel == 1 && stride % 4 != 0)
        {
            var paddedStride = checked((stride + 3) & ~3);
            var padded = new byte[checked(paddedStride * height)];
            for (var y = 0; y < height; y++)
            {
                Buffer.BlockCopy(pixels, y * stride, padded, y * paddedStride, stride);
            }

            pixels = padded;
            stride = paddedStride;
        }

        // Any bytesPerPixel other than 1 is treated as 24-bit RGB.
        var pixelFormat = bytesPerPixel == 1 ? PixelFormat.Format8bppIndexed : PixelFormat.Format24bppRgb;
        if (pixelFormat == PixelFormat.Format24bppRgb)
        {
            // Rows are copied into a bitmap that owns its memory (with its own padded stride), as
            // Mono reads a 24-bit bitmap over an outside buffer as 32-bit.
            using var rgb = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            var data = rgb.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            for (var y = 0; y < height; y++)
            {
                Marshal.Copy(pixels, y * stride, data.Scan0 + y * data.Stride, stride);
            }

            rgb.UnlockBits(data);
            return EncodeJpeg(rgb, quality);
        }

        // Pinned because the Bitmap wraps the array's address directly; the handle must outlive
        // every use of bmp and is freed in finally.
        var pinnedPixels = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            using (var bmp = new Bitmap(width, height, stride, pixelFormat, pinnedPixels.AddrOfPinnedObject()))
            {
                if (pixelFormat == PixelFormat.Format8bppIndexed)
                {
                    var palette = bmp.Palette;
                    // A grey ramp palette so byte value i shows as grey level i; the default
                    // indexed palette would give wrong colours.
                    for (var i = 0; i < 256; i++)
                    {
                        palette.Entries[i] = Color.FromArgb(i, i, i);
                    }

                    bmp.Palette = palette;
                    // Converted to 24-bit first, as JPEG output from an 8-bit indexed source is
                    // not taken directly.
                    using var converted = bmp.Clone(new Rectangle(0, 0, width, height), PixelFormat.Format24bppRgb);
                    return EncodeJpeg(converted, quality);
                }

                // The clone copies the pixels into GDI+-owned memory before the pinned buffer is
                // released.
                using var clone = bmp.Clone(new Rectangle(0, 0, width, height), PixelFormat.Format24bppRgb);
                return EncodeJpeg(clone, quality);
            }
        }
        finally
        {
            pinnedPixels.Free();
        }
    }

    private static byte[] EncodeJpeg(Bitmap bmp, long quality)
    {
        // Falls back to the default JPEG save, which ignores the requested quality, if no JPEG
        // encoder is listed.
        var jpgEncoder = ImageCodecInfo.GetImageEncoders().FirstOrDefault(e => e.MimeType == "image/jpeg");
        using var ms = new MemoryStream();
        if (jpgEncoder != null)
        {
            using var myEncoderParameters = new EncoderParameters(1);
            myEncoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            bmp.Save(ms, jpgEncoder, myEncoderParameters);
        }
        else
        {
            bmp.Save(ms, ImageFormat.Jpeg);
        }
        return ms.ToArray();
    }
}
