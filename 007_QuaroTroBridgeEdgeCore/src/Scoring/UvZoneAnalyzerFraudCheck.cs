using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Scoring.Uv;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

/// <summary>
/// Analyzes the UV image for genuine fluorescence signatures.
/// <para>
/// A genuine document produces a spatial fluorescence pattern: certain zones glow
/// brightly while others remain dark. Uniform noise or a flat bright field lacks
/// this spatial structure.
/// </para>
/// <para>
/// <list type="bullet">
/// <item>Counts bright pixels rather than using mean alone — a genuine UV response is sparse
///       and high-contrast, not uniformly bright.</item>
/// <item>Bins the image into a 3×2 grid and tests whether any zone has a significantly higher
///       mean than the background — confirms spatial zone-specific emission.</item>
/// <item>Detects the "blank sensor" case (all near-zero) — Unavailable verdict is excluded from scoring.</item>
/// </list>
/// </para>
/// </summary>
public sealed class UvZoneAnalyzerFraudCheck : IFraudCheck
{
    /// <summary>Fraction of bright pixels above which UV is considered present. Production: 0.015.</summary>
    internal const double FluorescenceStrong = 0.015;
    /// <summary>Fraction of bright pixels indicating weak/partial UV response. Production: 0.005.</summary>
    internal const double FluorescenceWeak = 0.005;
    /// <summary>Gray value above which a pixel counts as "bright". Production: 50.</summary>
    internal const int BrightPixelThreshold = 50;
    /// <summary>Zone mean above which a zone counts as "content". Production: 20.</summary>
    internal const double ZoneContentThreshold = 20.0;
    /// <summary>Zone mean indicating significant fluorescence regardless of bright-pixel fraction. Production: 25.</summary>
    internal const double PeakZoneThreshold = 25.0;
    /// <summary>Background stats below this → image is blank (Unavailable). Production: mean 5, std 4.</summary>
    internal const double BlankMeanCutoff = 5.0;
    internal const double BlankStdCutoff = 4.0;

    /// <summary>Uniform mean above which the whole field counts as "bright" if uniformity also holds.</summary>
    internal const double SubstrateBrightMeanFloor = 55.0;
    /// <summary>Maximum std for a flat bright field (substrate glow, not fraud print).</summary>
    internal const double SubstrateBrightStdCeiling = 18.0;
    /// <summary>Required (peak zone / image mean) closeness for a flat bright field.</summary>
    internal const double SubstratePeakToMeanRatio = 1.15;

    /// <summary>Weighted score when a strong UV zone signature is seen — genuine security print. Production: 0.</summary>
    internal const float PassScore = 0f;
    /// <summary>Weighted score for weak/inconclusive UV response. Production: 40.</summary>
    internal const float WeakScore = 40f;
    /// <summary>Weighted score when the UV image shows zero fluorescent response. Production: 80.</summary>
    internal const float AbsentScore = 80f;

    /// <summary>Fraction of the jurisdiction's median peak below which a Pass is downgraded.</summary>
    internal const double BaselinePeakFloorRatio = 0.5;

    /// <summary>
    /// Per-image outcome of Analyze; EvaluateAsync may still change Verdict and append to Findings
    /// after a baseline downgrade.
    /// </summary>
    internal sealed class UvAnalysisResult
    {
        public UvVerdict Verdict { get; set; }
        public double Mean { get; set; }
        public double Std { get; set; }
        public double FluorescenceIntensity { get; set; }
        public int ZonesWithContent { get; set; }
        /// <summary>Highest mean across the 3×2 UV zone grid (peak fluorescence zone).</summary>
        public double PeakZoneMean { get; set; }
        /// <summary>Zone means row-major (top-left → bottom-right), 2 rows × 3 cols.</summary>
        public double[] ZoneMeans { get; set; } = new double[6];
        public List<string> Findings { get; set; } = new();
    }

    /// <summary>Baseline downgrade skipped below this jurisdiction sample count.</summary>
    internal const int MinBaselineSamplesForDowngrade = 10;

    private readonly IOptions<ScannerOptions> _scannerOptions;
    private readonly ILogger<UvZoneAnalyzerFraudCheck> _logger;
    private readonly IUvSampleRecorder? _uvRecorder;
    private readonly IUvBaselineProfiles? _baselineProfiles;

    public UvZoneAnalyzerFraudCheck(
        IOptions<ScannerOptions> scannerOptions,
        ILogger<UvZoneAnalyzerFraudCheck> logger)
        : this(scannerOptions, logger, uvRecorder: null, baselineProfiles: null)
    {
    }

    public UvZoneAnalyzerFraudCheck(
        IOptions<ScannerOptions> scannerOptions,
        ILogger<UvZoneAnalyzerFraudCheck> logger,
        IUvSampleRecorder? uvRecorder)
        : this(scannerOptions, logger, uvRecorder, null)
    {
    }

    public UvZoneAnalyzerFraudCheck(
        IOptions<ScannerOptions> scannerOptions,
        ILogger<UvZoneAnalyzerFraudCheck> logger,
        IUvSampleRecorder? uvRecorder,
        IUvBaselineProfiles? baselineProfiles)
    {
        _scannerOptions = scannerOptions;
        _logger = logger;
        _uvRecorder = uvRecorder;
        _baselineProfiles = baselineProfiles;
    }

    /// <inheritdoc />
    public string Name => "UvZoneAnalyzer";

    /// <inheritdoc />
    public Task<FraudCheckResult> EvaluateAsync(FraudCheckContext context, CancellationToken ct)
    {
        var family = context.Captured.ScannerFamily;
        // Only these two scanner families reach analysis; every other family contributes no
        // weight.
        if (family is not (ScannerFamily.M500 or ScannerFamily.Norvevo))
            return Task.FromResult(FraudCheckResult.NotApplicable);

        var visBytes = context.Captured.VisFrontImage;
        // Either image under 1024 bytes makes the check not applicable; the visible image is only
        // size-checked here and its length is recorded.
        if (visBytes is null || visBytes.Length < 1024)
            return Task.FromResult(FraudCheckResult.NotApplicable);

        var uvBytes = context.Captured.UvFrontImage;
        if (uvBytes is null || uvBytes.Length < 1024)
            return Task.FromResult(FraudCheckResult.NotApplicable);

        ct.ThrowIfCancellationRequested();

        // Negative configured weights are clamped to zero so they cannot invert the weighted
        // average.
        var weight = MathF.Max(0f, _scannerOptions.Value.HeuristicFraudCheckWeight);

        try
        {
            using var uvMs = new MemoryStream(uvBytes);
            using var uvBmp = new Bitmap(uvMs);

            var result = Analyze(uvBmp, ct);
            var jurisdictionCode = context.Jurisdiction?.Code;
            var learnedBaseline = _baselineProfiles?.GetLearnedProfile(jurisdictionCode);
            // Jurisdictions differ in genuine UV presentation (e.g., clear
            // polycarbonate photo-insert cards vs. standard stock). When we
            // have enough samples for this jurisdiction and the measured
            // peak-zone mean is well below that jurisdiction's normal,
            // treat a "Pass" as a soft "Weak" signal — we still trust it's
            // not "Absent" but call it out as anomalous.
            var baselineDowngrade = false;
            // The downgrade needs at least 10 jurisdiction samples and a positive median. Example:
            // median 60 means a Pass with peak below 30 becomes Weak.
            if (result.Verdict == UvVerdict.Pass
                && learnedBaseline is not null
                && learnedBaseline.SampleCount >= MinBaselineSamplesForDowngrade
                && learnedBaseline.MedianPeak > 0
                && result.PeakZoneMean < learnedBaseline.MedianPeak * BaselinePeakFloorRatio)
            {
                baselineDowngrade = true;
                result.Verdict = UvVerdict.Weak;
                result.Findings.Add(
                    $"Peak-zone {result.PeakZoneMean:F1} below "
                    + $"{BaselinePeakFloorRatio:P0} of jurisdiction baseline "
                    + $"{learnedBaseline.MedianPeak:F1} (n={learnedBaseline.SampleCount})");
            }

            _logger.LogDebug(
                "UV zone analysis: verdict={Verdict} brightPct={BrightPct:P2} zones={Zones}/6 peak={Peak:F1} mean={Mean:F1} std={Std:F1} baselineDowngrade={Downgrade}",
                result.Verdict, result.FluorescenceIntensity, result.ZonesWithContent,
                result.PeakZoneMean, result.Mean, result.Std, baselineDowngrade);

            // ── Spatial channels for bench telemetry ──
            var zoneMin = 0.0;
            // Seeds from zone 0 so the minimum is correct whatever the zone values are.
            for (var zi = 0; zi < result.ZoneMeans.Length; zi++)
                if (zi == 0 || result.ZoneMeans[zi] < zoneMin) zoneMin = result.ZoneMeans[zi];
            // The recorder gets its own copy of the zone means rather than the array held by the
            // result.
            var zoneGrid = new double[result.ZoneMeans.Length];
            Array.Copy(result.ZoneMeans, zoneGrid, zoneGrid.Length);

            // Recording happens before the Unavailable return, so blank captures are still queued
            // with uvReadable false.
            if (_uvRecorder is not null)
            {
                _uvRecorder.Record(
                    context.Captured.ScannerFamily,
                    jurisdictionCode,
                    visBytes.Length,
                    uvBytes.Length,
                    uvPresent: result.Verdict != UvVerdict.Absent && result.Verdict != UvVerdict.Unavailable,
                    result.Verdict.ToString(),
                    new UvZoneMeasurement
                    {
                        PeakZoneMean = result.PeakZoneMean,
                        NoiseFloorZoneMean = zoneMin,
                        Mean = result.Mean,
                        StdDev = result.Std,
                        BrightPixelPercent = Math.Round(result.FluorescenceIntensity * 100.0, 3),
                        ZonesWithContent = result.ZonesWithContent,
                        ZoneMeans = zoneGrid,
                        BaselineDowngrade = baselineDowngrade,
                    });
            }

            // Unavailable — UV image is blank/underexposed — exclude from weight.
            if (result.Verdict == UvVerdict.Unavailable)
                return Task.FromResult(FraudCheckResult.NotApplicable);

            var score = result.Verdict switch
            {
                UvVerdict.Pass => PassScore,
                UvVerdict.Weak => WeakScore,
                UvVerdict.Absent => AbsentScore,
                _ => PassScore
            };

            return Task.FromResult(new FraudCheckResult(score, weight, true, false, null, false));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "UV zone analysis failed (uv={UvBytes} bytes)", uvBytes.Length);
            return Task.FromResult(FraudCheckResult.NotApplicable);
        }
    }

    internal enum UvVerdict
    {
        /// <summary>Fluorescent response detected — genuine UV ink.</summary>
        Pass,
        /// <summary>Partial or weak UV response — inconclusive.</summary>
        Weak,
        /// <summary>Zero/minimal UV response across all zones — non-fluorescent or non-UV card.</summary>
        Absent,
        /// <summary>UV image blank or underexposed — no determination possible.</summary>
        Unavailable
    }

    // ------------------------------------------------------------------
    // Core analysis
    // ------------------------------------------------------------------

    internal static UvAnalysisResult Analyze(Bitmap uvImage, CancellationToken ct)
    {
        var findings = new List<string>();

        // Convert to grayscale array
        var gray = ToGrayscaleArray(uvImage, out var w, out var h);
        ct.ThrowIfCancellationRequested();

        // Assumes a non-empty image; with zero pixels the bright fraction below divides by zero
        // and ComputeStats yields NaN.
        var total = w * h;

        // ── 1) Overall statistics ───────────────────────────────────────
        ComputeStats(gray, out var mean, out var std);

        // Both cutoffs must hold; a dark image with a few bright specks raises std and goes on to
        // be scored instead of being excluded.
        if (mean < BlankMeanCutoff && std < BlankStdCutoff)
        {
            // Strictly blank — treat as Unavailable, not Absent.
            // Calling this Absent would push a genuine fraud score even when the
            // scanner simply didn't capture a real UV image.
            findings.Add($"UV image appears blank or underexposed (mean={mean:F1}, std={std:F1}) — treated as unavailable");
            return new UvAnalysisResult
            {
                Verdict = UvVerdict.Unavailable,
                Mean = mean, Std = std,
                FluorescenceIntensity = 0,
                ZonesWithContent = 0,
                PeakZoneMean = 0,
                ZoneMeans = new double[6],
                Findings = findings
            };
        }

        // ── 2) Bright pixel percentage ──────────────────────────────────
        var brightCount = 0;
        for (var i = 0; i < total; i++)
        {
            if (gray[i] > BrightPixelThreshold)
                brightCount++;
        }
        var brightPct = (double)brightCount / total;

        // ── 3) Zone analysis — 3×2 grid (UV emission spatial pattern) ──
        // A genuine document will have at least one zone with significantly
        // elevated mean compared to the background.
        var zoneWidth = Math.Max(1, w / 3);
        var zoneHeight = Math.Max(1, h / 2);

        var zoneMeans = new double[6];
        var zonesWithContent = 0;
        var peakZoneMean = 0.0;

        for (var zy = 0; zy < 2; zy++)
        {
            for (var zx = 0; zx < 3; zx++)
            {
                var zi = zy * 3 + zx;
                var x0 = zx * zoneWidth;
                var y0 = zy * zoneHeight;
                var x1 = Math.Min(x0 + zoneWidth, w);
                var y1 = Math.Min(y0 + zoneHeight, h);

                var zoneMean = RegionMean(gray, w, x0, y0, x1, y1);
                zoneMeans[zi] = zoneMean;
                if (zoneMean > peakZoneMean) peakZoneMean = zoneMean;
                if (zoneMean > ZoneContentThreshold) zonesWithContent++;
            }
        }

        // ── 4) Verdict ──────────────────────────────────────────────────
        UvVerdict verdict;
        // Pass needs both a strong bright fraction and spatial evidence. Example: 2% bright with
        // one zone mean of 22 passes; 2% bright with every zone under 20 and peak under 25 only
        // reaches Weak.
        if (brightPct >= FluorescenceStrong && (zonesWithContent >= 1 || peakZoneMean >= PeakZoneThreshold))
        {
            verdict = UvVerdict.Pass;
            findings.Add(
                $"Fluorescent response detected ({brightPct:P1} bright, {zonesWithContent}/6 zones)");
        }
        else if (brightPct >= FluorescenceWeak || zonesWithContent >= 2 || peakZoneMean >= PeakZoneThreshold)
        {
            verdict = UvVerdict.Weak;
            findings.Add(
                $"Weak fluorescent response ({brightPct:P1} bright, {zonesWithContent}/6 zones, " +
                $"peak={peakZoneMean:F1})");
        }
        else
        {
            verdict = UvVerdict.Absent;
            findings.Add(
                $"No significant fluorescent response ({brightPct:P1} bright, " +
                $"{zonesWithContent}/6 zones, peak={peakZoneMean:F1})");
        }

        // Bright substrate: when the whole field is uniformly bright (high mean, low std,
        // every zone counted as content, peak ≈ mean), a "Pass" is more likely diffuse glow from
        // paper or laminate than ink fluorescence, so it is downgraded to "Weak".
        if (verdict == UvVerdict.Pass
            && mean >= SubstrateBrightMeanFloor
            && std <= SubstrateBrightStdCeiling
            && zonesWithContent == zoneMeans.Length
            && peakZoneMean < mean * SubstratePeakToMeanRatio)
        {
            verdict = UvVerdict.Weak;
            findings.Add(
                $"Uniform UV substrate glow (mean={mean:F1}, std={std:F1}) — possible optical brightener / reprint paper");
        }

        return new UvAnalysisResult
        {
            Verdict = verdict,
            Mean = mean,
            Std = std,
            FluorescenceIntensity = Math.Round(brightPct, 3),
            ZonesWithContent = zonesWithContent,
            PeakZoneMean = peakZoneMean,
            ZoneMeans = zoneMeans,
            Findings = findings
        };
    }

    // ------------------------------------------------------------------
    // Stats helpers
    // ------------------------------------------------------------------

    private static byte[] ToGrayscaleArray(Bitmap bmp, out int w, out int h)
    {
        w = bmp.Width;
        h = bmp.Height;
        var buf = new byte[w * h];

        var rect = new Rectangle(0, 0, w, h);
        // Cloning to 24bpp gives one known layout, so the B,G,R offsets below hold whatever format
        // the source had.
        using var arr = bmp.Clone(rect, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        System.Drawing.Imaging.BitmapData? bd = null;
        try
        {
            bd = arr.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                              System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            var stride = bd.Stride;
            // Copies full stride rows, so per-row padding is read but skipped by indexing with
            // rowOff.
            var data = new byte[stride * h];
            Marshal.Copy(bd.Scan0, data, 0, data.Length);

            for (var y = 0; y < h; y++)
            {
                var rowOff = y * stride;
                for (var x = 0; x < w; x++)
                {
                    // 24bppRgb layout: channel order B,G,R
                    var pixOff = rowOff + (x * 3);
                    buf[(y * w) + x] = (byte)
                        ((data[pixOff + 2] * 77 + data[pixOff + 1] * 150 + data[pixOff] * 29) >> 8);
                }
            }
        }
        catch
        {
            // Fallback when direct bitmap access fails
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    var c = arr.GetPixel(x, y);
                    buf[(y * w) + x] = (byte)((c.R * 77 + c.G * 150 + c.B * 29) >> 8);
                }
        }
        finally
        {
            // Unlocks only if LockBits succeeded; a failure inside unlock is ignored so the buffer
            // is still returned.
            if (bd is not null)
                try { arr.UnlockBits(bd); } catch { /* best-effort unlock on error path */ }
        }

        return buf;
    }

    private static void ComputeStats(byte[] data, out double mean, out double std)
    {
        double sum = 0, sumSq = 0;
        var n = data.Length;
        for (var i = 0; i < n; i++)
        {
            sum += data[i];
            sumSq += (double)data[i] * data[i];
        }

        mean = sum / n;
        // Uses E[x²]−mean² and clamps at zero because rounding can make that difference slightly
        // negative.
        std = Math.Sqrt(Math.Max(0, (sumSq / n) - (mean * mean)));
    }

    /// <summary>
    /// Stride here is the grayscale row width, one byte per pixel; an empty region returns 0.
    /// </summary>
    private static double RegionMean(byte[] data, int stride,
        int x0, int y0, int x1, int y1)
    {
        double sum = 0;
        var count = 0;
        for (var y = y0; y < y1; y++)
            for (var x = x0; x < x1; x++)
            {
                sum += data[(y * stride) + x];
                count++;
            }

        return count > 0 ? sum / count : 0;
    }
}

/// <summary>
/// Validates the MRZ vendor checksum.
/// If the scanner's MRZ check digits do not match the MRZ body content,
/// the document image has been altered (text modified, re-rendered, physically
/// replaced) after the original MRZ was printed.
/// </summary>
public sealed class VendorChecksumFraudCheck : IFraudCheck
{
    private readonly Microsoft.Extensions.Options.IOptions<ScannerOptions> _scannerOptions;

    public VendorChecksumFraudCheck(Microsoft.Extensions.Options.IOptions<ScannerOptions> scannerOptions)
    {
        _scannerOptions = scannerOptions;
    }

    /// <inheritdoc />
    public string Name => "VendorMrzChecksum";

    /// <inheritdoc />
    public Task<FraudCheckResult> EvaluateAsync(FraudCheckContext context, CancellationToken ct)
    {
        var mrz = context.Captured.VendorParsed?.Mrz;
        if (mrz is null)
            return Task.FromResult(FraudCheckResult.NotApplicable);

        var weight = MathF.Max(0f, _scannerOptions.Value.NorvevoSdkNativeFraudSignalsWeight);

        // Unrecognised statuses map to 0 but are then reported as not applicable by the check
        // below.
        var score = mrz.ChecksumStatus switch
        {
            MrzChecksumStatus.Warning => 45f,
            MrzChecksumStatus.Invalid => 90f,
            _ => 0f
        };

        // Only contribute to weighted average when we have meaningful checksum data
        var hasChecksumData = mrz.ChecksumStatus is
            MrzChecksumStatus.Valid or
            MrzChecksumStatus.Warning or
            MrzChecksumStatus.Invalid;

        if (!hasChecksumData)
            return Task.FromResult(FraudCheckResult.NotApplicable);

        return Task.FromResult(new FraudCheckResult(score, weight, true, false, null, false));
    }
}

/// <summary>
/// Checks vendor SDK-native security signals reported by the scanner's own analysis.
/// Independent confirmation from a different analytical layer catches errors in
/// individual scanner checks.
/// </summary>
public sealed class VendorSecurityCheckFraudCheck : IFraudCheck
{
    private readonly Microsoft.Extensions.Options.IOptions<ScannerOptions> _scannerOptions;

    public VendorSecurityCheckFraudCheck(Microsoft.Extensions.Options.IOptions<ScannerOptions> scannerOptions)
    {
        _scannerOptions = scannerOptions;
    }

    /// <inheritdoc />
    public string Name => "VendorSecurityCheck";

    /// <inheritdoc />
    public Task<FraudCheckResult> EvaluateAsync(FraudCheckContext context, CancellationToken ct)
    {
        var signals = context.Captured.VendorSecuritySignals;
        if (signals is null)
            return Task.FromResult(FraudCheckResult.NotApplicable);

        var weight = MathF.Max(0f, _scannerOptions.Value.NorvevoSdkNativeFraudSignalsWeight);

        // If any of the scanner's own checks failed, that's independent evidence of fraud
        var score = signals.AnyCheckFailed ? 85f : 0f;

        return Task.FromResult(new FraudCheckResult(score, weight, true, false, null, false));
    }
}
