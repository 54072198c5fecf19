namespace QuaroTro.Bridge.Edge.Core.Scoring.Uv;

/// <summary>
/// Per-frame zone-map measurement consumed by the UV liveness gate.
/// </summary>
public sealed record UvZoneMeasurement
{
    /// <summary>Mean intensity of the brightest 3x3 zone (peak signal).</summary>
    public required double PeakZoneMean { get; init; }

    /// <summary>Mean intensity of the dimmest 3x3 zone (noise floor).</summary>
    public required double NoiseFloorZoneMean { get; init; }

    /// <summary>Whole-frame mean intensity.</summary>
    public required double Mean { get; init; }

    /// <summary>Whole-frame standard deviation, for SNR diagnostics.</summary>
    public required double StdDev { get; init; }

    /// <summary>Percentage of pixels above the analyzer's brightness threshold.</summary>
    public required double BrightPixelPercent { get; init; }

    /// <summary>Count of zones whose mean exceeds the brightness threshold.</summary>
    public required int ZonesWithContent { get; init; }

    /// <summary>
    /// 9 zone means in row-major order (index 0 = top-left, index 4 = center,
    /// index 8 = bottom-right).
    /// </summary>
    public required IReadOnlyList<double> ZoneMeans { get; init; }

    /// <summary>
    /// True if this measurement had to fall back to the calibration baseline
    /// floor.
    /// </summary>
    public bool BaselineDowngrade { get; init; }
}
