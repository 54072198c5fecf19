// Template sample extractor: computes a layout signature (aspect, quadrant edge density and
// brightness, photo/text region variance) from a System.Drawing.Bitmap. Grayscale conversion
// uses LockBits and falls back to GetPixel if that fails.

using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace QuaroTro.Bridge.Edge.Core.Scoring.Templates;

/// <summary>
/// Converts the image to an 8-bit gray array once, then reads that array four ways: edge density
/// per quadrant, mean brightness per quadrant, and variance over a left photo band and a right text
/// band.
/// </summary>
public sealed class TemplateSampleExtractor : ITemplateSampleExtractor
{
    private const int MinWidth = 200;
    private const int MinHeight = 120;

    public LayoutSample? Extract(Bitmap image, string jurisdiction, DateTime? nowUtc = null)
    {
        if (image is null || string.IsNullOrWhiteSpace(jurisdiction)) return null;

        int w, h;
        double aspect;
        string orientation;
        byte[] gray;

        try
        {
            w = image.Width;
            h = image.Height;
            if (w < MinWidth || h < MinHeight) return null;

            aspect = (double)w / h;
            // For example, 640x400 gives 1.6, which is "H", while a square image gives 1.0, which
            // is "V".
            orientation = aspect >= 1.2 ? "H" : "V";

            gray = ToGrayscaleArray(image, w, h);

            // Integer halving puts an odd extra column or row in the right or bottom quadrants.
            // For example, w=301 gives midX=150, so the left quadrants cover x 0..149 and the
            // right cover 150..300.
            int midX = w / 2, midY = h / 2;
            var edgeDensity = new[]
            {
                ComputeEdgeDensity(gray, w, h, 0, 0, midX, midY),
                ComputeEdgeDensity(gray, w, h, midX, 0, w, midY),
                ComputeEdgeDensity(gray, w, h, 0, midY, midX, h),
                ComputeEdgeDensity(gray, w, h, midX, midY, w, h),
            };

            var brightness = new[]
            {
                RegionMean(gray, w, 0, 0, midX, midY),
                RegionMean(gray, w, midX, 0, w, midY),
                RegionMean(gray, w, 0, midY, midX, h),
                RegionMean(gray, w, midX, midY, w, h),
            };

            // The photo band spans x 0-35% and y 10-65%. The text band spans x 35-95% and y
            // 10-70%. For example, at 1000x600 the photo band covers x 0..349 and y 60..389.
            var photoVar = RegionVariance(gray, w, 0, (int)(h * 0.10), (int)(w * 0.35), (int)(h * 0.65));
            var textVar = RegionVariance(gray, w, (int)(w * 0.35), (int)(h * 0.10), (int)(w * 0.95), (int)(h * 0.70));

            // The jurisdiction is upper-cased so the same code always produces the same key. The
            // aspect ratio is rounded to 4 decimals and the variances to 1, while edge and
            // brightness values stay unrounded.
            return new LayoutSample
            {
                Jurisdiction = jurisdiction.ToUpperInvariant(),
                Orientation = orientation,
                AspectRatio = Math.Round(aspect, 4),
                EdgeDensityByQuadrant = edgeDensity,
                BrightnessByQuadrant = brightness,
                PhotoRegionVariance = Math.Round(photoVar, 1),
                TextRegionVariance = Math.Round(textVar, 1),
                CapturedAtUtc = (nowUtc ?? DateTime.UtcNow).ToUniversalTime()
            };
        }
        catch
        {
            // Any failure while reading or measuring the bitmap yields null instead of an
            // exception.
            return null;
        }
    }

    public LayoutSample? Extract(byte[] jpegBytes, string jurisdiction, DateTime? nowUtc = null)
    {
        if (jpegBytes is null || jpegBytes.Length == 0) return null;

        try
        {
            using var ms = new MemoryStream(jpegBytes, writable: false);
            // The stream is declared first, so it is disposed after the bitmap, which keeps it
            // open for as long as GDI+ reads from it.
            using var bmp = new Bitmap(ms);
            return Extract(bmp, jurisdiction, nowUtc);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The fast path locks the bits once and copies the whole buffer, including any row padding,
    /// into managed memory.
    /// </summary>
    private static byte[] ToGrayscaleArray(Bitmap bmp, int w, int h)
    {
        var data = new byte[w * h];

        BitmapData? bd = null;
        try
        {
            // src is null when the bitmap is already 24bpp, so the using statement disposes only a
            // clone it created.
            using var src = bmp.PixelFormat == PixelFormat.Format24bppRgb
                ? null
                : bmp.Clone(new Rectangle(0, 0, w, h), PixelFormat.Format24bppRgb);
            var working = src ?? bmp;

            bd = working.LockBits(
                new Rectangle(0, 0, w, h),
                ImageLockMode.ReadOnly,
                PixelFormat.Format24bppRgb);

            // The stride can exceed w*3 because rows are padded, so each row starts at y*stride
            // rather than y*w*3.
            var stride = bd.Stride;
            var pixels = new byte[stride * h];
            Marshal.Copy(bd.Scan0, pixels, 0, pixels.Length);

            for (var y = 0; y < h; y++)
            {
                var rowOff = y * stride;
                for (var x = 0; x < w; x++)
                {
                    // 24bpp pixels are stored as B, G, R, so px+2 is red and px is blue.
                    var px = rowOff + x * 3;
                    // The weights sum to 256, so >>8 divides by 256. White gives (255*256)>>8 =
                    // 255.
                    data[y * w + x] = (byte)(((pixels[px + 2] * 77) + (pixels[px + 1] * 150) + (pixels[px] * 29)) >> 8);
                }
            }

            working.UnlockBits(bd);
            bd = null;
        }
        catch
        {
            if (bd is not null)
            {
                try { bmp.UnlockBits(bd); } catch { }
            }

            // The fallback path reads each pixel through GetPixel with the same weights, which
            // does not depend on the pixel format.
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    var c = bmp.GetPixel(x, y);
                    data[y * w + x] = (byte)(((c.R * 77) + (c.G * 150) + (c.B * 29)) >> 8);
                }
        }

        return data;
    }

    private static double ComputeEdgeDensity(byte[] gray, int w, int h, int x0, int y0, int x1, int y1)
    {
        double sum = 0;
        var count = 0;
        // Clamping keeps the x±1 and y±1 neighbours inside the array, so the outer one-pixel
        // border is never measured.
        var y0c = Math.Max(y0, 1);
        var y1c = Math.Min(y1, h - 1);
        var x0c = Math.Max(x0, 1);
        var x1c = Math.Min(x1, w - 1);

        for (var y = y0c; y < y1c; y++)
        {
            var rowOff = y * w;
            for (var x = x0c; x < x1c; x++)
            {
                int gx = gray[rowOff + x + 1] - gray[rowOff + x - 1];
                int gy = gray[(y + 1) * w + x] - gray[(y - 1) * w + x];
                sum += Math.Sqrt((gx * gx) + (gy * gy));
                count++;
            }
        }

        // The result is the mean central-difference gradient divided by 255. A step of 255 in both
        // directions gives about 360.6/255 ≈ 1.41, so values can exceed 1. An empty region gives
        // 0.
        return count > 0 ? sum / count / 255.0 : 0;
    }

    /// <summary>
    /// stride here is the gray array's row width, w, not the bitmap stride.
    /// </summary>
    private static double RegionMean(byte[] data, int stride, int x0, int y0, int x1, int y1)
    {
        double sum = 0;
        var count = 0;
        for (var y = y0; y < y1; y++)
            for (var x = x0; x < x1; x++)
            {
                sum += data[y * stride + x];
                count++;
            }
        return count > 0 ? sum / count : 0;
    }

    private static double RegionVariance(byte[] data, int stride, int x0, int y0, int x1, int y1)
    {
        double sum = 0, sumSq = 0;
        var count = 0;
        for (var y = y0; y < y1; y++)
            for (var x = x0; x < x1; x++)
            {
                double v = data[y * stride + x];
                sum += v;
                sumSq += v * v;
                count++;
            }
        if (count == 0) return 0;
        var mean = sum / count;
        // Returns the population variance, E[v²] minus mean². For example, the pixel values 0 and
        // 255 give 32512.5 - 16256.25 = 16256.25.
        return (sumSq / count) - (mean * mean);
    }
}
