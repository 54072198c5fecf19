/*
 * Scores a captured visible-light front image for signs of editing by decoding it into a row-major
 * grayscale byte array and running four independent heuristics, each returning 0–1, which are
 * averaged into one aggregate. EvaluateAsync screens out handheld captures and images under 1024
 * bytes, decodes the bytes into a Bitmap, calls Analyze, hands the full result to an optional
 * capture delegate and returns the aggregate scaled to 0–100 with the configured weight. Inside
 * Analyze a 32x32 glare block mask is built first; it both scales down the two texture sub-scores
 * and removes cells from the sharpness scan. Any exception raised while decoding or analysing,
 * cancellation included, turns into a not-applicable result.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scoring.Tamper;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

public sealed class TamperFraudCheck : IFraudCheck
{
    // Verdict thresholds. Score below SuspectThreshold = Clean; between Suspect and Tampered = Suspect;
    // at or above Tampered = Tampered.
    private const double SuspectThreshold = 0.35;
    private const double TamperedThreshold = 0.65;

    // Glare softening. 32x32 blocks that are bright (mean >= GlareMeanFloor) and flat (stddev <=
    // GlareMaxBlockStd) are counted as glare. When at least GlareSofteningFloor of the blocks are glare,
    // the texture-derived sub-scores (sharpness anomaly, photo boundary) are scaled down.
    // Compression-artifact + text-consistency are unaffected.
    private const double GlareSofteningFloor = 0.08;
    /// <summary>
    /// Measured on the 0–255 grayscale scale that ToGrayscaleArray produces.
    /// </summary>
    private const byte GlareMeanFloor = 242;
    private const double GlareMaxBlockStd = 12.0;

    /// <summary>
    /// Read on each evaluation only for HeuristicFraudCheckWeight.
    /// </summary>
    private readonly IOptions<ScannerOptions> _scannerOptions;
    private readonly ILogger<TamperFraudCheck> _logger;

    public TamperFraudCheck(IOptions<ScannerOptions> scannerOptions, ILogger<TamperFraudCheck> logger)
    {
        _scannerOptions = scannerOptions;
        _logger = logger;
    }

    public string Name => "TamperHeuristic";

    public Task<FraudCheckResult> EvaluateAsync(FraudCheckContext context, CancellationToken ct)
    {
        if (context.Captured.IsHandheldOnly)
        {
            return Task.FromResult(FraudCheckResult.NotApplicable);
        }

        byte[]? visFront = context.Captured.VisFrontImage;
        // A null image, or one shorter than 1024 bytes, is treated as no usable image rather than
        // as a score of zero.
        if (visFront is null || visFront.Length < 1024)
        {
            return Task.FromResult(FraudCheckResult.NotApplicable);
        }

        // This check sits outside the try, so cancellation here reaches the caller; cancellation
        // thrown later inside Analyze is caught below and becomes NotApplicable.
        ct.ThrowIfCancellationRequested();

        // A negative configured weight is clamped to zero, so the check can be muted but never
        // subtract.
        float weight = MathF.Max(0f, _scannerOptions.Value.HeuristicFraudCheckWeight);

        try
        {
            using var ms = new MemoryStream(visFront);
            // Unrecognised or corrupt image bytes make the Bitmap constructor throw, which the
            // outer catch handles.
            using var bmp = new Bitmap(ms);
            var analysis = Analyze(bmp, ct, _logger);

            _logger.LogDebug(
                "Tamper heuristic: verdict={Verdict} score={Score:F3} sharp={Sharp:F3} photo={Photo:F3} compress={Compress:F3} text={Text:F3}",
                analysis.Verdict,
                analysis.TamperScore,
                analysis.SharpnessAnomalyScore,
                analysis.PhotoBoundaryScore,
                analysis.CompressionArtifactScore,
                analysis.TextConsistencyScore);

            try
            {
                // The delegate runs in its own try so a failing observer cannot discard the score
                // already computed.
                context.TamperAnalysisCapture?.Invoke(analysis);
            }
            catch (Exception captureEx)
            {
                _logger.LogWarning(captureEx, "Tamper analysis capture delegate threw; sub-scores not propagated");
            }

            // For example, an aggregate of 0.472 becomes 47.2; the clamp only guards the 0–100
            // range, since Analyze already keeps the aggregate within 0–1.
            return Task.FromResult(new FraudCheckResult(
                Math.Clamp((float)(analysis.TamperScore * 100d), 0f, 100f),
                weight,
                IsApplicable: true,
                IsDemoCardSentinel: false));
        }
        catch (Exception ex)
        {
            // Logged at debug level only, and the image is reported as not applicable instead of
            // suspicious.
            _logger.LogDebug(ex, "Tamper heuristic failed to analyse VIS front image ({Bytes} bytes)", visFront.Length);
            return Task.FromResult(FraudCheckResult.NotApplicable);
        }
    }

    /// <summary>
    /// Static so it can run on a bitmap without an instance; the optional logger is used only when
    /// UnlockBits fails during grayscale conversion.
    /// </summary>
    internal static TamperAnalysisResult Analyze(Bitmap visImage, CancellationToken ct, ILogger? logger = null)
    {
        if (visImage is null)
        {
            return TamperAnalysisResult.Unavailable();
        }

        int w = visImage.Width;
        int h = visImage.Height;

        // Pixel (x, y) sits at index y * w + x; every heuristic below reads this same layout.
        byte[] gray = ToGrayscaleArray(visImage, w, h, logger);
        ct.ThrowIfCancellationRequested();

        // Glare softening. 32x32 blocks brighter than GlareMeanFloor with stddev below
        // GlareMaxBlockStd are treated as specular hotspots. If the share of such blocks crosses
        // GlareSofteningFloor, the texture-derived sub-scores (sharpness anomaly + photo boundary) are
        // scaled by a penalty that never drops below SuspectThreshold. Compression-artifact and
        // text-consistency scores are unaffected.
        bool[] glareMask = BuildGlareBlockMask(gray, w, h, blockSize: 32);
        double glareFraction = CountTrueFraction(glareMask);
        // Worked example: 20% glare blocks gives 1 - (0.12 * 2) = 0.76, while 50% gives 0.16,
        // which the clamp raises to 0.35; below 8% the penalty stays 1.0.
        double glarePenalty = glareFraction >= GlareSofteningFloor
            ? Math.Clamp(1.0 - ((glareFraction - GlareSofteningFloor) * 2.0), SuspectThreshold, 1.0)
            : 1.0;

        double sharpnessScore = CheckSharpnessAnomaly(gray, w, h, glareMask) * glarePenalty;
        ct.ThrowIfCancellationRequested();

        double boundaryScore = CheckPhotoBoundary(gray, w, h) * glarePenalty;
        ct.ThrowIfCancellationRequested();

        double compressionScore = CheckCompressionArtifacts(gray, w, h);
        ct.ThrowIfCancellationRequested();

        double textScore = CheckTextRegionConsistency(gray, w, h);

        // Equal weights. Example: 0.2 + 0 + 0.4 + 0.6 = 1.2, divided by 4 gives 0.3, which falls
        // below SuspectThreshold and yields Clean.
        double aggregate = (sharpnessScore + boundaryScore + compressionScore + textScore) / 4.0;
        aggregate = Math.Max(0.0, Math.Min(1.0, aggregate));

        TamperVerdict verdict = aggregate >= TamperedThreshold
            ? TamperVerdict.Tampered
            : aggregate >= SuspectThreshold
                ? TamperVerdict.Suspect
                : TamperVerdict.Clean;

        // The verdict comes from the unrounded aggregate, so an aggregate of 0.34996 reports
        // TamperScore 0.35 yet stays Clean.
        return new TamperAnalysisResult
        {
            Verdict = verdict,
            TamperScore = Math.Round(aggregate, 3),
            SharpnessAnomalyScore = Math.Round(sharpnessScore, 3),
            PhotoBoundaryScore = Math.Round(boundaryScore, 3),
            CompressionArtifactScore = Math.Round(compressionScore, 3),
            TextConsistencyScore = Math.Round(textScore, 3),
        };
    }

    // ---------------- glare softening ---------------------------------------------------------

    /// <summary>
    /// Marks blocks as glare (or strong reflection) when the block is bright (mean >=
    /// <see cref="GlareMeanFloor"/>) AND suspiciously structureless (stddev &lt;= <see cref="GlareMaxBlockStd"/>).
    /// Returns a flat bool[W/blockSize * H/blockSize] mask in row-major order.
    /// </summary>
    private static bool[] BuildGlareBlockMask(byte[] gray, int w, int h, int blockSize)
    {
        // Integer division drops partial blocks at the right and bottom edges, so the Math.Min
        // clamps below never shrink a block; an image smaller than 32 pixels in either dimension
        // gives an empty mask, a glare fraction of 0 and no penalty.
        int blocksX = w / blockSize;
        int blocksY = h / blockSize;
        if (blocksX < 1 || blocksY < 1) return [];
        var mask = new bool[blocksX * blocksY];
        int idx = 0;
        for (int by = 0; by < blocksY; by++)
        {
            int y0 = by * blockSize;
            for (int bx = 0; bx < blocksX; bx++)
            {
                int x0 = bx * blockSize;
                int x1 = Math.Min(x0 + blockSize, w);
                int y1 = Math.Min(y0 + blockSize, h);
                ComputeRegionStats(gray, w, x0, y0, x1, y1, out double mean, out double std);
                // Indexing is row-major over a grid of w / 32 columns, matching the cellIdx that
                // CheckSharpnessAnomaly computes with the same block size.
                mask[idx++] = mean >= GlareMeanFloor && std <= GlareMaxBlockStd;
            }
        }
        return mask;
    }

    private static double CountTrueFraction(bool[] mask)
    {
        if (mask.Length == 0) return 0.0;
        int n = 0;
        for (int i = 0; i < mask.Length; i++) if (mask[i]) n++;
        return (double)n / mask.Length;
    }

    /// <summary>
    /// One pass accumulates the sum and the sum of squares; population variance is E[v²] − mean²,
    /// and a slightly negative result from rounding is treated as zero.
    /// </summary>
    private static void ComputeRegionStats(byte[] gray, int w, int x0, int y0, int x1, int y1, out double mean, out double std)
    {
        double sum = 0.0;
        double sumSq = 0.0;
        int count = 0;

        for (int y = y0; y < y1; y++)
        {
            int off = y * w;
            for (int x = x0; x < x1; x++)
            {
                double v = gray[off + x];
                sum += v;
                sumSq += v * v;
                count++;
            }
        }

        if (count == 0)
        {
            mean = 0;
            std = 0;
            return;
        }

        mean = sum / count;
        double variance = (sumSq / count) - (mean * mean);
        std = variance > 0 ? Math.Sqrt(variance) : 0.0;
    }

    // ---------------- heuristic 1: sharpness anomaly ------------------------------------

    /// <summary>
    /// Compute Laplacian variance (a proxy for local high-frequency energy) across a 32x32 grid of
    /// patches <i>excluding glare blocks</i>. Outlier patches (modified region with different sharpness)
    /// produce high anomaly score. Glare blocks are structurally low-frequency (specular hotspot)
    /// and would otherwise dominate the median-derived outlier scan.
    /// </summary>
    private static double CheckSharpnessAnomaly(byte[] gray, int w, int h, bool[] glareMask)
    {
        const int gridSize = 32;
        int gridW = w / gridSize;
        int gridH = h / gridSize;
        // At least a 3x3 grid is needed, meaning an image of at least 96x96 pixels.
        if (gridW < 3 || gridH < 3) return 0.0;

        // Sized for every cell, but only the first n entries are filled because glare cells are
        // skipped; the copy into trimmed drops the unused tail.
        var variances = new double[gridW * gridH];
        int n = 0;
        for (int gy = 0; gy < gridH; gy++)
        {
            for (int gx = 0; gx < gridW; gx++)
            {
                int cellIdx = (gy * gridW) + gx;
                if (cellIdx < glareMask.Length && glareMask[cellIdx])
                {
                    // Skip glare patch entirely — its low-frequency content would inflate the
                    // outlier count.
                    continue;
                }
                int x0 = gx * gridSize;
                int y0 = gy * gridSize;
                variances[n++] = LaplacianVariance(gray, w, h, x0, y0, Math.Min(x0 + gridSize, w), Math.Min(y0 + gridSize, h));
            }
        }

        // Fewer than six non-glare cells give too small a sample, so no anomaly is reported.
        if (n < 6) return 0.0;
        var trimmed = new double[n];
        Array.Copy(variances, trimmed, n);

        double median = Percentile(trimmed, 0.5);
        double mad = MedianAbsoluteDeviation(trimmed, median);
        // A MAD below 1 means nearly uniform sharpness across cells; returning here also keeps the
        // z-score division away from zero.
        if (mad < 1.0) return 0.0;

        int outliers = 0;
        for (int i = 0; i < n; i++)
        {
            // Multiplying MAD by 1.4826 estimates a standard deviation for normally distributed
            // data, and z above 3.5 is a common robust outlier cutoff.
            double z = Math.Abs(trimmed[i] - median) / (mad * 1.4826);
            if (z > 3.5) outliers++;
        }

        double anomalyFraction = (double)outliers / n;
        // Example: 4 outliers among 40 cells gives 0.1 * 2.5 = 0.25; an outlier share of 40% or
        // more saturates at 1.0.
        return Math.Min(1.0, anomalyFraction * 2.5);
    }

    // ---------------- heuristic 2: photo boundary ---------------------------------------

    private static double CheckPhotoBoundary(byte[] gray, int w, int h)
    {
        int xmin = 0;
        // The single vertical column at 35% of the width is probed over rows from 10% to 65% of
        // the height.
        int xmax = (int)(w * 0.35);
        int ymin = (int)(h * 0.10);
        int ymax = (int)(h * 0.65);
        if (xmax <= xmin + 4 || ymax <= ymin + 4) return 0.0;

        int boundaryX = xmax;
        // Keeps boundaryX + 1 inside the row so the right-hand neighbour read stays in bounds.
        if (boundaryX >= w - 1) return 0.0;

        double diffSum = 0;
        int diffCount = 0;
        for (int y = ymin; y < ymax; y++)
        {
            // The two pixels straddling the column are compared, skipping the column itself.
            int left = gray[(y * w) + boundaryX - 1];
            int right = gray[(y * w) + boundaryX + 1];
            diffSum += Math.Abs(right - left);
            diffCount++;
        }
        if (diffCount == 0) return 0.0;

        double avg = diffSum / diffCount;
        // Example: an average jump of 70 gives (70 - 40) / 60 = 0.5; 100 or more gives 1.0, and 40
        // or less gives 0.
        if (avg > 40.0)
        {
            return Math.Min(1.0, (avg - 40.0) / 60.0);
        }
        return 0.0;
    }

    // ---------------- heuristic 3: compression artifacts --------------------------------

    private static double CheckCompressionArtifacts(byte[] gray, int w, int h)
    {
        if (w < 64 || h < 64) return 0.0;

        double edgesOnBlock = 0.0;
        double edgesOffBlock = 0.0;
        int onCount = 0;
        int offCount = 0;

        // Every fourth row is sampled; the 8-pixel margins keep x - 1 in range and skip the image
        // border.
        for (int y = 8; y < h - 8; y += 4)
        {
            for (int x = 8; x < w - 8; x++)
            {
                int d = Math.Abs(gray[(y * w) + x - 1] - gray[(y * w) + x]);
                // Columns at multiples of 8 sit on the 8-pixel grid used by JPEG-style block
                // coding, and columns where x % 8 is 4 sit mid-block as a baseline; all other
                // columns are ignored.
                if ((x % 8) == 0)
                {
                    edgesOnBlock += d;
                    onCount++;
                }
                else if ((x % 8) == 4)
                {
                    edgesOffBlock += d;
                    offCount++;
                }
            }
        }

        if (onCount == 0 || offCount == 0) return 0.0;

        double meanOn = edgesOnBlock / onCount;
        double meanOff = edgesOffBlock / offCount;
        // A near-flat image has a tiny mid-block mean that would inflate the ratio, so it scores
        // 0.
        if (meanOff < 0.5) return 0.0;

        double ratio = meanOn / meanOff;

        // Ratios from 1.5 to 1.8 return 0, so the score starts at 0.15 just above 1.8; a ratio of
        // 2.5 gives 0.5, and 3.5 or more gives 1.0.
        if (ratio > 1.8)
        {
            return Math.Min(1.0, (ratio - 1.5) / 2.0);
        }
        return 0.0;
    }

    // ---------------- heuristic 4: text region consistency ------------------------------

    private static double CheckTextRegionConsistency(byte[] gray, int w, int h)
    {
        // The probed region spans 35%–95% of the width and 10%–70% of the height, cut into 16-row
        // strips.
        int xmin = (int)(w * 0.35);
        int xmax = (int)(w * 0.95);
        int ymin = (int)(h * 0.10);
        int ymax = (int)(h * 0.70);
        if (xmax <= xmin + 16 || ymax <= ymin + 16) return 0.0;

        int stripHeight = 16;
        int nStrips = (ymax - ymin) / stripHeight;
        // Fewer than four full strips, meaning a region under 64 rows, gives too few samples for a
        // median and MAD.
        if (nStrips < 4) return 0.0;

        var features = new double[nStrips];
        for (int ri = 0; ri < nStrips; ri++)
        {
            int y0 = ymin + (ri * stripHeight);
            // Floor division leaves only full strips, so this clamp never shortens one; rows below
            // the last full strip are ignored.
            int y1 = Math.Min(y0 + stripHeight, ymax);
            features[ri] = LaplacianVariance(gray, w, h, xmin, y0, xmax, y1);
        }

        double median = Percentile(features, 0.5);
        double mad = MedianAbsoluteDeviation(features, median);
        // A tiny MAD means consistent strips, and a median below 5 means little texture at all;
        // either case scores 0, which also avoids dividing by a near-zero median.
        if (mad < 1.0 || median < 5.0) return 0.0;

        double ratio = mad / median;
        // Example: median 100 with MAD 90 gives a ratio of 0.9 and a score of 0.3; at 0.8 or below
        // the score is 0, so it jumps to about 0.2 just past the cutoff.
        if (ratio > 0.8)
        {
            return Math.Min(1.0, (ratio - 0.6) / 1.0);
        }
        return 0.0;
    }

    // ---------------- statistics helpers ------------------------------------------------

    private static double LaplacianVariance(byte[] gray, int w, int h, int x0, int y0, int x1, int y1)
    {
        double sum = 0.0;
        double sumSq = 0.0;
        int count = 0;

        for (int y = Math.Max(y0, 1); y < Math.Min(y1, h - 1); y++)
        {
            for (int x = Math.Max(x0, 1); x < Math.Min(x1, w - 1); x++)
            {
                int c = gray[(y * w) + x];
                int up = gray[((y - 1) * w) + x];
                int dn = gray[((y + 1) * w) + x];
                int lf = gray[(y * w) + x - 1];
                int rt = gray[(y * w) + x + 1];
                double lap = -4 * c + up + dn + lf + rt;
                sum += lap;
                sumSq += lap * lap;
                count++;
            }
        }

        // A region with fewer than two interior pixels has no meaningful spread.
        if (count < 2) return 0.0;
        double mean = sum / count;
        return (sumSq / count) - (mean * mean);
    }

    /// <summary>
    /// Nearest rank by truncation without interpolation: for six values p = 0.5 picks index
    /// (int)2.5 = 2, the lower middle; the callers here only pass non-empty arrays.
    /// </summary>
    private static double Percentile(double[] data, double p)
    {
        // Sorting a copy leaves the caller's array in its original order.
        var sorted = (double[])data.Clone();
        Array.Sort(sorted);
        int i = (int)(p * (sorted.Length - 1));
        return sorted[Math.Min(i, sorted.Length - 1)];
    }

    private static double MedianAbsoluteDeviation(double[] data, double median)
    {
        var abs = new double[data.Length];
        for (int i = 0; i < data.Length; i++) abs[i] = Math.Abs(data[i] - median);
        return Percentile(abs, 0.5);
    }

    private static byte[] ToGrayscaleArray(Bitmap bmp, int w, int h, ILogger? logger)
    {
        var gray = new byte[w * h];
        // Clone into Format24bppRgb handles paletted (8bpp indexed) and other source
        // formats by remapping through the destination's RGB conversion.
        var rect = new Rectangle(0, 0, w, h);
        using var coerced = bmp.Clone(rect, PixelFormat.Format24bppRgb);
        BitmapData? data = null;
        try
        {
            data = coerced.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            int stride = data.Stride;
            // Stride can exceed w * 3 because of row padding, so rows are addressed by stride and
            // not by width.
            var raw = new byte[stride * h];
            Marshal.Copy(data.Scan0, raw, 0, raw.Length);
            for (int y = 0; y < h; y++)
            {
                int rawRow = y * stride;
                for (int x = 0; x < w; x++)
                {
                    int rawIdx = rawRow + (x * 3);
                    // GDI+ stores Format24bppRgb pixels as B, G, R, so index + 2 is red; the
                    // weights sum to 256, letting >> 8 divide exactly, so white (255) stays 255.
                    gray[(y * w) + x] = (byte)((raw[rawIdx + 2] * 77 + raw[rawIdx + 1] * 150 + raw[rawIdx] * 29) >> 8);
                }
            }
        }
        catch
        {
            // If LockBits or the copy fails, every pixel is rewritten through GetPixel with the
            // same weights, which is slower but overwrites any partial output from the fast path.
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Color c = coerced.GetPixel(x, y);
                    gray[(y * w) + x] = (byte)((c.R * 77 + c.G * 150 + c.B * 29) >> 8);
                }
            }
        }
        finally
        {
            // data is non-null only when LockBits succeeded, so the bitmap is unlocked only if it
            // was locked.
            if (data is not null)
            {
                try { coerced.UnlockBits(data); }
                catch (Exception ex)
                {
                    // If UnlockBits fails the bitmap is still disposed by the using-scope above.
                    // Logged so a sustained failure shows up rather than vanishing into the catch boundary.
                    logger?.LogWarning(ex, "GDI+ UnlockBits failed in tamper heuristic grayscale conversion ({Width}x{Height}); bitmap will be disposed by using-scope", w, h);
                }
            }
        }
        return gray;
    }
}
