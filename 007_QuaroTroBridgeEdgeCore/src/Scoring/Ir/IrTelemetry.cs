/*
 * IrTelemetrySample carries one IR reading with snake_case wire names. SqliteIrTelemetryStore
 * serializes each sample and queues it through the base InsertRow, tagged with its jurisdiction
 * and a normalized UTC time. The overrides pick the channel, the tag and the drain setting that
 * the base store uses.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace QuaroTro.Bridge.Edge.Core.Scoring.Ir;

/// <summary>
/// One IR sensor-reliability observation for fleet-baseline training.
/// </summary>
public sealed record IrTelemetrySample
{
    /// <summary>
    /// Unlike the other members this one is not required, so it may be null when it reaches
    /// InsertRow.
    /// </summary>
    [JsonPropertyName("jurisdiction")]
    public string Jurisdiction { get; init; }

    [JsonPropertyName("scanner_family")]
    public required string ScannerFamily { get; init; }

    [JsonPropertyName("ir_present")]
    public required bool IrPresent { get; init; }

    [JsonPropertyName("ir_bytes")]
    public required int IrBytes { get; init; }

    [JsonPropertyName("vis_bytes")]
    public required int VisBytes { get; init; }

    [JsonPropertyName("consistency")]
    public required double Consistency { get; init; }

    [JsonPropertyName("correlation")]
    public required double Correlation { get; init; }

    [JsonPropertyName("ir_mean")]
    public required double IrMean { get; init; }

    [JsonPropertyName("ir_std")]
    public required double IrStd { get; init; }

    /// <summary>
    /// The property is named FindingCount but is serialized as dropout_findings.
    /// </summary>
    [JsonPropertyName("dropout_findings")]
    public required int FindingCount { get; init; }

    [JsonPropertyName("verdict")]
    public required string Verdict { get; init; }

    [JsonPropertyName("recorded_at_utc")]
    public required string RecordedAtUtc { get; init; }
}

/// <summary>
/// SQLite-backed IR telemetry queue (.telemetry.db) for cloud fleet-baseline upload.
/// </summary>
public sealed class SqliteIrTelemetryStore : SqliteFraudFeedbackStore, IIrTelemetrySink
{
    public SqliteIrTelemetryStore(ISessionDatabase database, ILogger<SqliteIrTelemetryStore> logger)
        : base(database, logger)
    {
    }

    public override FraudFeedbackChannel Channel => FraudFeedbackChannel.IrTelemetry;

    protected override string ChannelTag => "ir_telemetry";

    protected override bool DrainClearsImmediately => true;

    public void Add(IrTelemetrySample sample)
    {
        // A null sample is dropped without logging.
        if (sample == null)
        {
            return;
        }

        var json = JsonSerializer.Serialize(sample, WireOptions);
        // The JSON keeps the original RecordedAtUtc string; only the row timestamp is normalized.
        InsertRow(json, sample.Jurisdiction, NormalizeRecordedAt(sample.RecordedAtUtc));
    }

    /// <summary>
    /// A value with no offset is taken as UTC, and one with an offset is shifted; for example,
    /// +02:00 moves it back two hours. Unparsable or null input falls back to the current UTC time,
    /// so every row gets a timestamp.
    /// </summary>
    private static string NormalizeRecordedAt(string recordedAtUtc)
    {
        if (DateTime.TryParse(
                recordedAtUtc,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal |
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out var ts))
        {
            // SpecifyKind marks the value as UTC so that "O" prints the Z suffix.
            return DateTime.SpecifyKind(ts, DateTimeKind.Utc).ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        }

        return DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    }
}
