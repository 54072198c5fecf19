namespace QuaroTro.Bridge.Edge.Core.Ocr.Telemetry;

/// <summary>
/// Per-scan OCR quality signal: which OCR implementation won, at what
/// confidence, against how much text. PII-free (jurisdiction, scanner family,
/// character counts and confidence only).
/// </summary>
public sealed record OcrQualitySample
{
    /// <summary>
    /// Optional so samples with no known jurisdiction still serialize; the store passes it through
    /// as the row's jurisdiction column.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("jurisdiction")]
    public string? Jurisdiction { get; init; }

    /// <summary>Generic scanner family, never an exact model.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("scanner_family")]
    public required string ScannerFamily { get; init; }

    /// <summary>
    /// True when the scan also read a barcode, giving a second source to compare OCR fields
    /// against.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("had_barcode")]
    public required bool HadBarcode { get; init; }

    /// <summary>Which OCR implementation actually won.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("selected_engine")]
    public required string SelectedEngine { get; init; }

    /// <summary>
    /// Channel of the selected engine observation. Optional so samples that
    /// omit the field still deserialize.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("selected_channel")]
    public string? SelectedChannel { get; init; }

    /// <summary>
    /// Every reader/engine combination that actually ran, not just the winner.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("engines")]
    public required IReadOnlyList<OcrEngineQuality> Engines { get; init; }

    /// <summary>What was recovered vs. kept, per field.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("field_recovery")]
    public required IReadOnlyDictionary<string, string> FieldRecovery { get; init; }

    /// <summary>
    /// Fields where the OCR value agreed with the comparison source.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("match_count")]
    public required int MatchCount { get; init; }

    /// <summary>
    /// Fields where the OCR value disagreed with the comparison source.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("mismatch_count")]
    public required int MismatchCount { get; init; }

    /// <summary>
    /// Fields that matched in content but differed only in formatting.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("format_diff_count")]
    public required int FormatDiffCount { get; init; }

    /// <summary>
    /// Fields the comparison could not be made for because one side had no value.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("unavailable_count")]
    public required int UnavailableCount { get; init; }

    /// <summary>When the scan's own OCR ran.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("recorded_at_utc")]
    public required string RecordedAtUtc { get; init; }
}

/// <summary>
/// One reader/engine combination's quality measurement from a single scan.
/// </summary>
public sealed record OcrEngineQuality
{
    /// <summary>
    /// Engine identifier as a string so new engines need no schema change.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("engine")]
    public required string Engine { get; init; }

    /// <summary>Reader/channel identity. Optional so older rows still deserialize.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("channel")]
    public string? Channel { get; init; }

    /// <summary>
    /// Confidence as reported by this engine; scales are not normalized across engines.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("confidence")]
    public required float Confidence { get; init; }

    /// <summary>
    /// Counts only, never the recognized text, which keeps the sample free of personal data.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("char_count")]
    public required int CharCount { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("word_count")]
    public required int WordCount { get; init; }

    /// <summary>How long this engine's own recognition took, in milliseconds.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("duration_ms")]
    public required long DurationMs { get; init; }

    /// <summary>True when this is the candidate whose values became the scan's emitted result.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("selected")]
    public required bool Selected { get; init; }
}
