namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
///     Uniform capped layout scale for the cashier window. At the design baseline the factor is exactly 1.0.
///     As the window grows the factor increases proportionally but never exceeds MaxFactor.
/// </summary>
public sealed class UiScaleOptions
{
    /// <summary>
    /// Binding section for layout scaling.
    /// </summary>
    public const string SectionName = "UiScale";

    /// <summary>Width (logical px) of the reference window the uniform scale is computed against. Default: 1366.</summary>
    public int DesignBaselineWidth { get; set; } = 1366;

    /// <summary>Height (logical px) of the reference window the uniform scale is computed against. Default: 768.</summary>
    public int DesignBaselineHeight { get; set; } = 768;

    /// <summary>Minimum supported width. Default: 1024.</summary>
    public int MinResolutionWidth { get; set; } = 1024;

    /// <summary>Minimum supported height. Default: 600.</summary>
    public int MinResolutionHeight { get; set; } = 600;

    /// <summary>
    ///     Ceiling on uniform growth. Default 1.0 = never exceed baseline size.
    /// </summary>
    public double MaxFactor { get; set; } = 1.0;

    /// <summary>
    ///     Master switch.
    /// </summary>
    public bool Enabled { get; set; } = true;
}
