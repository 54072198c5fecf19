/*
 * Supplies the bounds and weights that PortraitDiscriminator screens and ranks with, from a fixed
 * default set or from VisionOptions. From takes the four screening thresholds from configuration,
 * each checked by Fraction, and copies the geometry ratios and ranking weights unchanged from
 * Default.
 */
using QuaroTro.Bridge.Edge.Core.Configuration;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
///   Bounds and ranking weights for the portrait discriminator. Configured fractions outside
///   (0, 1] fall back to the defaults.
/// </summary>
public readonly record struct PortraitDiscriminatorOptions(
    float MinDetectorScore,
    float MinAreaFraction,
    float MaxAreaFraction,
    float MinContrast,
    float MinEyeMouthRatio,
    float MaxEyeMouthRatio,
    float MinInterocularToWidth,
    float MaxInterocularToWidth,
    float AreaWeight,
    float ContrastWeight,
    float SkinWeight,
    float ScoreWeight)
{
    /// <summary>
    /// The four weights sum to 1.0 (0.45 + 0.2 + 0.1 + 0.25), and Score clamps every factor to [0,
    /// 1], so a default score also stays within [0, 1].
    /// </summary>
    public static PortraitDiscriminatorOptions Default { get; } = new(
        MinDetectorScore: 0.45f,
        MinAreaFraction: 0.001f,
        MaxAreaFraction: 0.15f,
        MinContrast: 0.035f,
        MinEyeMouthRatio: 0.45f,
        MaxEyeMouthRatio: 2.2f,
        MinInterocularToWidth: 0.2f,
        MaxInterocularToWidth: 0.75f,
        AreaWeight: 0.45f,
        ContrastWeight: 0.2f,
        SkinWeight: 0.1f,
        ScoreWeight: 0.25f);

    public static PortraitDiscriminatorOptions From(VisionOptions? options)
    {
        if (options is null)
        {
            return Default;
        }

        var fallback = Default;
        // Only the detector score, the two area bounds and the contrast floor are configurable
        // here; eye-mouth ratios, inter-ocular bounds and weights always come from Default.
        return new PortraitDiscriminatorOptions(
            MinDetectorScore: Fraction(options.PortraitMinDetectorScore, fallback.MinDetectorScore),
            MinAreaFraction: Fraction(options.PortraitMinAreaFraction, fallback.MinAreaFraction),
            MaxAreaFraction: Fraction(options.PortraitMaxAreaFraction, fallback.MaxAreaFraction),
            MinContrast: Fraction(options.PortraitMinContrast, fallback.MinContrast),
            MinEyeMouthRatio: fallback.MinEyeMouthRatio,
            MaxEyeMouthRatio: fallback.MaxEyeMouthRatio,
            MinInterocularToWidth: fallback.MinInterocularToWidth,
            MaxInterocularToWidth: fallback.MaxInterocularToWidth,
            AreaWeight: fallback.AreaWeight,
            ContrastWeight: fallback.ContrastWeight,
            SkinWeight: fallback.SkinWeight,
            ScoreWeight: fallback.ScoreWeight);
    }

    private static float Fraction(float configured, float fallback)
    {
        // For example, 0.3 is kept, while 0, 1.2 or NaN, which fails both comparisons, yields the
        // fallback.
        return configured > 0f && configured <= 1f ? configured : fallback;
    }
}
