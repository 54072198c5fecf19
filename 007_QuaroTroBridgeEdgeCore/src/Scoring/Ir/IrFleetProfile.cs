/*
 * Stores one fleet baseline as averages over SampleCount observations; the snake_case names match
 * both the cloud payload fields that the store reads and the file it persists.
 */
using System.Text.Json.Serialization;

namespace QuaroTro.Bridge.Edge.Core.Scoring.Ir;

/// <summary>
/// Aggregated populated-fleet IR profile for one scanner_family × jurisdiction.
/// </summary>
public sealed class IrFleetProfile
{
    [JsonPropertyName("sample_count")]
    public int SampleCount { get; set; }

    [JsonPropertyName("avg_consistency")]
    public double AvgConsistency { get; set; }

    [JsonPropertyName("avg_correlation")]
    public double AvgCorrelation { get; set; }

    [JsonPropertyName("avg_ir_mean")]
    public double AvgIrMean { get; set; }

    [JsonPropertyName("avg_ir_std")]
    public double AvgIrStd { get; set; }
}
