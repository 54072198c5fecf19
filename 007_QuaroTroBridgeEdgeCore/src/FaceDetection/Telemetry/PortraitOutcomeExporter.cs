/*
 * Reads every stored row tagged with the portrait outcome channel from the fraud_feedback table
 * and deserializes each JSON payload into a PortraitOutcomeSample. It filters each sample in
 * memory by an optional recorded-time window, then writes one CSV line per kept sample after a
 * fixed header. Rows with empty, malformed or null payloads are counted as skipped, while rows
 * outside the window are neither written nor counted. The caller owns the writer and gets back the
 * written and skipped counts.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Data.Sqlite;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection.Telemetry;

/// <summary>
/// Flattens the <c>portrait_outcome</c> channel into one CSV row per stored session sample.
/// </summary>
public sealed class PortraitOutcomeExporter
{
    /// <summary>
    /// The channel tag of the portrait outcome rows.
    /// </summary>
    public const string ChannelTag = "portrait_outcome";

    /// <summary>
    /// Header order; each data row in WriteCsv passes its values in this same order, so adding or
    /// moving a column means changing both places.
    /// </summary>
    private static readonly string[] Columns =
    [
        "recorded_at_utc", "session_id", "scanner_family", "jurisdiction",
        "portrait_present", "tier", "escalation_rung", "escalated", "from_back_channel",
        "face_ms", "model_mode", "screened_candidates", "refused_reason",
        "winner_area_fraction", "winner_skin_fraction",
        "nearest_miss_area_fraction", "nearest_miss_contrast", "nearest_miss_skin_fraction",
        "deepest_rung_attempted", "uploaded_at_utc"
    ];

    private readonly ISessionDatabase _database;

    public PortraitOutcomeExporter(ISessionDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    /// <param name="fromUtc">Inclusive lower bound on <c>recorded_at_utc</c>; null is unbounded.</param>
    /// <param name="toUtc">Inclusive upper bound on <c>recorded_at_utc</c>; null is unbounded.</param>
    public PortraitOutcomeExportResult WriteCsv(TextWriter writer, DateTime? fromUtc = null, DateTime? toUtc = null)
    {
        ArgumentNullException.ThrowIfNull(writer);

        // The header is written before the query runs, so a window that matches nothing still
        // yields a header-only CSV.
        writer.WriteLine(string.Join(',', Columns));

        var written = 0;
        var skipped = 0;

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Only the channel is filtered in SQL; the time window is applied per sample later because
        // its bounds refer to recorded_at_utc inside the payload, and rows come out in capture
        // order with id breaking ties, not in recorded order.
        command.CommandText =
            """
            SELECT payload_json, uploaded_at_utc
              FROM fraud_feedback
             WHERE channel = $channel
             ORDER BY captured_at_utc ASC, id ASC;
            """;
        command.Parameters.AddWithValue("$channel", ChannelTag);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Either column may be NULL; a NULL upload time becomes an empty last field.
            var payloadJson = reader.IsDBNull(0) ? null : reader.GetString(0);
            var uploadedAt = reader.IsDBNull(1) ? null : reader.GetString(1);

            if (string.IsNullOrWhiteSpace(payloadJson))
            {
                skipped++;
                continue;
            }

            PortraitOutcomeSample? sample;
            try
            {
                // Malformed JSON raises JsonException and is skipped; a payload that deserializes
                // to null is skipped just below.
                sample = JsonSerializer.Deserialize<PortraitOutcomeSample>(payloadJson);
            }
            catch (JsonException)
            {
                skipped++;
                continue;
            }

            if (sample is null)
            {
                skipped++;
                continue;
            }

            // Samples outside the window are dropped without touching the skipped count, so
            // Skipped only reports unreadable rows.
            if (!InWindow(sample.RecordedAtUtc, fromUtc, toUtc))
            {
                continue;
            }

            // Numbers use the invariant culture so the decimal separator is always a dot and never
            // collides with the comma delimiter; precision differs per column, e.g. FaceMs 12.345
            // becomes 12.3 and an area fraction 0.0579 becomes 0.05790.
            writer.WriteLine(string.Join(',',
                Csv(sample.RecordedAtUtc),
                Csv(sample.SessionId),
                Csv(sample.ScannerFamily),
                Csv(sample.Jurisdiction),
                Csv(sample.PortraitPresent),
                Csv(sample.Tier),
                Csv(sample.EscalationRung),
                Csv(sample.Escalated),
                Csv(sample.FromBackChannel),
                Csv(sample.FaceMs.ToString("F1", CultureInfo.InvariantCulture)),
                Csv(sample.ModelMode),
                Csv(sample.ScreenedCandidates.ToString(CultureInfo.InvariantCulture)),
                Csv(sample.RefusedReason),
                Csv(sample.WinnerAreaFraction.ToString("F5", CultureInfo.InvariantCulture)),
                Csv(sample.WinnerSkinFraction.ToString("F3", CultureInfo.InvariantCulture)),
                Csv(sample.NearestMissAreaFraction.ToString("F5", CultureInfo.InvariantCulture)),
                Csv(sample.NearestMissContrast.ToString("F4", CultureInfo.InvariantCulture)),
                Csv(sample.NearestMissSkinFraction.ToString("F3", CultureInfo.InvariantCulture)),
                Csv(sample.DeepestRungAttempted),
                Csv(uploadedAt)));
            written++;
        }

        return new PortraitOutcomeExportResult(written, skipped);
    }

    private static bool InWindow(string recordedAtUtc, DateTime? fromUtc, DateTime? toUtc)
    {
        // With no bounds no parsing is done, so every timestamp passes.
        if (fromUtc is null && toUtc is null)
        {
            return true;
        }

        // A timestamp without an offset is read as UTC and one with an offset is converted to UTC
        // before it is compared with the bounds.
        if (!DateTime.TryParse(recordedAtUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var recorded))
        {
            // GOTCHA: an unparseable timestamp is exported rather than dropped — a bound we cannot evaluate must
            // not be allowed to silently lose data.
            return true;
        }

        // Both bounds are inclusive: a recorded time equal to fromUtc or toUtc is kept.
        if (fromUtc is { } from && recorded < from)
        {
            return false;
        }

        if (toUtc is { } to && recorded > to)
        {
            return false;
        }

        return true;
    }

    private static string Csv(bool value) => value ? "true" : "false";

    /// <summary>
    /// Uses the usual CSV quoting: a value containing a comma, quote or line break is wrapped in
    /// quotes with inner quotes doubled, so a"b becomes "a""b"; null and empty both become an empty
    /// field and cannot be told apart.
    /// </summary>
    private static string Csv(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        if (value.IndexOfAny([',', '"', '\r', '\n']) < 0)
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}

/// <summary>
/// Written counts data rows without the header; Skipped counts rows whose payload was empty,
/// malformed or null.
/// </summary>
public readonly record struct PortraitOutcomeExportResult(int Written, int Skipped);
