/*
 * Stores OCR quality samples through the base outbox store. The overrides select the OCR quality
 * channel and tag, and Add serializes each sample with the inherited wire options. It then inserts
 * the JSON with the sample's jurisdiction and a normalized UTC timestamp.
 */
using System.Globalization;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Ocr.Telemetry;

/// <summary>
/// <see cref="IOcrQualitySink"/> implementation — a <see cref="SqliteFraudFeedbackStore"/>
/// subclass that reuses the same outbox pipeline under the OCR quality channel.
/// Drained rows are cleared immediately.
/// </summary>
public sealed class SqliteOcrQualityStore : SqliteFraudFeedbackStore, IOcrQualitySink
{
    public SqliteOcrQualityStore(ISessionDatabase database, ILogger<SqliteOcrQualityStore> logger)
        : base(database, logger)
    {
    }

    public override FraudFeedbackChannel Channel => FraudFeedbackChannel.OcrQuality;
    protected override string ChannelTag => "ocr_quality";
    protected override bool DrainClearsImmediately => true;

    public void Add(OcrQualitySample sample)
    {
        // A null sample is ignored without error, and no row is written.
        if (sample == null) return;
        string envelope = System.Text.Json.JsonSerializer.Serialize(sample, WireOptions);
        InsertRow(envelope, sample.Jurisdiction, NormalizeRecordedAt(sample.RecordedAtUtc));
    }

    private static string NormalizeRecordedAt(string recordedAtUtc)
    {
        // Text without an offset is read as UTC. Text with an offset such as +02:00 is shifted
        // into UTC.
        if (DateTime.TryParse(recordedAtUtc, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsed))
        {
            // Marking the kind as Utc makes the round-trip "O" format end in Z rather than a local
            // offset.
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc).ToString("O", CultureInfo.InvariantCulture);
        }
        // Null or unparseable text falls back to the current UTC time, so every inserted row gets
        // a timestamp.
        return DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
    }
}
