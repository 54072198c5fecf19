using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scoring.Ir;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

/// <summary>
/// Analyzes the structural consistency between IR and VIS channel images
/// to detect card alteration (overlay, photo replacement, digital tampering).
/// </summary>
/// <remarks>
/// <para>
/// <b>What this detects:</b> Legitimate ID cards have correlated IR and VIS luminance
/// patterns because the underlying substrate (paper, overlays) produces similar structural
/// features in both channels. Altered cards break this correlation — the photo region may be
/// flat in IR (dark overlay, different material) while showing full photo detail in VIS.
/// </para>
/// <para>
/// <b>Correlation handling:</b> The effective threshold is
/// <c>min(0.15, fleetAvgCorrelation × 0.6)</c> when a fleet baseline is available.
/// Calibration needs ≥ 25 fleet samples; below that the raw 0.15 fallback is used.
/// </para>
/// <para>
/// Handheld-only captures are skipped by this check.
/// </para>
/// </remarks>
public sealed class IrPixelAnalyzerFraudCheck : IFraudCheck
{
    /// <summary>
    /// Threshold below which IR-to-VIS structural correlation is considered suspicious
    /// when no fleet calibration applies.
    /// </summary>
    internal const double LowCorrelationCutoff = 0.15;

    /// <summary>
    /// Minimum fleet samples required before swapping the fixed cutoff for an observed
    /// calibration. Prevents a deployment with a handful of scans from shifting the cutoff.
    /// </summary>
    internal const int MinFleetSamplesForFloor = 25;

    /// <summary>
    /// Fraction of the observed fleet mean correlation used as the calibrated cutoff.
    /// </summary>
    internal const double FleetCorrelationFloorRatio = 0.60;

    /// <summary>
    /// A final consistency score at or above 0.6 is a Pass; a single photo-overlay deduction (0.35)
    /// plus a low-correlation deduction (0.30) drops 1.0 to 0.35, below it.
    /// </summary>
    private const double ConsistencyPassThreshold = 0.6;
    /// <summary>
    /// Below this variance in IR, the photo region counts as flat; VIS must also exceed 30 for the
    /// overlay finding.
    /// </summary>
    private const double PhotoRegionMinVariance = 10.0;

    private readonly IOptions<ScannerOptions> _scannerOptions;
    private readonly ILogger<IrPixelAnalyzerFraudCheck> _logger;
    private readonly IIrTelemetrySink? _telemetry;
    private readonly IIrFleetBaselines? _fleetBaselines;
    private readonly TimeProvider _clock;

    public IrPixelAnalyzerFraudCheck(
        IOptions<ScannerOptions> scannerOptions,
        ILogger<IrPixelAnalyzerFraudCheck> logger)
        : this(scannerOptions, logger, telemetry: null, clock: null, fleetBaselines: null)
    {
    }

    public IrPixelAnalyzerFraudCheck(
        IOptions<ScannerOptions> scannerOptions,
        ILogger<IrPixelAnalyzerFraudCheck> logger,
        IIrTelemetrySink? telemetry,
        TimeProvider? clock = null,
        IIrFleetBaselines? fleetBaselines = null)
    {
        _scannerOptions = scannerOptions;
        _logger = logger;
        _telemetry = telemetry;
        _fleetBaselines = fleetBaselines;
        // A null clock falls back to the system clock, so telemetry timestamps are always set.
        _clock = clock ?? TimeProvider.System;
    }

    public string Name => "IrPixelAnalyzer";

    /// <inheritdoc />
    /// <remarks>
    /// If <see cref="ResolveCorrelationCutoff"/> can supply a calibrated floor for the
    /// jurisdiction and scanner family, the static <see cref="LowCorrelationCutoff"/> is
    /// overridden with the calibrated value.
    /// </remarks>
    public Task<FraudCheckResult> EvaluateAsync(FraudCheckContext context, CancellationToken ct)
    {
        // Handheld captures return NotApplicable: the correlation cutoff applies to
        // flatbed captures only.
        if (context.Captured.IsHandheldOnly)
        {
            return Task.FromResult(FraudCheckResult.NotApplicable);
        }

        var irBytes = context.Captured.IrFrontImage;
        var visBytes = context.Captured.VisFrontImage;

        // Images under 1024 bytes are treated as not captured rather than analyzed.
        if (irBytes is null || irBytes.Length < 1024)
        {
            return Task.FromResult(FraudCheckResult.NotApplicable);
        }

        if (visBytes is null || visBytes.Length < 1024)
        {
            return Task.FromResult(FraudCheckResult.NotApplicable);
        }

        ct.ThrowIfCancellationRequested();

        // Negative configured weights are floored at zero so this check can never lower the
        // combined score.
        var weight = Math.Max(0, _scannerOptions.Value.HeuristicFraudCheckWeight);

        try
        {
            using var irMs = new MemoryStream(irBytes);
            using var irBitmap = new Bitmap(irMs);
            using var visMs = new MemoryStream(visBytes);
            using var visBitmap = new Bitmap(visMs);

            // The jurisdiction code and scanner family pair is the lookup key
            // for the fleet baseline.
            var observedCutoff = ResolveCorrelationCutoff(context.Jurisdiction?.Code, context.Captured.ScannerFamily.ToString());
            var result = Analyze(irBitmap, visBitmap, ct, correlationCutoff: observedCutoff);

            _logger.LogDebug(
                "IR pixel analysis: verdict={Verdict} consistency={Score:F3} " +
                "correlation={Corr:F3} cutoff={Cutoff:F3} findings=[{Findings}]",
                result.Verdict,
                result.ConsistencyScore,
                result.Correlation,
                observedCutoff,
                string.Join("; ", result.Findings));

            // Telemetry is recorded before the NotViable/Unavailable exit, so weak and absent IR
            // outcomes are still sampled.
            RecordTelemetry(context, result, irBytes.Length, visBytes.Length);

            if (result.Verdict is IrVerdict.NotViable or IrVerdict.Unavailable)
            {
                return Task.FromResult(FraudCheckResult.NotApplicable);
            }

            // Risk is the inverse of consistency: a score of 0.35 gives 65 risk points, a score of
            // 1.0 gives 0.
            var riskPoints = (float)((1.0 - result.ConsistencyScore) * 100.0);
            riskPoints = Math.Clamp(riskPoints, 0f, 100f);

            return Task.FromResult(new FraudCheckResult(riskPoints, weight, IsApplicable: true));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(
                ex,
                "IR pixel analysis failed (ir={IrBytes} vis={VisBytes} bytes)",
                irBytes.Length,
                visBytes.Length);

            return Task.FromResult(FraudCheckResult.NotApplicable);
        }
    }

    /// <summary>
    /// Computes the effective correlation cutoff for a given jurisdiction + scanner family,
    /// falling back to <see cref="LowCorrelationCutoff"/> (0.15) when no calibration
    /// is available. Exposed <c>internal</c> for testability.
    /// </summary>
    /// <param name="jurisdiction">Jurisdiction code from <see cref="FraudCheckContext.Jurisdiction"/>; null for fleet-wide.</param>
    /// <param name="scannerFamily">Scanner enum name; null for fleet-wide.</param>
    internal double ResolveCorrelationCutoff(string? jurisdiction, string? scannerFamily)
    {
        // Too few fleet samples: use the raw threshold.
        var fleet = _fleetBaselines?.GetProfile(jurisdiction, scannerFamily);
        // A missing profile or fewer than 25 samples keeps the fixed 0.15 cutoff.
        if (fleet is null || fleet.SampleCount < MinFleetSamplesForFloor)
        {
            return LowCorrelationCutoff;
        }

        // The calibrated floor is a fraction of the fleet mean correlation, capped at
        // LowCorrelationCutoff. A non-positive mean falls back to the raw threshold.
        if (fleet.AvgCorrelation <= 0d)
        {
            return LowCorrelationCutoff;
        }
        var calibrated = fleet.AvgCorrelation * FleetCorrelationFloorRatio;
        // The calibrated cutoff can only lower the threshold, never raise it: a fleet mean of 0.5
        // gives min(0.15, 0.30) = 0.15, while a mean of 0.2 gives 0.12.
        return Math.Min(LowCorrelationCutoff, calibrated);
    }

    private void RecordTelemetry(FraudCheckContext context, IrAnalysisResult result, int irBytes, int visBytes)
    {
        if (_telemetry is null)
        {
            return;
        }

        // Telemetry failures are logged and swallowed so they never change the fraud result.
        try
        {
            var wireVerdict = ToWireVerdict(result.Verdict);

            var sample = new IrTelemetrySample
            {
                Jurisdiction = context.Jurisdiction?.Code,
                ScannerFamily = context.Captured.ScannerFamily.ToString(),
                IrPresent = result.Verdict != IrVerdict.Unavailable,
                IrBytes = irBytes,
                VisBytes = visBytes,
                Consistency = result.ConsistencyScore,
                Correlation = result.Correlation,
                IrMean = result.IrMean,
                IrStd = result.IrStd,
                FindingCount = Math.Max(0, result.Findings.Count - 1), // -1 for the stats header line
                Verdict = wireVerdict,
                RecordedAtUtc = _clock.GetUtcNow().UtcDateTime.ToString("O", CultureInfo.InvariantCulture)
            };
            _telemetry.Add(sample);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to record IR telemetry sample");
        }
    }

    /// <summary>
    /// Translate the internal <see cref="IrVerdict"/> into the transport/wire vocabulary expected
    /// by <see cref="IrTelemetrySample.Verdict"/>. Exposed <c>internal</c> for testability.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    ///   <item><c>Pass</c> → <c>"Pass"</c>: IR and VIS are structurally correlated.</item>
    ///   <item><c>Suspicious</c> → <c>"Fail"</c>: IR/VIS consistency below the pass
    ///   threshold.</item>
    ///   <item><c>NotViable</c> → <c>"Weak"</c>: near-white IR, not usable for
    ///   analysis. Not a fraud verdict.</item>
    ///   <item><c>Unavailable</c> → <c>"Absent"</c>: no IR analysis input.</item>
    /// </list>
    /// </remarks>
    internal static string ToWireVerdict(IrVerdict verdict)
    {
        return verdict switch
        {
            IrVerdict.Pass => "Pass",
            IrVerdict.Suspicious => "Fail",
            IrVerdict.NotViable => "Weak",
            IrVerdict.Unavailable => "Absent",
            _ => "Absent"
        };
    }

    internal static IrAnalysisResult Analyze(
        Bitmap irImage,
        Bitmap? visImage,
        CancellationToken ct,
        double? correlationCutoff = null)
    {
        // Default to the constant so callers without an override observe the same threshold
        // as the runtime check.
        var effectiveCutoff = correlationCutoff ?? LowCorrelationCutoff;

        if (irImage is null)
        {
            return IrAnalysisResult.Unavailable();
        }

        var findings = new List<string>();

        var irGray = ToGrayscaleArray(irImage, out var irW, out var irH);
        ct.ThrowIfCancellationRequested();

        ComputeStats(irGray, out var irMean, out var irStd);
        findings.Add($"irMean={irMean:F1} irStd={irStd:F1}");

        // Near-white IR: record as not-viable rather than alert.
        if (irStd < 15.0 && irMean > 200.0)
        {
            findings.Add("IR image is near-white -- older card stock does not transmit IR");
            return new IrAnalysisResult
            {
                Verdict = IrVerdict.NotViable,
                ConsistencyScore = 1.0,
                IrMean = Math.Round(irMean, 2),
                IrStd = Math.Round(irStd, 2),
                IsConsistent = true,
                Findings = findings,
                Correlation = 0.0
            };
        }

        if (irStd < 5.0)
        {
            findings.Add("IR image appears blank or uniform");
            return new IrAnalysisResult
            {
                Verdict = IrVerdict.Suspicious,
                ConsistencyScore = 0.2,
                IrMean = Math.Round(irMean, 2),
                IrStd = Math.Round(irStd, 2),
                IsConsistent = false,
                Findings = findings,
                Correlation = 0.0
            };
        }

        // ── Cross-channel consistency analysis ──
        var consistencyScore = 1.0;
        var correlation = 0.0;

        if (visImage is not null)
        {
            var visGray = ToGrayscaleArray(visImage, out var visW, out var visH);
            ct.ThrowIfCancellationRequested();

            // Both channels are resampled to a common size no larger than 200x200, so the
            // per-pixel comparisons below index the same grid and cost stays bounded.
            var compareW = Math.Min(irW, visW);
            var compareH = Math.Min(irH, visH);

            if (compareW > 200)
            {
                compareW = 200;
            }

            if (compareH > 200)
            {
                compareH = 200;
            }

            var irSmall = DownsampleNearest(irGray, irW, irH, compareW, compareH);
            var visSmall = DownsampleNearest(visGray, visW, visH, compareW, compareH);

            correlation = NormalizedCrossCorrelation(irSmall, visSmall);

            // Deductions accumulate: low correlation 0.30, flat photo 0.35, ink retention 0.25,
            // and 0.15 per flat quadrant, so several can push the raw score below zero before
            // clamping.
            if (correlation < effectiveCutoff)
            {
                // Low correlation alone is a soft signal: a fixed deduction plus a finding.
                findings.Add($"Low IR/VIS structural correlation ({correlation:F2})");
                consistencyScore -= 0.30;
            }

            AnalyzePhotoRegion(irSmall, visSmall, compareW, compareH, findings, ref consistencyScore);
            AnalyzeLogicalInkDropout(irSmall, visSmall, compareW, compareH, findings, ref consistencyScore);
            AnalyzeQuadrantEnergy(irSmall, visSmall, compareW, compareH, findings, ref consistencyScore);
        }

        // The score is clamped to [0, 1] so the later risk points stay within 0 to 100.
        consistencyScore = Math.Max(0.0, Math.Min(1.0, consistencyScore));

        return new IrAnalysisResult
        {
            Verdict = consistencyScore >= ConsistencyPassThreshold ? IrVerdict.Pass : IrVerdict.Suspicious,
            ConsistencyScore = Math.Round(consistencyScore, 3),
            IrMean = Math.Round(irMean, 2),
            IrStd = Math.Round(irStd, 2),
            IsConsistent = consistencyScore >= ConsistencyPassThreshold,
            Findings = findings,
            Correlation = Math.Round(correlation, 3)
        };
    }

    /// <summary>
    /// Compares the photo region (roughly left 35% x 10%-65% y) between
    /// IR and VIS.
    /// </summary>
    private static void AnalyzePhotoRegion(
        byte[] irGray, byte[] visGray, int w, int h, List<string> findings, ref double score)
    {
        var photoX0 = 0;
        var photoX1 = (int)(w * 0.35);
        var photoY0 = (int)(h * 0.10);
        var photoY1 = (int)(h * 0.65);

        if (photoX1 <= photoX0 || photoY1 <= photoY0)
        {
            return;
        }

        var irPhotoVariance = RegionVariance(irGray, w, photoX0, photoY0, photoX1, photoY1);
        var visPhotoVariance = RegionVariance(visGray, w, photoX0, photoY0, photoX1, photoY1);

        if (visPhotoVariance > 30.0 && irPhotoVariance < PhotoRegionMinVariance)
        {
            findings.Add("Photo region appears flat in IR (possible overlay)");
            score -= 0.35;
        }
    }

    /// <summary>
    /// Logical ink dropout in the region right of the photo: dark VIS pixels that stay dark
    /// in IR indicate reprint-like pigment.
    /// </summary>
    private static void AnalyzeLogicalInkDropout(
        byte[] irGray, byte[] visGray, int w, int h, List<string> findings, ref double score)
    {
        var roiX0 = (int)(w * 0.35);
        var roiX1 = (int)(w * 0.95);
        var roiY0 = (int)(h * 0.10);
        var roiY1 = (int)(h * 0.70);

        // Regions eight pixels or narrower in either direction are skipped as too small to
        // measure.
        if (roiX1 <= roiX0 + 8 || roiY1 <= roiY0 + 8)
        {
            return;
        }

        var roiArea = (roiX1 - roiX0) * (roiY1 - roiY0);
        var visDarkCount = 0;
        var irDarkRetention = 0;

        for (var y = roiY0; y < roiY1; y++)
        {
            var row = y * w;
            for (var x = roiX0; x < roiX1; x++)
            {
                var idx = row + x;
                // VIS values of 90 or less count as dark ink; of those, IR values of 110 or less
                // count as retained.
                if (visGray[idx] > 90)
                {
                    continue;
                }

                visDarkCount++;
                if (irGray[idx] <= 110)
                {
                    irDarkRetention++;
                }
            }
        }

        // Fewer than 2% dark VIS pixels in the region gives too little ink to judge, so no
        // deduction is made.
        if (visDarkCount < roiArea * 0.02)
        {
            return;
        }

        var retentionRatio = (double)irDarkRetention / visDarkCount;
        if (retentionRatio > 0.55)
        {
            findings.Add($"IR logical ink dropout weak (retention={retentionRatio:F2}; reprint-like pigment in IR)");
            score -= 0.25;
        }
    }

    private static void AnalyzeQuadrantEnergy(
        byte[] irGray, byte[] visGray, int w, int h, List<string> findings, ref double score)
    {
        var halfW = w / 2;
        var halfH = h / 2;

        if (halfW < 10 || halfH < 10)
        {
            return;
        }

        var quadrants = new[]
        {
            ("top-left", 0, 0, halfW, halfH),
            ("top-right", halfW, 0, w, halfH),
            ("bottom-left", 0, halfH, halfW, h),
            ("bottom-right", halfW, halfH, w, h)
        };

        foreach (var (name, x0, y0, x1, y1) in quadrants)
        {
            var irVar = RegionVariance(irGray, w, x0, y0, x1, y1);
            var visVar = RegionVariance(visGray, w, x0, y0, x1, y1);

            if (visVar > 40.0 && irVar < 5.0)
            {
                findings.Add($"IR anomaly in {name} quadrant (flat in IR, varied in VIS)");
                // Each flat quadrant deducts the same 0.15 as the base correlation cutoff; all
                // four together remove 0.60.
                score -= LowCorrelationCutoff;
            }
        }
    }

    // Grayscale conversion from a locked BitmapData scan instead of per-pixel GetPixel calls.
    private static byte[] ToGrayscaleArray(Bitmap bmp, out int w, out int h)
    {
        w = bmp.Width;
        h = bmp.Height;
        var gray = new byte[w * h];
        var rect = new Rectangle(0, 0, w, h);

        // Convert to 24bpp so each pixel is three bytes in BGR order.
        using var clone = bmp.Clone(rect, PixelFormat.Format24bppRgb);
        BitmapData? data = null;
        try
        {
            data = clone.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            var stride = data.Stride;
            // Stride may include row padding, so rows are addressed by stride while output is
            // packed at width w.
            var bytes = new byte[stride * h];
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);

            for (var y = 0; y < h; y++)
            {
                var rowBase = y * stride;
                for (var x = 0; x < w; x++)
                {
                    var p = rowBase + x * 3;
                    // Integer luma weights summing to 256 (77 + 150 + 29), so the shift by 8 keeps
                    // the result within 0 to 255.
                    gray[y * w + x] = (byte)((bytes[p + 2] * 77 + bytes[p + 1] * 150 + bytes[p] * 29) >> 8);
                }
            }
        }
        catch
        {
            // Fallback: if the bits cannot be locked, use the slower GetPixel route.
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    var pix = clone.GetPixel(x, y);
                    gray[y * w + x] = (byte)((pix.R * 77 + pix.G * 150 + pix.B * 29) >> 8);
                }
            }
        }
        finally
        {
            if (data is not null)
            {
                try
                {
                    clone.UnlockBits(data);
                }
                catch
                {
                    // An unlock failure must not mask the primary result.
                }
            }
        }

        return gray;
    }

    private static byte[] DownsampleNearest(byte[] src, int sw, int sh, int dw, int dh)
    {
        var dst = new byte[dw * dh];

        for (var y = 0; y < dh; y++)
        {
            // Nearest-neighbour source index; for example, a 1000-pixel row down to 200 samples
            // every fifth pixel.
            var sy = y * sh / dh;
            for (var x = 0; x < dw; x++)
            {
                var sx = x * sw / dw;
                dst[y * dw + x] = src[sy * sw + sx];
            }
        }

        return dst;
    }

    private static void ComputeStats(byte[] data, out double mean, out double std)
    {
        double sum = 0;
        double sumSq = 0;
        var n = data.Length;

        for (var i = 0; i < n; i++)
        {
            sum += data[i];
            sumSq += (double)data[i] * data[i];
        }

        mean = sum / n;
        // Population standard deviation; tiny negative variances from rounding are floored at zero
        // before the square root.
        std = Math.Sqrt(Math.Max(0, (sumSq / n) - (mean * mean)));
    }

    private static double RegionVariance(byte[] data, int stride, int x0, int y0, int x1, int y1)
    {
        double sum = 0;
        double sumSq = 0;
        var count = 0;

        for (var y = y0; y < y1; y++)
        {
            for (var x = x0; x < x1; x++)
            {
                var v = data[y * stride + x];
                sum += v;
                sumSq += (double)v * v;
                count++;
            }
        }

        if (count == 0)
        {
            return 0;
        }

        var mean = sum / count;
        return (sumSq / count) - (mean * mean);
    }

    private static double NormalizedCrossCorrelation(byte[] a, byte[] b)
    {
        var n = Math.Min(a.Length, b.Length);
        if (n == 0)
        {
            return 0;
        }

        double sumA = 0;
        double sumB = 0;
        double sumAB = 0;
        double sumAA = 0;
        double sumBB = 0;

        for (var i = 0; i < n; i++)
        {
            sumA += a[i];
            sumB += b[i];
            sumAB += (double)a[i] * b[i];
            sumAA += (double)a[i] * a[i];
            sumBB += (double)b[i] * b[i];
        }

        var meanA = sumA / n;
        var meanB = sumB / n;
        var crossCorr = (sumAB / n) - (meanA * meanB);

        var varA = Math.Sqrt(Math.Max(0, (sumAA / n) - (meanA * meanA)));
        var varB = Math.Sqrt(Math.Max(0, (sumBB / n) - (meanB * meanB)));

        // A channel with almost no variation yields correlation 0 instead of dividing by near
        // zero.
        if (varA < 1e-6 || varB < 1e-6)
        {
            return 0;
        }

        return crossCorr / (varA * varB);
    }

    internal enum IrVerdict
    {
        Pass,
        Suspicious,
        NotViable,
        Unavailable
    }

    internal sealed class IrAnalysisResult
    {
        public IrVerdict Verdict { get; set; }
        public double ConsistencyScore { get; set; }
        public bool IsConsistent { get; set; }
        public List<string> Findings { get; set; } = new();
        public double Correlation { get; set; }
        public double IrMean { get; set; }
        public double IrStd { get; set; }

        /// <summary>
        /// Only the verdict is set; scores and stats keep their default zeros.
        /// </summary>
        public static IrAnalysisResult Unavailable() => new() { Verdict = IrVerdict.Unavailable };
    }
}
