using System.Text.Json.Serialization;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection.Telemetry;

/// <summary>
/// One local detector-portrait OUTCOME record.
///
/// <para>Every field is a detector mechanism scalar or an enumerated tag: no
/// pixel, no encoded image, no document field, no account id and no free text.
/// <see cref="Jurisdiction"/> is an enumerated selector, never a free-text locus.</para>
/// </summary>
public sealed record PortraitOutcomeSample
{
    /// <summary>One ordinary detection session — the pairing/join key minted by the edge.</summary>
    [JsonPropertyName("session_id")]
    public required string SessionId { get; init; }

    /// <summary>
    /// The detector's reporting bucket (<c>GenericVisionFallback</c> /
    /// <c>PDF417Barcode</c> / <c>Passport</c> / …).
    /// </summary>
    [JsonPropertyName("scanner_family")]
    public required string ScannerFamily { get; init; }

    /// <summary>
    /// Enumerated jurisdiction selector (never a free-text <c>County:</c> locus),
    /// or null when none applies.
    /// </summary>
    [JsonPropertyName("jurisdiction")]
    public string? Jurisdiction { get; init; }

    /// <summary>Whether a portrait component was localized on the image (mechanism state; prevalence numerator).</summary>
    [JsonPropertyName("portrait_present")]
    public required bool PortraitPresent { get; init; }

    /// <summary>
    /// The accepted tier tag (for example "model_b" / "small_model" / "handcrafted" /
    /// "face_located" / "configured"), or <c>none</c> when no portrait was accepted.
    /// </summary>
    [JsonPropertyName("tier")]
    public required string Tier { get; init; }

    /// <summary>
    /// Optional fixed-vocabulary escalation rung tag; omitted from the wire when null.
    /// </summary>
    [JsonPropertyName("escalation_rung")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EscalationRung { get; init; }

    /// <summary>Whether the detector escalated past its regular tiers for this frame.</summary>
    [JsonPropertyName("escalated")]
    public required bool Escalated { get; init; }

    /// <summary>
    /// Whether this result's pixel source was the back-channel frame.
    /// </summary>
    [JsonPropertyName("from_back_channel")]
    public required bool FromBackChannel { get; init; }

    /// <summary>Face-path wall time for this frame, milliseconds (latency).</summary>
    [JsonPropertyName("face_ms")]
    public required double FaceMs { get; init; }

    /// <summary>Which face models ran (e.g. "scrfd+arcface", "classical") — label set.</summary>
    [JsonPropertyName("model_mode")]
    public string? ModelMode { get; init; }

    /// <summary>ScreenForGuide candidates examined this frame (bounded count).</summary>
    [JsonPropertyName("screened_candidates")]
    public int ScreenedCandidates { get; init; }

    /// <summary>
    /// The returned no-portrait explanation from a fixed vocabulary (for example
    /// no_face / face_zero_area / …); omitted from the wire when null.
    /// </summary>
    [JsonPropertyName("refused_reason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RefusedReason { get; init; }

    /// <summary>
    /// Winner portrait-component area as a fraction of the image.
    /// </summary>
    [JsonPropertyName("winner_area_fraction")]
    public double WinnerAreaFraction { get; init; }

    /// <summary>
    /// Winner portrait-component skin fraction.
    /// </summary>
    [JsonPropertyName("winner_skin_fraction")]
    public double WinnerSkinFraction { get; init; }

    /// <summary>
    /// Area fraction of the nearest-miss candidate.
    /// </summary>
    [JsonPropertyName("nearest_miss_area_fraction")]
    public double NearestMissAreaFraction { get; init; }

    /// <summary>
    /// Contrast of the nearest-miss candidate.
    /// </summary>
    [JsonPropertyName("nearest_miss_contrast")]
    public double NearestMissContrast {
        // Defaults to 0 when no nearest-miss candidate existed, which the wire cannot tell apart
        // from a measured zero contrast.
        get; init;

    }

    /// <summary>
    /// Skin fraction of the nearest-miss candidate.
    /// </summary>
    [JsonPropertyName("nearest_miss_skin_fraction")]
    public double NearestMissSkinFraction {
        // Like the other nearest-miss values, this is written even when unset, so 0 also stands
        // for no candidate.
        get; init;

    }

    /// <summary>
    /// The deepest rung the detector attempted, as a fixed-vocabulary tag;
    /// omitted from the wire when null.
    /// </summary>
    [JsonPropertyName("deepest_rung_attempted")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DeepestRungAttempted {
        // When null the property is left out of the JSON entirely rather than written as null, so
        // readers must treat a missing key as unknown.
        get; init;

    }

    /// <summary>Wall-clock instant the row was recorded (UTC, ISO-8601).</summary>
    [JsonPropertyName("recorded_at_utc")]
    public required string RecordedAtUtc { get; init; }
}
