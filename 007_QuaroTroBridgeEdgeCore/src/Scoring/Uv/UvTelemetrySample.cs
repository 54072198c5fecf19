namespace QuaroTro.Bridge.Edge.Core.Scoring.Uv;

using System.Text.Json.Serialization;

/// <summary>
/// Immutable UV-channel measurement record, serialized into the JSONL
/// feedback queue and uploaded as telemetry.
///
/// Property NAMES are pinned to snake_case via JsonPropertyName so the
/// serialized form uses wire-correct property names regardless of the
/// caller-supplied JsonSerializerOptions.
///
/// Equality is the synthesized record equality, so a sample compares equal
/// after a JSONL round-trip (write -> read -> compare).
/// </summary>
public sealed record UvTelemetrySample
{
    /// <summary>ISO 3166-1 country iso2 from the network region.</summary>
    [JsonPropertyName("jurisdiction")]
    public string Jurisdiction { get; init; }

    /// <summary>Bucketed brand family.</summary>
    [JsonPropertyName("scanner_family")]
    public required string ScannerFamily { get; init; }

    /// <summary>
    /// Presence flag is separate from the byte counts, so a sample with no UV frame still carries a
    /// well-defined false rather than relying on a zero size.
    /// </summary>
    [JsonPropertyName("uv_present")]
    public required bool UvPresent { get; init; }

    [JsonPropertyName("uv_bytes")]
    public required int UvBytes { get; init; }

    [JsonPropertyName("vis_bytes")]
    public required int VisBytes { get; init; }

    /// <summary>
    /// PeakZone and NoiseFloor carry the brightest and dimmest zone means; their difference is the
    /// usable signal, e.g. 180 minus 40 gives 140.
    /// </summary>
    [JsonPropertyName("peak_zone")]
    public double PeakZone { get; init; }

    [JsonPropertyName("noise_floor")]
    public double NoiseFloor { get; init; }

    [JsonPropertyName("uv_mean")]
    public double UvMean { get; init; }

    [JsonPropertyName("std_dev")]
    public double StdDev { get; init; }

    [JsonPropertyName("bright_pixel_pct")]
    public double BrightPixelPct { get; init; }

    /// <summary>
    /// Counts zones above the brightness threshold, so it ranges from 0 to the nine entries of
    /// ZoneMeans.
    /// </summary>
    [JsonPropertyName("zones_with_content")]
    public int ZonesWithContent { get; init; }

    /// <summary>Per-zone mean intensity (length 9, row-major 3x3 grid).</summary>
    [JsonPropertyName("zone_means")]
    public IReadOnlyList<double> ZoneMeans { get; init; }

    /// <summary>
    /// Lets a reader tell real zero zone values apart from a sample where zone analysis never ran.
    /// </summary>
    [JsonPropertyName("zone_analysis_present")]
    public bool ZoneAnalysisPresent { get; init; }

    /// <summary>True when the gate had to fall back to the calibration baseline floor.</summary>
    [JsonPropertyName("baseline_downgrade")]
    public bool BaselineDowngrade { get; init; }

    /// <summary>"Pass" / "Inconclusive" / "Fail".</summary>
    [JsonPropertyName("live_verdict")]
    public string LiveVerdict { get; init; }

    /// <summary>ISO 8601 UTC.</summary>
    [JsonPropertyName("recorded_at_utc")]
    public required string RecordedAtUtc { get; init; }
}
