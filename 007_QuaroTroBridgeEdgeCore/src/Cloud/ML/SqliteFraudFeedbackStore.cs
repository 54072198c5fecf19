using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud.ML;

/// <summary>
/// SQLite-backed upload queue for fraud-feedback channels.
/// <para>
/// One table — <c>fraud_feedback</c> — keyed by a <c>channel</c> tag
/// (e.g. <c>scoring_feedback</c>, <c>tamper_feedback</c>) plus an AUTOINCREMENT
/// primary key. The store hands out the unuploaded rows for this channel
/// as one JSON array and stamps them uploaded afterwards.
/// </para>
/// </summary>
public abstract class SqliteFraudFeedbackStore : IFraudFeedbackProducer
{
    /// <summary>
    /// Shared JSON options for the wire payload. Kept protected so subclasses
    /// that need richer serialization can ship their own.
    /// </summary>
    protected static readonly JsonSerializerOptions WireOptions = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false,
    };

    /// <summary>
    /// Each call opens and disposes its own connection from this database. The store therefore
    /// holds no connection between calls and shares none across threads.
    /// </summary>
    private readonly ISessionDatabase _database;
    private readonly ILogger _logger;

    /// <summary>SQL channel tag this store owns (e.g. <c>"scoring_feedback"</c>).</summary>
    protected abstract string ChannelTag { get; }

    /// <inheritdoc />
    public abstract FraudFeedbackChannel Channel { get; }

    /// <summary>
    /// <c>true</c> when this store drains an unbounded stream (per-scan rows).
    /// <c>false</c> when rows are display-cap-bounded and the cap IS the
    /// upload volume — in which case drain does NOT mark rows uploaded
    /// (the gallery still needs to display them) and the uploader is
    /// required to call <see cref="MarkUploaded"/> on 2xx so the queue
    /// doesn't accumulate without drain making any progress.
    /// </summary>
    protected virtual bool DrainClearsImmediately => false;

    /// <summary>
    /// Bookkeeping for <see cref="MarkUploaded"/>: the highest row id
    /// drained per channel tag on the most recent drain. The uploader
    /// is expected to call <see cref="MarkUploaded"/> immediately after
    /// a 2xx (no other writes interleave on the same channel), so a
    /// single per-channel slot is sufficient.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _lastDrainMaxId = new();

    /// <summary>
    /// Constructor used by the per-channel concrete subclasses. Subclasses
    /// inject the DB and logger, then call the protected helpers below
    /// from their interface implementations.
    /// </summary>
    protected SqliteFraudFeedbackStore(ISessionDatabase database, ILogger logger)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Subclass implementations of <c>Append</c> /
    /// <c>Add</c> (or whatever wire contract the channel uses) call
    /// this to enqueue a serialized row without each subclass owning its
    /// own connection plumbing. Failures are logged at warning level and
    /// swallowed — the side-channel store must never disrupt the parent
    /// scan path.
    /// </summary>
    protected void InsertRow(string payloadJson, string? jurisdiction, string capturedAtUtc)
    {
        // Argument checks sit outside the try, so an empty payload or timestamp throws to the
        // caller. This is the one insert failure that is not swallowed and logged.
        ArgumentException.ThrowIfNullOrEmpty(payloadJson);
        ArgumentException.ThrowIfNullOrEmpty(capturedAtUtc);
        try
        {
            using var connection = _database.OpenConnection();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = """
INSERT INTO fraud_feedback (channel, jurisdiction, payload_json, captured_at_utc)
VALUES ($channel, $jurisdiction, $payload_json, $captured_at_utc);
""";
            cmd.Parameters.AddWithValue("$channel", ChannelTag);
            cmd.Parameters.AddWithValue("$jurisdiction", (object?)jurisdiction ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$payload_json", payloadJson);
            cmd.Parameters.AddWithValue("$captured_at_utc", capturedAtUtc);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to insert fraud_feedback row for channel {Channel}", ChannelTag);
        }
    }

    /// <inheritdoc />
    public virtual string? DrainPendingJson(string lastUploadUtc, CancellationToken ct)
    {
        // Every failure except cancellation becomes a logged warning and a null return. The
        // uploader cannot tell a failed read from an empty queue.
        try
        {
            using var connection = _database.OpenConnection();
            using var cmd = connection.CreateCommand();
            // lastUploadUtc is not used as a filter: every unuploaded
            // row for the channel ships and the uploader decides.
            cmd.CommandText = """
SELECT id, payload_json
  FROM fraud_feedback
 WHERE channel = $channel
   AND uploaded_at_utc IS NULL
 ORDER BY captured_at_utc ASC, id ASC;
""";
            cmd.Parameters.AddWithValue("$channel", ChannelTag);

            // The array is built by hand from the stored text. It is only valid JSON if every
            // stored payload is a single JSON object, which the subclasses ensure by serializing a
            // record.
            var arrayBuilder = new StringBuilder();
            arrayBuilder.Append('[');
            var rowCount = 0;
            var maxId = 0L;
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Cancellation is checked per row. A cancel mid-read leaves the bookkeeping
                    // untouched and stamps nothing, so all rows stay pending for the next drain.
                    ct.ThrowIfCancellationRequested();
                    var id = reader.GetInt64(0);
                    var payload = reader.GetString(1);
                    if (rowCount > 0) arrayBuilder.Append(',');
                    // Payloads are already valid JSON objects — concat
                    // straight into the array, no re-parse / re-serialize.
                    arrayBuilder.Append(payload);
                    rowCount++;
                    // Ordering is by capture time first, so the last row read need not have the
                    // largest id. The running max is what StampUploaded uses as its cutoff.
                    if (id > maxId) maxId = id;
                }
            }

            // With no pending rows, the result is null, not "[]".
            if (rowCount == 0)
            {
                // Reset bookkeeping so a stale maxId from a previous
                // successful drain can't bleed into a later MarkUploaded
                // call when no rows have been pending.
                _lastDrainMaxId[ChannelTag] = 0L;
                return null;
            }

            arrayBuilder.Append(']');

            // Track maxId BEFORE either branch so MarkUploaded() below has
            // the value it needs in both cases.
            _lastDrainMaxId[ChannelTag] = maxId;

            // Clearing runs after the array is built and before the caller sees it. If the upload
            // then fails, these rows are still stamped and never sent again.
            if (DrainClearsImmediately)
            {
                // Unbounded streams — clear on drain. Uploader-
                // status decoupled from clear-status for these so a
                // perpetual-failure loop can't grow the queue forever.
                StampUploaded(connection, maxId, FormatNowUtc());
                // The slot is zeroed so a later MarkUploaded cannot stamp again with this drain's
                // id.
                _lastDrainMaxId[ChannelTag] = 0L;
            }

            return arrayBuilder.ToString();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to drain fraud_feedback rows for channel {Channel}",
                ChannelTag);
            return null;
        }
    }

    /// <inheritdoc />
    public virtual void MarkUploaded(string uploadedAtUtc, CancellationToken ct)
    {
        // The timestamp is stored as given. Only null or empty is rejected here, before any
        // bookkeeping is read.
        ArgumentException.ThrowIfNullOrEmpty(uploadedAtUtc);

        if (DrainClearsImmediately) return; // already cleared at drain

        // A zero slot means no drain since the last stamp, or an empty drain. Calling MarkUploaded
        // twice after one drain therefore stamps only once.
        if (!_lastDrainMaxId.TryGetValue(ChannelTag, out var maxId) || maxId <= 0L)
        {
            // No drain bookkeeping or no rows in the last drain — nothing
            // to stamp.
            return;
        }

        try
        {
            using var connection = _database.OpenConnection();
            StampUploaded(connection, maxId, uploadedAtUtc);
            // The slot is cleared only after a stamp succeeds. If the stamp fails and is logged,
            // the same maxId stays for the next call.
            _lastDrainMaxId[ChannelTag] = 0L;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to stamp uploaded_at_utc for channel {Channel} up to id {MaxId}",
                ChannelTag, maxId);
        }
    }

    /// <summary>Internal stamper called by drain (immediate) and MarkUploaded (deferred).</summary>
    private void StampUploaded(SqliteConnection connection, long maxId, string uploadedAtUtc)
    {
        // The id cutoff also stamps rows inserted after the drain whose ids are at most maxId.
        // With AUTOINCREMENT ids that only grow, rows inserted later get higher ids and stay
        // pending. The IS NULL test keeps the first upload time on rows already stamped.
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
UPDATE fraud_feedback
   SET uploaded_at_utc = $uploaded_at_utc
 WHERE channel = $channel
   AND id <= $max_id
   AND uploaded_at_utc IS NULL;
""";
        cmd.Parameters.AddWithValue("$uploaded_at_utc", uploadedAtUtc);
        cmd.Parameters.AddWithValue("$channel", ChannelTag);
        cmd.Parameters.AddWithValue("$max_id", maxId);
        cmd.ExecuteNonQuery();
    }

    private static string FormatNowUtc()
        => DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Format a <see cref="DateTime"/> as an ISO-8601 round-trip UTC string.
    /// Protected so subclasses can call it from their <c>Append</c> helpers
    /// without each rolling its own ToString.
    /// </summary>
    protected static string FormatUtc(DateTime value)
    {
        // Unspecified kind is taken as already UTC and relabelled, not converted. For example,
        // 14:00 Unspecified is written as 14:00Z no matter what the local offset is.
        var utc = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };
        return utc.ToString("O", CultureInfo.InvariantCulture);
    }
}
