/*
 * Decodes a PDF417 barcode from JPEG bytes by trying up to four clockwise rotations of the image.
 * For each rotation it works through a lazily produced series of crops, hands each crop to a ZXing
 * reader limited to PDF417, and returns the first non-blank text. Rotations and crops are made on
 * clones, so the loaded image itself is never changed. A time budget is checked between rotations
 * and between crops. Cancellation is rethrown to the caller, and any other exception is logged and
 * turned into null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZXing;
using ZXing.Common;

namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// ZXing.Net PDF417 decode for crisp plate images (e.g. CR80 MRZ crops).
/// </summary>
public sealed class ZXingImageBarcodeReader(ILogger<ZXingImageBarcodeReader> logger, IOptions<ImageBarcodeFallbackOptions>? options = null) : IImageBarcodeReader
{
    private readonly ILogger<ZXingImageBarcodeReader> _logger = logger;

    public string? TryDecodePdf417(
        byte[] jpegBytes,
        int maxRotations,
        int timeoutMs,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(jpegBytes);
        if (jpegBytes.Length == 0)
        {
            return null;
        }

        var sw = Stopwatch.StartNew();
        // maxRotations is clamped to 1..4, so 0 still tries the unrotated image and 10 stops after
        // 270 degrees; a timeoutMs below 1 becomes 1 ms.
        var rotations = Math.Clamp(maxRotations, 1, 4);
        var deadline = TimeSpan.FromMilliseconds(Math.Max(1, timeoutMs));

        try
        {
            using Bitmap? loaded = LoadBitmap(jpegBytes);
            if (loaded is null)
            {
                return null;
            }

            var reader = CreateReader();
            for (var attempt = 0; attempt < rotations; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                // The deadline is checked only between steps, so one slow decode can run past it.
                if (sw.Elapsed >= deadline)
                {
                    break;
                }

                // Attempt n rotates by n*90 degrees; attempt 0 uses a clone so that the using
                // statement never disposes the loaded bitmap.
                using var rotated = attempt == 0
                    ? (Bitmap)loaded.Clone()
                    : RotateBitmap(loaded, attempt * 90);
                foreach (var candidate in EnumerateDecodeRegions(rotated))
                {
                    ct.ThrowIfCancellationRequested();
                    if (sw.Elapsed >= deadline)
                    {
                        break;
                    }

                    using (candidate)
                    {
                        var decoded = TryDecodeBitmap(reader, candidate);
                        if (!string.IsNullOrWhiteSpace(decoded))
                        {
                            _logger.LogInformation(
                                "Image PDF417 decoded (rotationDeg={Rotation}, elapsedMs={ElapsedMs})",
                                attempt * 90,
                                sw.ElapsedMilliseconds);
                            return decoded;
                        }
                    }
                }
            }

            return null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than swallowed by the general catch below.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Image PDF417 decode failed");
            return null;
        }
    }

    private static BarcodeReaderGeneric CreateReader()
    {
        // AutoRotate is off because the loop above handles rotation; turning PureBarcode off lets
        // ZXing search for a barcode surrounded by other content.
        return new BarcodeReaderGeneric
        {
            AutoRotate = false,
            Options = new DecodingOptions
            {
                PossibleFormats = [BarcodeFormat.PDF_417],
                TryHarder = true,
                PureBarcode = false,
            },
        };
    }

    private Bitmap? LoadBitmap(byte[] jpegBytes)
    {
        try
        {
            using var ms = new MemoryStream(jpegBytes, writable: false);
            // GDI+ needs the source stream for the lifetime of a stream-backed Bitmap, so the
            // image is copied into a new Bitmap before the stream is disposed.
            using var decoded = new Bitmap(ms);
            return new Bitmap(decoded);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load JPEG for image PDF417 decode");
            return null;
        }
    }

    /// <summary>
    /// Prefer landscape band crops (PDF417 strip) before full-frame decode.
    /// Narrow crops are decoded as they are.
    /// </summary>
    private static IEnumerable<Bitmap> EnumerateDecodeRegions(Bitmap src)
    {
        // This is checked on the already rotated image, so a rotation can change which path a
        // given photo takes.
        if (IsNarrowCrop(src))
        {
            yield return (Bitmap)src.Clone();
            yield break;
        }

        // Lower strip first, then the upper strip, then the full frame.
        foreach (var band in new[] { (0.55f, true), (0.45f, false) })
        {
            // Example: a 400x300 image gives a lower band starting at row 165 and an upper band of
            // rows 0-134, each 135 rows high.
            var cropped = TryCloneBand(src, band.Item1, band.Item2);
            if (cropped is not null)
            {
                yield return cropped;
            }
        }

        yield return (Bitmap)src.Clone();
    }

    private static bool IsNarrowCrop(Bitmap src)
    {
        // Example: 600x250 is narrow because 600 is at least twice 250; 300x70 is narrow because
        // it is under 80 rows tall.
        return src.Width >= src.Height * 2 || src.Height < 80;
    }

    /// <param name="fromTop">True = skip the top fraction and keep the strip below it; false = keep the top fraction.</param>
    private static Bitmap? TryCloneBand(Bitmap src, float topFraction, bool fromTop)
    {
        Rectangle band;
        if (fromTop)
        {
            var y = (int)(src.Height * topFraction);
            var bandHeight = src.Height - y;
            // Bands under 40 rows are skipped, and the full frame is still tried afterwards.
            if (bandHeight < 40)
            {
                return null;
            }

            band = new Rectangle(0, y, src.Width, bandHeight);
        }
        else
        {
            var bandHeight = (int)(src.Height * topFraction);
            if (bandHeight < 40)
            {
                return null;
            }

            // Top slice (0 .. bandHeight).
            band = new Rectangle(0, 0, src.Width, bandHeight);
        }

        return src.Clone(band, src.PixelFormat);
    }

    /// <summary>
    /// Rotate portrait crops so the PDF417 strip is horizontal for ZXing.
    /// Degrees are clockwise: 0, 90, 180, 270.
    /// </summary>
    private static Bitmap RotateBitmap(Bitmap src, int degrees)
    {
        var flip = degrees switch
        {
            90 => RotateFlipType.Rotate90FlipNone,
            180 => RotateFlipType.Rotate180FlipNone,
            270 => RotateFlipType.Rotate270FlipNone,
            _ => RotateFlipType.RotateNoneFlipNone,
        };

        var clone = (Bitmap)src.Clone();
        clone.RotateFlip(flip);
        return clone;
    }

    private static string? TryDecodeBitmap(BarcodeReaderGeneric reader, Bitmap bmp)
    {
        // Redraws into 24-bit RGB so the byte layout is the same whatever pixel format the crop
        // had.
        using var rgb24 = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(rgb24))
        {
            g.DrawImage(bmp, 0, 0, bmp.Width, bmp.Height);
        }

        var rect = new Rectangle(0, 0, rgb24.Width, rgb24.Height);
        var data = rgb24.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            var stride = Math.Abs(data.Stride);
            var pixels = new byte[stride * rgb24.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);

            // Rows in the locked buffer are padded to the stride, and copying width*3 bytes per
            // row drops that padding. Example: width 101 needs 303 bytes per row while the stride
            // is 304.
            var packed = new byte[rgb24.Width * rgb24.Height * 3];
            for (var y = 0; y < rgb24.Height; y++)
            {
                Buffer.BlockCopy(pixels, y * stride, packed, y * rgb24.Width * 3, rgb24.Width * 3);
            }

            var source = new RGBLuminanceSource(
                packed,
                rgb24.Width,
                rgb24.Height,
                RGBLuminanceSource.BitmapFormat.RGB24);
            var result = reader.Decode(source);
            return result?.Text;
        }
        finally
        {
            // Unlocks in finally so the bitmap is released even when ZXing throws.
            rgb24.UnlockBits(data);
        }
    }
}
