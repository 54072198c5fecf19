/*
 * Scores whether a captured front visible-light image of an ID looks like a physical card, using
 * three measures: aspect ratio against a template range, gradient strength just inside the image
 * border, and pixel variance inside the template's regions. EvaluateAsync skips unusable captures,
 * decodes the bitmap and picks an "H" or "V" orientation. It then resolves a template by
 * jurisdiction code and orientation and hands both to Analyze. Analyze builds one grayscale array
 * that the edge and region analyses share, then weights the three sub-scores into a layout score
 * and compares it with PassThreshold. EvaluateAsync turns a failing score into a 0–100 detected
 * score with JSON evidence, and any exception becomes NotApplicable.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scoring.Templates;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

/// <summary>
/// Card-layout anomaly detector for screenshot- and photocopy-style presentations
/// of a genuine ID. The analysis yields one of these verdicts:
///   <list type="bullet">
///     <item>Pass — layout score &gt;= 0.55</item>
///     <item>Suspect — layout score &lt; 0.55</item>
///   </list>
/// The check's weight comes from HeuristicFraudCheckWeight.
/// </summary>
public sealed class GenuineLayoutFraudCheck : IFraudCheck
{
    private readonly IOptions<ScannerOptions> _scannerOptions;
    private readonly IGenuineLayoutTemplateSource _templateSource;
    private readonly ILogger<GenuineLayoutFraudCheck> _logger;

    // -- Tunables --
    internal const double AspectWeight           = 0.3;
    /// <summary>
    /// The three weights sum to 1.0, so the composite stays within 0..1 whenever each sub-score
    /// does.
    /// </summary>
    internal const double EdgeWeight             = 0.3;
    internal const double RegionWeight           = 0.4;
    /// <summary>
    /// Variance is in squared gray levels, so a floor of 15 is a standard deviation of about 3.9
    /// levels.
    /// </summary>
    internal const double RegionVarianceFloor    = 15.0;
    /// <summary>
    /// An average absolute step of 40 gray levels between neighbouring pixels gives the full edge
    /// score of 1.0.
    /// </summary>
    internal const double EdgeGradientNormalizer = 40.0;
    /// <summary>
    /// Each 0.1 of aspect-ratio deviation outside the template range costs 0.3, so any deviation of
    /// 1/3 or more drives the aspect score to 0.
    /// </summary>
    internal const double AspectDeviationSlope   = 3.0;
    internal const double PassThreshold          = 0.55;

    /// <summary>
    /// EvaluateAsync maps Unavailable to NotApplicable rather than scoring it.
    /// </summary>
    internal enum LayoutVerdict
    {
        Pass,
        Suspect,
        Unavailable,
    }

    /// <summary>
    /// Scores are rounded to three decimals. Findings is the same list that Analyze and
    /// AnalyzeRegionPresence appended to during the run.
    /// </summary>
    internal sealed class LayoutAnalysisResult
    {
        public LayoutVerdict Verdict { get; set; }
        public double LayoutScore { get; set; }
        public double AspectScore { get; set; }
        public double EdgeScore { get; set; }
        public double RegionScore { get; set; }
        public double AspectRatio { get; set; }
        public bool CardEdgesDetected { get; set; }
        public string? TemplateName { get; set; }
        public string? TemplateSource { get; set; }
        public int RegionsChecked { get; set; }
        public int RegionsPresent { get; set; }
        public List<string> Findings { get; set; } = new();
    }

    /// <summary>
    /// Serialized shape of the detail string; with the snake_case policy, TemplateName becomes
    /// "template_name" and so on.
    /// </summary>
    private sealed record GenuineLayoutDetail(
        string TemplateName,
        string TemplateSource,
        string Verdict,
        double LayoutScore,
        double AspectScore,
        double EdgeScore,
        double RegionScore,
        double AspectRatio,
        bool CardEdgesDetected,
        int RegionsChecked,
        int RegionsPresent,
        IReadOnlyList<string> Findings);

    public GenuineLayoutFraudCheck(
        IOptions<ScannerOptions> scannerOptions,
        IGenuineLayoutTemplateSource templateSource,
        ILogger<GenuineLayoutFraudCheck> logger)
    {
        _scannerOptions = scannerOptions;
        _templateSource = templateSource;
        _logger = logger;
    }

    public string Name => "GenuineLayout";

    public Task<FraudCheckResult> EvaluateAsync(FraudCheckContext context, CancellationToken ct)
    {
        if (context.Captured.IsHandheldOnly)
        {
            return Task.FromResult(FraudCheckResult.NotApplicable);
        }

        var visBytes = context.Captured.VisFrontImage;
        // A missing image, or one under 1024 bytes, is treated as not assessable rather than
        // suspicious.
        if (visBytes is null || visBytes.Length < 1024)
        {
            return Task.FromResult(FraudCheckResult.NotApplicable);
        }

        ct.ThrowIfCancellationRequested();

        // A negative configured weight is clamped to 0.
        var weight = Math.Max(0f, _scannerOptions.Value.HeuristicFraudCheckWeight);

        try
        {
            // The stream is declared first so it is disposed after the bitmap decoded from it.
            using var stream = new MemoryStream(visBytes);
            using var bitmap = new Bitmap(stream);
            // Width/height of 1.2 or more counts as horizontal; near-square, portrait and
            // zero-sized images fall to "V". For example, 1000x630 gives 1.587 and "H".
            var orientation = bitmap.Width > 0 && bitmap.Height > 0
                ? (bitmap.Width / (double)bitmap.Height >= 1.2 ? "H" : "V")
                : "V";

            var template = _templateSource.Resolve(
                context.Jurisdiction?.Code,
                orientation);

            var layout = Analyze(bitmap, template, ct);

            _logger.LogDebug(
                "Genuine-layout: template={Template}/{Source} verdict={Verdict} layoutScore={Score:F3} aspect={Aspect:F3} edge={Edge:F3} regions={Regions:F3} findings=[{Findings}]",
                layout.TemplateName,
                layout.TemplateSource,
                layout.Verdict,
                layout.LayoutScore,
                layout.AspectScore,
                layout.EdgeScore,
                layout.RegionScore,
                string.Join("; ", layout.Findings));

            if (layout.Verdict == LayoutVerdict.Unavailable)
            {
                return Task.FromResult(FraudCheckResult.NotApplicable);
            }

            // Example: a layout score of 0.35 gives (1 − 0.35) × 100 = 65. Because anything below
            // 0.55 is detected, detected scores jump from 0 to just over 45 at the threshold.
            var detected = layout.LayoutScore < PassThreshold;
            // Map LayoutScore (0..1, Pass=1.0) to the detected-score semantics
            // (0..100, higher=more anomalous). A LayoutScore at or above
            // PassThreshold emits DetectedScore 0.
            var detectedScore = detected
                ? (float)Math.Clamp((1.0 - layout.LayoutScore) * 100.0, 0.0, 100.0)
                : 0.0f;

            var detail = SerializeDetail(layout);
            return Task.FromResult(new FraudCheckResult(detectedScore, weight, true, false, detail, false));
        }
        catch (Exception ex)
        {
            // This also catches a cancellation raised inside Analyze, so such a cancellation ends
            // in NotApplicable instead of propagating.
            _logger.LogDebug(ex, "Genuine-layout validation failed (vis={VisBytes} bytes)", visBytes.Length);
            return Task.FromResult(FraudCheckResult.NotApplicable);
        }
    }

    /// <summary>
    /// Internal layout analysis engine. Evaluates grayscale image properties
    /// against a genuine document template. Analyzes aspect ratio, edge
    /// definition, and spatial content distribution.
    /// </summary>
    internal static LayoutAnalysisResult Analyze(
        Bitmap visImage,
        GenuineLayoutTemplate template,
        CancellationToken ct)
    {
        // Every stage appends human-readable reasons here; the list ends up in the result and the
        // serialized detail.
        var findings = new List<string>();

        // -- Aspect ratio analysis --
        var width = visImage.Width;
        var height = visImage.Height;
        // A zero height yields ratio 0, which falls outside any positive template range.
        var aspectRatio = height > 0 ? (double)width / height : 0.0;

        double aspectScore;
        if (aspectRatio >= template.AspectRatioMin
            && aspectRatio <= template.AspectRatioMax)
        {
            aspectScore = 1.0;
        }
        else
        {
            // Example with a 1.50–1.65 range: a ratio of 1.40 deviates by 0.10, giving an aspect
            // score of 1 − 0.3 = 0.7.
            var deviation = aspectRatio < template.AspectRatioMin
                ? template.AspectRatioMin - aspectRatio
                : aspectRatio - template.AspectRatioMax;
            aspectScore = Math.Max(0.0, 1.0 - deviation * AspectDeviationSlope);
            findings.Add($"Aspect ratio {aspectRatio:F2} outside expected range ({template.AspectRatioMin:F2}-{template.AspectRatioMax:F2})");
        }

        // An undersized image zeroes the aspect score even when its ratio was in range, so aspect
        // then contributes nothing to the composite.
        if (width < template.MinWidthPx || height < template.MinHeightPx)
        {
            findings.Add($"Image too small ({width}x{height}), minimum {template.MinWidthPx}x{template.MinHeightPx}");
            aspectScore = 0.0;
        }

        // -- Edge definition analysis (used as a proxy for physical card borders) --
        // The strength of the gradient transition at the image perimeter is the score.
        var grayscale = ToGrayscaleArray(visImage, width, height);
        ct.ThrowIfCancellationRequested();

        // The grayscale array is row-major with stride w and is reused by the region analysis
        // below.
        var edgeScore = AnalyzeEdgeQuality(grayscale, width, height);
        if (edgeScore < RegionWeight)
        {
            findings.Add($"Weak card edge definition ({edgeScore:F2})");
        }

        // CardEdgesDetected is only reported; it feeds neither the composite nor the verdict.
        var detected = edgeScore > 0.3;

        // -- Region presence analysis (spatial variance) --
        // Per-region variance vs. a floor (RegionVarianceFloor = 15.0) catches
        // uniform-color regions that carry no document features.
        var regionScore = AnalyzeRegionPresence(
            grayscale, width, height, template, findings,
            out var regionsChecked, out var regionsPresent);

        // -- Composite score --
        var compositeScore =
            aspectScore * AspectWeight +
            edgeScore   * EdgeWeight +
            regionScore * RegionWeight;

        var maxPossible = 1.0;
        var layoutScore = maxPossible > 0 ? compositeScore / maxPossible : 0.0;
        // Example: aspect 1.0, edge 0.5 and region 0.5 give 0.3 + 0.15 + 0.2 = 0.65, which passes.
        // With aspect 0 the same inputs give 0.35, which is Suspect.
        layoutScore = Math.Clamp(layoutScore, 0.0, 1.0);

        var verdict = layoutScore >= PassThreshold
            ? LayoutVerdict.Pass
            : LayoutVerdict.Suspect;

        // This guarantees a Suspect result always carries at least one finding.
        if (verdict == LayoutVerdict.Suspect && findings.Count == 0)
        {
            findings.Add("Layout deviates from expected card template");
        }

        // The verdict was decided on the unrounded score, so a reported 0.550 can still be Suspect
        // when the raw value was 0.5496.
        return new LayoutAnalysisResult
        {
            Verdict = verdict,
            LayoutScore = Math.Round(layoutScore, 3),
            AspectScore = Math.Round(aspectScore, 3),
            EdgeScore = Math.Round(edgeScore, 3),
            RegionScore = Math.Round(regionScore, 3),
            AspectRatio = Math.Round(aspectRatio, 3),
            CardEdgesDetected = detected,
            TemplateName = template.Name,
            TemplateSource = template.Source,
            RegionsChecked = regionsChecked,
            RegionsPresent = regionsPresent,
            Findings = findings
        };
    }

    /// <summary>
    /// Averages absolute differences between each pixel and its inward neighbour, perpendicular to
    /// each side. It skips the outer 3 pixels and samples the next 5 rows or columns on all four
    /// sides.
    /// </summary>
    private static double AnalyzeEdgeQuality(byte[] gray, int w, int h)
    {
        // Below 8 pixels the border and inner bands would overlap or run off the image.
        if (w < 8 || h < 8)
        {
            return 0.0;
        }

        var borderWidth = 3;
        var innerWidth = 5;
        double totalGradient = 0;
        var count = 0;

        // Top border
        for (var x = borderWidth; x < w - borderWidth; x++)
        {
            // The y < h − 1 bound keeps the y + 1 neighbour inside the array.
            for (var y = borderWidth; y < borderWidth + innerWidth && y < h - 1; y++)
            {
                var g = Math.Abs(gray[y * w + x] - gray[(y + 1) * w + x]);
                totalGradient += g;
                count++;
            }
        }

        // Bottom border
        for (var x = borderWidth; x < w - borderWidth; x++)
        {
            // Math.Max(..., 1) keeps the y − 1 neighbour at row 0 or later on short images; the
            // right-side loop does the same for x.
            for (var y = Math.Max(h - borderWidth - innerWidth, 1); y < h - borderWidth; y++)
            {
                var g = Math.Abs(gray[y * w + x] - gray[(y - 1) * w + x]);
                totalGradient += g;
                count++;
            }
        }

        // Left border
        for (var y = borderWidth; y < h - borderWidth; y++)
        {
            for (var x = borderWidth; x < borderWidth + innerWidth && x < w - 1; x++)
            {
                var g = Math.Abs(gray[y * w + x] - gray[y * w + (x + 1)]);
                totalGradient += g;
                count++;
            }
        }

        // Right border
        for (var y = borderWidth; y < h - borderWidth; y++)
        {
            for (var x = Math.Max(w - borderWidth - innerWidth, 1); x < w - borderWidth; x++)
            {
                var g = Math.Abs(gray[y * w + x] - gray[y * w + (x - 1)]);
                totalGradient += g;
                count++;
            }
        }

        if (count == 0)
        {
            return 0.0;
        }

        var avgGradient = totalGradient / count;
        // Example: an average step of 20 gray levels gives 20 / 40 = 0.5; 40 or more caps at 1.0.
        return Math.Min(1.0, avgGradient / EdgeGradientNormalizer);
    }

    /// <summary>
    /// Returns the fraction of template regions whose grayscale variance exceeds
    /// RegionVarianceFloor, and logs each low-content region as a finding.
    /// </summary>
    private static double AnalyzeRegionPresence(
        byte[] gray, int w, int h,
        GenuineLayoutTemplate template,
        List<string> findings,
        out int regionsChecked,
        out int regionsPresent)
    {
        regionsChecked = 0;
        regionsPresent = 0;

        // With no regions the score is 0.5, which contributes 0.2 to the composite.
        if (template.Regions is null || template.Regions.Count == 0)
        {
            // No template regions: neutral
            return 0.5;
        }

        foreach (var region in template.Regions)
        {
            // Region bounds are fractions of the image. For example, XMin 0.1 and XMax 0.4 on a
            // 1000-pixel width give columns 100 up to 399, truncated toward zero.
            var x0 = (int)(region.XMin * w);
            var x1 = (int)(region.XMax * w);
            var y0 = (int)(region.YMin * h);
            var y1 = (int)(region.YMax * h);

            x0 = Math.Max(0, x0);
            x1 = Math.Min(w, x1);
            y0 = Math.Max(0, y0);
            y1 = Math.Min(h, y1);

            // Regions that clamp to nothing are skipped and do not count toward regionsChecked.
            if (x1 <= x0 || y1 <= y0)
            {
                continue;
            }

            var variance = RegionVariance(gray, w, x0, y0, x1, y1);
            regionsChecked++;

            if (variance > RegionVarianceFloor)
            {
                regionsPresent++;
            }
            else
            {
                findings.Add($"Low content in {region.Name} region (variance={variance:F1})");
            }
        }

        // If every region was skipped, the same neutral 0.5 applies.
        return regionsChecked > 0
            ? (double)regionsPresent / regionsChecked
            : 0.5;
    }

    /// <summary>
    /// Converts to one byte per pixel using integer weights 77, 150 and 29 for R, G and B. They sum
    /// to 256, so the shift by 8 yields a weighted mean from 0 to 255.
    /// </summary>
    private static byte[] ToGrayscaleArray(Bitmap bmp, int w, int h)
    {
        var result = new byte[w * h];
        var rect = new Rectangle(0, 0, w, h);
        // Cloning to 24bpp gives every source format the 3-bytes-per-pixel layout the loop below
        // expects.
        using var clone = bmp.Clone(rect, PixelFormat.Format24bppRgb);

        BitmapData? data = null;
        try
        {
            data = clone.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            var stride = data.Stride;
            var buffer = new byte[stride * h];
            // The copy covers stride × h bytes because each row may be padded beyond w × 3.
            Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);

            for (var y = 0; y < h; y++)
            {
                var rowOffset = y * stride;
                for (var x = 0; x < w; x++)
                {
                    var px = rowOffset + x * 3;
                    // In 24bppRgb memory, each pixel's bytes are stored blue, green, red, so px +
                    // 2 is red and px + 0 is blue.
                    result[y * w + x] = (byte)(((buffer[px + 2] * 77) + (buffer[px + 1] * 150) + (buffer[px + 0] * 29)) >> 8);
                }
            }
        }
        catch
        {
            // If locking or copying throws, the same conversion is repeated pixel by pixel through
            // GetPixel.
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    var color = clone.GetPixel(x, y);
                    result[y * w + x] = (byte)(((color.R * 77) + (color.G * 150) + (color.B * 29)) >> 8);
                }
            }
        }
        finally
        {
            // Unlocking runs only if LockBits succeeded; any unlock error is swallowed so the
            // conversion result is still returned.
            if (data is not null)
            {
                try { clone.UnlockBits(data); } catch { /* ignore */ }
            }
        }

        return result;
    }

    /// <summary>
    /// Computes the population variance of the rectangle [x0, x1) × [y0, y1) in a row-major buffer
    /// whose row length is stride.
    /// </summary>
    private static double RegionVariance(byte[] data, int stride, int x0, int y0, int x1, int y1)
    {
        double sum = 0;
        double sumSq = 0;
        var count = 0;
        for (var y = y0; y < y1; y++)
        {
            for (var x = x0; x < x1; x++)
            {
                var p = (double)data[y * stride + x];
                sum += p;
                sumSq += p * p;
                count++;
            }
        }

        if (count == 0)
        {
            return 0.0;
        }

        var mean = sum / count;
        // Uses mean of squares minus squared mean. For example, half the pixels at 0 and half at
        // 10 give 50 − 25 = 25.
        return (sumSq / count) - (mean * mean);
    }

    /// <summary>
    /// Snake_case names, null members omitted and no indentation keep the detail compact.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions DetailJsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    // Serialises the per-dimension evidence (aspect / edge / region scores,
    // verdict and findings) as the check's detail.
    private static string SerializeDetail(LayoutAnalysisResult result)
    {
        // Null template name or source is reported as "(unknown)"; rounding again leaves
        // already-rounded values unchanged.
        var detail = new GenuineLayoutDetail(
            TemplateName: result.TemplateName ?? "(unknown)",
            TemplateSource: result.TemplateSource ?? "(unknown)",
            Verdict: result.Verdict.ToString(),
            LayoutScore: Math.Round(result.LayoutScore, 3),
            AspectScore: Math.Round(result.AspectScore, 3),
            EdgeScore: Math.Round(result.EdgeScore, 3),
            RegionScore: Math.Round(result.RegionScore, 3),
            AspectRatio: Math.Round(result.AspectRatio, 3),
            CardEdgesDetected: result.CardEdgesDetected,
            RegionsChecked: result.RegionsChecked,
            RegionsPresent: result.RegionsPresent,
            Findings: result.Findings);

        return System.Text.Json.JsonSerializer.Serialize(detail, DetailJsonOptions);
    }
}
