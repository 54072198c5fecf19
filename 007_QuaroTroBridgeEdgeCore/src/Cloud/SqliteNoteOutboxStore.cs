using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Storage;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// SQLite-backed outbox for cloud note uploads. Each row represents a
/// single note POST that couldn't be pushed immediately.
/// The retry worker drains the table in CreatedAtUtc order and deletes
/// the row on success.
/// </summary>
public sealed class SqliteNoteOutboxStore : INoteSyncService
{
    private readonly ISessionDatabase _database;
    private readonly ILogger<SqliteNoteOutboxStore> _logger;

    public SqliteNoteOutboxStore(ISessionDatabase database, ILogger<SqliteNoteOutboxStore> logger)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Rejects a null entry and blank AnnotationKey or Body before opening a connection, so no
    /// half-valid row is ever written; other text fields may be null and are stored as SQL NULL.
    /// </summary>
    public async Task<long> EnqueueAsync(NoteOutboxEntry entry, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (string.IsNullOrWhiteSpace(entry.AnnotationKey))
        {
            throw new ArgumentException("AnnotationKey is required", nameof(entry));
        }
        if (string.IsNullOrWhiteSpace(entry.Body))
        {
            throw new ArgumentException("Body is required", nameof(entry));
        }

        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        // The insert and the rowid query run as one command on the same connection, so
        // last_insert_rowid() returns this insert's id and not another connection's.
        cmd.CommandText = """
            INSERT INTO cloud_note_outbox
                (annotation_key, id_number, first_name, last_name, dob, author, body, created_at_utc)
            VALUES
                ($key, $id, $first, $last, $dob, $author, $body, $created);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("$key", entry.AnnotationKey);
        cmd.Parameters.AddWithValue("$id", (object?)entry.IdNumber ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$first", (object?)entry.FirstName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$last", (object?)entry.LastName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$dob", (object?)entry.DateOfBirth ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$author", (object?)entry.Author ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$body", entry.Body);
        // CreatedAtUtc goes through FormatUtc so the drain query's ORDER BY on this text column
        // matches time order.
        cmd.Parameters.AddWithValue("$created", FormatUtc(entry.CreatedAtUtc));

        var scalar = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // SQLite hands the rowid back as a long; the Convert path covers any other boxed numeric
        // type without depending on the current culture.
        var rowId = scalar is long l ? l : Convert.ToInt64(scalar, System.Globalization.CultureInfo.InvariantCulture);
        _logger.LogDebug(
            "Cloud note outbox row {RowId} enqueued (annotation_key={KeyPrefix}..., body_len={BodyLen})",
            rowId,
            entry.AnnotationKey[..Math.Min(8, entry.AnnotationKey.Length)],
            entry.Body.Length);
        return rowId;
    }

    /// <summary>
    /// Drain query used by the retry worker. Returns up to <paramref name="limit"/>
    /// rows ordered by CreatedAtUtc (oldest first) so a long-running outage
    /// catches up roughly in enqueue order. Returns an empty list when the
    /// outbox is empty; never throws on empty.
    /// </summary>
    internal async Task<IReadOnlyList<OutboxRow>> DrainBatchAsync(int limit, CancellationToken ct)
    {
        // A zero or negative limit returns an empty list without touching the database, and it
        // also keeps the List capacity below from being negative.
        if (limit <= 0)
        {
            return Array.Empty<OutboxRow>();
        }
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT id, annotation_key, id_number, first_name, last_name, dob, author, body,
                   created_at_utc, attempt_count
              FROM cloud_note_outbox
             ORDER BY created_at_utc ASC, id ASC
             LIMIT $limit;
            """;
        cmd.Parameters.AddWithValue("$limit", limit);

        var results = new List<OutboxRow>(limit);
        using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            results.Add(new OutboxRow(
                Id: reader.GetInt64(0),
                AnnotationKey: reader.GetString(1),
                IdNumber: reader.IsDBNull(2) ? null : reader.GetString(2),
                FirstName: reader.IsDBNull(3) ? null : reader.GetString(3),
                LastName: reader.IsDBNull(4) ? null : reader.GetString(4),
                DateOfBirth: reader.IsDBNull(5) ? null : reader.GetString(5),
                Author: reader.IsDBNull(6) ? null : reader.GetString(6),
                Body: reader.GetString(7),
                CreatedAtUtc: reader.GetString(8),
                AttemptCount: reader.GetInt32(9)));
        }
        return results;
    }

    /// <summary>
    /// Delete a row after a successful upload. No-op if the row is already
    /// gone (defensive — concurrent drainer or manual purge).
    /// </summary>
    internal async Task DeleteAsync(long rowId, CancellationToken ct)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM cloud_note_outbox WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", rowId);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Best-effort metadata update after a drain failure. Swallows SQLite
    /// errors so a transient lock on the DB doesn't break the caller — the
    /// row will just be tried again on the next drain pass with stale
    /// metadata, which is fine for an audit trail.
    /// </summary>
    internal async Task MarkAttemptFailedAsync(long rowId, string? error, CancellationToken ct)
    {
        try
        {
            using var connection = _database.OpenConnection();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                UPDATE cloud_note_outbox
                   SET attempt_count = attempt_count + 1,
                       last_attempt_utc = $now,
                       last_error = $err
                 WHERE id = $id;
                """;
            cmd.Parameters.AddWithValue("$id", rowId);
            cmd.Parameters.AddWithValue("$now", FormatUtc(DateTime.UtcNow));
            // An empty or null error is stored as NULL; longer text is cut to its first 200
            // characters so one failure cannot bloat the row.
            cmd.Parameters.AddWithValue("$err", string.IsNullOrEmpty(error) ? DBNull.Value : Truncate(error, 200));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Updating attempt metadata for outbox row {RowId} failed (non-fatal)", rowId);
        }
    }

    /// <summary>
    /// Consistent UTC ISO-8601 format for persisted datetimes so dates
    /// sort lexicographically.
    /// </summary>
    internal static string FormatUtc(DateTime value)
    {
        // Unspecified kinds are taken as already UTC and are not converted; only Local values are
        // shifted.
        DateTime utc = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };
        // Fixed width with millisecond precision, e.g. 2:05:09.4 UTC on 3 Jan 2024 becomes
        // 2024-01-03T02:05:09.400Z.
        return utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Cuts by UTF-16 code units, so a surrogate pair at the boundary can be split.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];

    internal sealed record OutboxRow(
        long Id,
        string AnnotationKey,
        string? IdNumber,
        string? FirstName,
        string? LastName,
        string? DateOfBirth,
        string? Author,
        string Body,
        string CreatedAtUtc,
        int AttemptCount);
}
