using System.Text.Json.Serialization;

namespace QuaroTro.Bridge.Edge.Core.Cloud.ML;

/// <summary>
/// One observation of the local fraud pipeline's raw evidence outputs,
/// captured WITHOUT the operator's label. Side-channel data only —
/// never affects scan decisions or the operator UX. Paired with a
/// <see cref="OperatorVerdict"/> on the cloud side at training time.
/// </summary>
/// <remarks>
/// Privacy posture: no PII. <see cref="SessionId"/> is the locally
/// generated session GUID; <see cref="Features"/> is six floats in
/// [0,1]; <see cref="FraudScore"/> is in [0,30] under the current
/// additive scorer.
/// </remarks>
public sealed record ScoringCandidateSample
{
    /// <summary>
    /// Wire names are fixed by the JsonPropertyName attributes, so WireOptions leaving the naming
    /// policy null does not change them. The session id is the only join key with the operator
    /// verdict on the cloud side. Renaming a property here breaks that pairing and leaves earlier
    /// queued rows under the old name.
    /// </summary>
    [JsonPropertyName("session_id")]
    public required string SessionId { get; init; }

    /// <summary>
    /// Ordered per <see cref="FraudFeatures.FeatureNames"/>: liveness,
    /// signature, photo_quality, ocr_confidence, barcode_match,
    /// aamva_present. Suitable to pass straight through to
    /// <c>FraudFeatures.Build</c>.
    /// </summary>
    [JsonPropertyName("features")]
    public required double[] Features { get; init; }

    /// <summary>UTC ISO-8601.</summary>
    [JsonPropertyName("ts")]
    public required string Ts { get; init; }

    /// <summary>Per-state context, e.g. "AL", "CA". Null when the session never reached state resolution.</summary>
    [JsonPropertyName("jurisdiction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Jurisdiction { get; init; }

    /// <summary>v0.1 additive score the local pipeline computed. Range [0,30].</summary>
    [JsonPropertyName("fraud_score")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? FraudScore { get; init; }

    /// <summary>Reason codes the local pipeline attached, e.g. "VINYL_OVERLAY", "DUPLICATE_DOCUMENT".</summary>
    [JsonPropertyName("reasons")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Reasons { get; init; }
}
