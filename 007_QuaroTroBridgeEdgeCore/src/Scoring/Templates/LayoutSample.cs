/*
 * Holds one scanned document's layout signature as a record whose properties must all be set at
 * creation. TemplateSampleExtractor fills it from a front image, LayoutSampleLearner passes it on,
 * and SqliteLayoutSampleStore serializes it to JSON keyed by Jurisdiction and CapturedAtUtc. Each
 * JsonPropertyName pins the wire name to the property name, so a serializer naming policy cannot
 * rename it.
 */
using System;
using System.Text.Json.Serialization;

namespace QuaroTro.Bridge.Edge.Core.Scoring.Templates;

// ── Layout Sample ───────────────────────────────────────────────────────────
/// <summary>
/// Layout signature of a scanned document, captured after an automatically accepted decision
/// and stored locally for upload.
/// </summary>
public sealed record LayoutSample
{
    [JsonPropertyName("Jurisdiction")]
    public required string Jurisdiction { get; init; }

    [JsonPropertyName("Orientation")]
    public required string Orientation { get; init; }

    [JsonPropertyName("AspectRatio")]
    public required double AspectRatio { get; init; }

    /// <summary>
    /// Four values, ordered top-left, top-right, bottom-left, bottom-right, as the extractor builds
    /// them.
    /// </summary>
    [JsonPropertyName("EdgeDensityByQuadrant")]
    public required double[] EdgeDensityByQuadrant { get; init; }

    [JsonPropertyName("BrightnessByQuadrant")]
    public required double[] BrightnessByQuadrant { get; init; }

    [JsonPropertyName("PhotoRegionVariance")]
    public required double PhotoRegionVariance { get; init; }

    [JsonPropertyName("TextRegionVariance")]
    public required double TextRegionVariance { get; init; }

    /// <summary>
    /// The extractor always converts this to UTC before storing it.
    /// </summary>
    [JsonPropertyName("CapturedAtUtc")]
    public required DateTime CapturedAtUtc { get; init; }
}
