using QuaroTro.Bridge.Edge.Core.Configuration;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// Immutable snapshot of the DNN detection-quality thresholds.
/// </summary>
/// <param name="MinConfidence">DNN confidence threshold (0..1).</param>
/// <param name="MinWidthFraction">Minimum face width as a fraction of frame width.</param>
/// <param name="MinHeightFraction">Minimum face height as a fraction of frame height.</param>
/// <param name="MinAreaFraction">Minimum face area as a fraction of frame area.</param>
/// <param name="MaxYTopFractionFront">Maximum y-top (as a fraction of frame height) for a detection to be treated as a quality face.</param>
/// <param name="MaxAreaFraction">Maximum area fraction of a detection to still count as a valid portrait (rejects full-frame false positives).</param>
public readonly record struct DnnDetectionFilterOptions(
    float MinConfidence,
    float MinWidthFraction,
    float MinHeightFraction,
    float MinAreaFraction,
    float MaxYTopFractionFront,
    float MaxAreaFraction = 0.15f)
{
    /// <summary>
    /// Each setting is kept only inside its valid range, else the matching Default value is used; a
    /// null options object yields Default outright. Confidence and max top allow exactly 1, while
    /// the fraction limits require strictly below 1. A zero, negative or NaN setting fails the test
    /// and falls back, so e.g. MinFaceWidthFraction 0 becomes 0.05.
    /// </summary>
    public static DnnDetectionFilterOptions From(VisionOptions options) => options is null
        ? Default
        : new DnnDetectionFilterOptions(
            options.MinDnnConfidence > 0f && options.MinDnnConfidence <= 1f ? options.MinDnnConfidence : Default.MinConfidence,
            options.MinFaceWidthFraction > 0f && options.MinFaceWidthFraction < 1f ? options.MinFaceWidthFraction : Default.MinWidthFraction,
            options.MinFaceHeightFraction > 0f && options.MinFaceHeightFraction < 1f ? options.MinFaceHeightFraction : Default.MinHeightFraction,
            options.MinFaceAreaFraction > 0f && options.MinFaceAreaFraction < 1f ? options.MinFaceAreaFraction : Default.MinAreaFraction,
            options.MaxFaceTopFractionFront > 0f && options.MaxFaceTopFractionFront <= 1f ? options.MaxFaceTopFractionFront : Default.MaxYTopFractionFront,
            options.PortraitMaxAreaFraction > 0f && options.PortraitMaxAreaFraction < 1f ? options.PortraitMaxAreaFraction : Default.MaxAreaFraction);

    /// <summary>
    /// Baseline thresholds used both when no options are given and as the per-field fallback in
    /// From.
    /// </summary>
    public static DnnDetectionFilterOptions Default { get; } = new(
        MinConfidence: 0.50f,
        MinWidthFraction: 0.05f,
        MinHeightFraction: 0.05f,
        MinAreaFraction: 0.01f,
        MaxYTopFractionFront: 0.60f,
        MaxAreaFraction: 0.15f);
}
