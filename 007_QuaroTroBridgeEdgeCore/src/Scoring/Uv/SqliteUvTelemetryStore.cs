/*
 * Queues UV telemetry samples in the shared SQLite feedback store under the "uv_telemetry" channel
 * tag. Add serializes each sample to JSON and inserts a row with its jurisdiction and a UTC
 * timestamp normalized by ParseRecordedAt.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using QuaroTro.Bridge.Edge.Core.Storage;

namespace QuaroTro.Bridge.Edge.Core.Scoring.Uv;

/// <summary>
/// SQLite-backed UV telemetry queue. Thin wrapper over the shared
/// <see cref="SqliteFraudFeedbackStore"/> implementation.
/// <para>
/// Clears pending events on successful drain.
/// </para>
/// </summary>
public sealed class SqliteUvTelemetryStore : SqliteFraudFeedbackStore, IUvTelemetrySink
{
    public SqliteUvTelemetryStore(
        ISessionDatabase database,
        ILogger<SqliteUvTelemetryStore> logger)
        : base(database, logger)
    {
    }

    public override FraudFeedbackChannel Channel => FraudFeedbackChannel.UvTelemetry;

    protected override string ChannelTag => "uv_telemetry";

    protected override bool DrainClearsImmediately => true;

    /// <summary>Persists a UV sample for the next telemetry sync.</summary>
    public void Add(UvTelemetrySample sample)
    {
        // Null samples are dropped without inserting anything.
        if (sample is null)
            return;

        var payloadJson = System.Text.Json.JsonSerializer.Serialize(sample, WireOptions);
        InsertRow(payloadJson, sample.Jurisdiction, ParseRecordedAt(sample.RecordedAtUtc));
    }

    private static string ParseRecordedAt(string recordedAtUtc)
    {
        // AssumeUniversal treats a string with no offset as UTC, and AdjustToUniversal converts
        // one with an offset, so 12:00+02:00 becomes 10:00.
        if (DateTime.TryParse(
                recordedAtUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed))
        {
            // The "O" round-trip format with a UTC kind produces an ISO 8601 string ending in Z.
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc).ToString("O", CultureInfo.InvariantCulture);
        }

        // A null or unparseable timestamp falls back to the current time, so the row is still
        // stored.
        return DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
    }
}
