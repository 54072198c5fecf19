using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Storage;

namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// Durable outbox for watch/ban mutations, backed by the
/// <c>cloud_watchban_outbox</c> table.
///
/// ## API surface
///
/// <list type="bullet">
/// <item><description><see cref="EnqueueAsync"/> — appends a row for a
/// watch/ban sync request that still has to be delivered.</description></item>
/// <item><description><see cref="ListAllPendingAsync"/> — diagnostic
/// for support / debugging. Returns the full queue without
/// touching attempt counters.</description></item>
/// <item><description><c>DrainBatchAsync</c> / <c>DeleteAsync</c> /
/// <c>MarkAttemptFailedAsync</c> — internal helpers for draining
/// the queue.</description></item>
/// </list>
///
/// ## Why opaque payload JSON
///
/// The payload is stored as a single JSON column rather than typed
/// columns, which keeps the outbox forward-compatible with new
/// <see cref="WatchBanSyncRequest"/> fields without an additional
/// migration.
/// </summary>
public sealed class SqliteWatchBanOutboxStore
{
    private readonly ISessionDatabase _database;
    private readonly ILogger<SqliteWatchBanOutboxStore> _logger;

    public SqliteWatchBanOutboxStore(ISessionDatabase database, ILogger<SqliteWatchBanOutboxStore> logger)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Append a row to the outbox. Idempotent only in the sense that
    /// repeated enqueues produce multiple rows; callers that need
    /// dedup MUST coalesce upstream. Single-row insert on a fresh
    /// <see cref="SqliteConnection"/> opened from the database.
    /// </summary>
    public async Task<long> EnqueueAsync(
        WatchBanListType listType,
        WatchBanSyncRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The list type is embedded in the payload and also stored in its own column, so readers
        // can use either without parsing the other.
        var payloadJson = JsonSerializer.Serialize(new WatchBanOutboxPayload(listType, request), PayloadJsonOptions);

        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Insert and last_insert_rowid() run on the same connection, which is required because the
        // rowid is per connection.
        cmd.CommandText = """
INSERT INTO cloud_watchban_outbox (list_type, payload_json, created_at_utc)
VALUES ($list_type, $payload, $created);
SELECT last_insert_rowid();
""";
        // Stored as the enum name, so renaming a WatchBanListType member changes what new rows
        // contain while old rows keep the former name.
        cmd.Parameters.AddWithValue("$list_type", listType.ToString());
        cmd.Parameters.AddWithValue("$payload", payloadJson);
        // Timestamps are stored as fixed-width "yyyy-MM-ddTHH:mm:ss.fffZ" text so that ORDER BY
        // created_at_utc sorts chronologically as plain strings; a different format would break
        // FIFO order.
        cmd.Parameters.AddWithValue("$created", FormatUtc(DateTime.UtcNow));
        // ExecuteScalarAsync returns the rowid as object; invariant culture keeps the conversion
        // independent of the host locale.
        var rowId = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false), System.Globalization.CultureInfo.InvariantCulture);

        _logger.LogDebug("Cloud watch/ban outbox row {RowId} enqueued ({ListType}, action={Action})", rowId, listType, request.Action);
        return rowId;
    }

    /// <summary>
    /// Diagnostic helper — return every queued row without mutating
    /// attempt counters.
    /// </summary>
    public async Task<IReadOnlyList<OutboxRow>> ListAllPendingAsync(CancellationToken ct)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT id, list_type, payload_json, created_at_utc, attempt_count
  FROM cloud_watchban_outbox
 ORDER BY created_at_utc ASC, id ASC;
""";
        var results = new List<OutboxRow>();
        using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            results.Add(new OutboxRow(
                Id: reader.GetInt64(0),
                ListType: reader.GetString(1),
                PayloadJson: reader.GetString(2),
                CreatedAtUtc: reader.GetString(3),
                AttemptCount: reader.GetInt32(4)));
        }
        return results;
    }

    /// <summary>
    /// Internal helper for draining the queue — load up to
    /// <paramref name="limit"/> rows in FIFO order.
    /// </summary>
    internal async Task<IReadOnlyList<OutboxRow>> DrainBatchAsync(int limit, CancellationToken ct)
    {
        // A zero or negative limit returns an empty list without opening a connection.
        if (limit <= 0) return Array.Empty<OutboxRow>();
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Same query as ListAllPendingAsync plus LIMIT; id breaks ties between rows created in the
        // same millisecond, keeping the order stable across drains.
        cmd.CommandText = """
SELECT id, list_type, payload_json, created_at_utc, attempt_count
  FROM cloud_watchban_outbox
 ORDER BY created_at_utc ASC, id ASC
 LIMIT $limit;
""";
        cmd.Parameters.AddWithValue("$limit", limit);
        // Capacity is sized to limit, so a very large limit preallocates even when few rows exist.
        var results = new List<OutboxRow>(limit);
        using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            results.Add(new OutboxRow(
                Id: reader.GetInt64(0),
                ListType: reader.GetString(1),
                PayloadJson: reader.GetString(2),
                CreatedAtUtc: reader.GetString(3),
                AttemptCount: reader.GetInt32(4)));
        }
        return results;
    }

    internal async Task DeleteAsync(long rowId, CancellationToken ct)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM cloud_watchban_outbox WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", rowId);
        // Deleting an id that no longer exists affects no rows and does not throw.
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    internal async Task MarkAttemptFailedAsync(long rowId, string? error, CancellationToken ct)
    {
        // Failures here are logged and swallowed, so a broken bookkeeping update never aborts the
        // drain; the row stays queued with its old attempt_count.
        try
        {
            using var connection = _database.OpenConnection();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = """
UPDATE cloud_watchban_outbox
   SET attempt_count = attempt_count + 1,
       last_attempt_utc = $now,
       last_error = $err
 WHERE id = $id;
""";
            cmd.Parameters.AddWithValue("$id", rowId);
            cmd.Parameters.AddWithValue("$now", FormatUtc(DateTime.UtcNow));
            // Empty or null errors are stored as NULL, not as an empty string; longer notes are
            // cut to 200 characters, e.g. a 350-character message keeps its first 200.
            cmd.Parameters.AddWithValue("$err", string.IsNullOrEmpty(error) ? DBNull.Value : Truncate(error, 200));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Updating attempt metadata for watch/ban outbox row {RowId} failed (non-fatal)", rowId);
        }
    }

    /// <summary>
    /// JSON options used to serialize the stored payload (camelCase).
    /// </summary>
    public static readonly JsonSerializerOptions PayloadJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Payload stored per row. The list type is embedded alongside the
    /// request so it can be read without inspecting the request body.
    /// </summary>
    public sealed record WatchBanOutboxPayload(
        WatchBanListType ListType,
        WatchBanSyncRequest Request);

    /// <summary>
    /// One row's worth of data, as returned by the drain and the
    /// diagnostic <see cref="ListAllPendingAsync"/>. Id is the
    /// row's primary key so callers can hold on to it across
    /// drain iterations.
    /// </summary>
    public sealed record OutboxRow(
        long Id,
        string ListType,
        string PayloadJson,
        string CreatedAtUtc,
        int AttemptCount);

    /// <summary>
    /// Format helper. Returns a UTC ISO-8601 string ending in
    /// <c>Z</c>; unspecified kinds are treated as UTC.
    /// </summary>
    internal static string FormatUtc(DateTime value)
        => (value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        }).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Cuts by UTF-16 code units, so a surrogate pair straddling position max can be split; strings
    /// at or under max come back unchanged.
    /// </summary>
    private static string Truncate(string s, int max)
        => s.Length > max ? s[..max] : s;
}
