/*
 * Stores profile rows in a SQLite `profiles` table and reads them back. Each call opens and
 * disposes its own connection from the injected session database. Upserts and deletes run one
 * reused command per item inside a single transaction, so a batch commits whole or rolls back.
 * Reads share one column list and pass each row to MapRow, which builds the ProfileRow. Timestamps
 * are written as text by SessionIndexWriter.FormatUtc. Cancellation is rethrown, while other
 * failures are logged and swallowed, giving a no-op, 0, null or a partial list.
 */
using System.Globalization;
using QuaroTro.Bridge.Edge.Core.Cloud;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Storage;

/// <summary>
/// Holds only its two dependencies and keeps no connection between calls, so methods need no
/// particular call order.
/// </summary>
public sealed class SqliteProfileStore : IProfileStore
{
    private readonly ISessionDatabase _database;
    private readonly ILogger<SqliteProfileStore> _logger;

    public SqliteProfileStore(ISessionDatabase database, ILogger<SqliteProfileStore> logger)
    {
        // The database is required; the logger is not checked, and every log call uses ?. so a
        // null logger only silences logging.
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _logger = logger;
    }

    public Task UpsertAsync(ProfileRow row, DateTime syncedAtUtc, CancellationToken ct)
    {
        // Wrapping one row in a one-element array makes it share the batch path's transaction,
        // parameter mapping and error handling.
        return UpsertManyAsync(new[] { row }, syncedAtUtc, ct);
    }

    public async Task UpsertManyAsync(
        IReadOnlyList<ProfileRow> rows,
        DateTime syncedAtUtc,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // An empty batch returns before any connection or transaction is opened.
        if (rows.Count == 0)
        {
            return;
        }

        try
        {
            using var connection = _database.OpenConnection();
            // If the commit below is never reached, disposing the transaction rolls back every row
            // already executed in this batch.
            using var tx = (SqliteTransaction)await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
            using var cmd = connection.CreateCommand();
            // Microsoft.Data.Sqlite requires a command on a connection with a pending transaction
            // to be bound to that transaction explicitly.
            cmd.Transaction = tx;
            // SQLite's ON CONFLICT needs a unique or primary key on profile_id. On conflict every
            // column is overwritten with the incoming value, including NULLs, so a row with a null
            // name clears a stored name instead of keeping it.
            cmd.CommandText = @"
INSERT INTO profiles (
    profile_id, first_name, last_name, date_of_birth,
    preferred_id_number, preferred_id_state,
    last_seen_utc, last_seen_serial, last_seen_station, synced_at_utc,
    profile_verified
) VALUES (
    $profile_id, $first_name, $last_name, $date_of_birth,
    $preferred_id_number, $preferred_id_state,
    $last_seen_utc, $last_seen_serial, $last_seen_station, $synced_at_utc,
    $profile_verified
)
ON CONFLICT(profile_id) DO UPDATE SET
    first_name          = excluded.first_name,
    last_name           = excluded.last_name,
    date_of_birth       = excluded.date_of_birth,
    preferred_id_number = excluded.preferred_id_number,
    preferred_id_state  = excluded.preferred_id_state,
    last_seen_utc       = excluded.last_seen_utc,
    last_seen_serial    = excluded.last_seen_serial,
    last_seen_station   = excluded.last_seen_station,
    synced_at_utc       = excluded.synced_at_utc,
    profile_verified    = excluded.profile_verified;";

            // Parameters are declared once with fixed types and reused, with only their values
            // replaced for each row.
            cmd.Parameters.Add("$profile_id", SqliteType.Integer);
            cmd.Parameters.Add("$first_name", SqliteType.Text);
            cmd.Parameters.Add("$last_name", SqliteType.Text);
            cmd.Parameters.Add("$date_of_birth", SqliteType.Text);
            cmd.Parameters.Add("$preferred_id_number", SqliteType.Text);
            cmd.Parameters.Add("$preferred_id_state", SqliteType.Text);
            cmd.Parameters.Add("$last_seen_utc", SqliteType.Text);
            cmd.Parameters.Add("$last_seen_serial", SqliteType.Text);
            cmd.Parameters.Add("$last_seen_station", SqliteType.Text);
            cmd.Parameters.Add("$synced_at_utc", SqliteType.Text);
            cmd.Parameters.Add("$profile_verified", SqliteType.Integer);

            // Formatted once, so every row in the batch gets the same synced_at_utc text.
            var syncedText = SessionIndexWriter.FormatUtc(syncedAtUtc);

            foreach (var row in rows)
            {
                // Checked per row; cancelling mid-batch throws past the commit, so the rows
                // executed so far roll back.
                ct.ThrowIfCancellationRequested();
                cmd.Parameters["$profile_id"].Value = row.ProfileId;
                // Null references become DBNull.Value so the column is stored as SQL NULL.
                cmd.Parameters["$first_name"].Value = (object?)row.FirstName ?? DBNull.Value;
                cmd.Parameters["$last_name"].Value = (object?)row.LastName ?? DBNull.Value;
                // Stored as invariant ISO text, e.g. 7 March 1990 becomes "1990-03-07", which
                // MapRow parses back.
                cmd.Parameters["$date_of_birth"].Value = row.DateOfBirth.HasValue
                    ? row.DateOfBirth.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : DBNull.Value;
                cmd.Parameters["$preferred_id_number"].Value = (object?)row.PreferredIdNumber ?? DBNull.Value;
                cmd.Parameters["$preferred_id_state"].Value = (object?)row.PreferredIdState ?? DBNull.Value;
                cmd.Parameters["$last_seen_utc"].Value = row.LastSeenUtc.HasValue
                    ? SessionIndexWriter.FormatUtc(row.LastSeenUtc.Value)
                    : DBNull.Value;
                cmd.Parameters["$last_seen_serial"].Value = (object?)row.LastSeenSerial ?? DBNull.Value;
                cmd.Parameters["$last_seen_station"].Value = (object?)row.LastSeenStation ?? DBNull.Value;
                cmd.Parameters["$synced_at_utc"].Value = syncedText;
                // The three-state flag maps to NULL, 1 or 0; MapRow reads any non-zero value as
                // true.
                cmd.Parameters["$profile_verified"].Value = row.ProfileVerified switch
                {
                    null => DBNull.Value,
                    true => 1,
                    false => 0
                };
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller, unlike other errors.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and swallowed, so the caller sees a completed task even
            // though nothing was committed.
            _logger?.LogWarning(ex, "Failed to upsert {Count} profiles", rows.Count);
        }
    }

    public async Task DeleteAsync(
        IReadOnlyCollection<long> profileIds,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(profileIds);
        if (profileIds.Count == 0)
        {
            return;
        }

        try
        {
            using var connection = _database.OpenConnection();
            using var tx = (SqliteTransaction)await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
            using var cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            // One statement per id in one transaction; ids that are absent or repeated delete
            // nothing and raise no error.
            cmd.CommandText = "DELETE FROM profiles WHERE profile_id = $profile_id;";
            cmd.Parameters.Add("$profile_id", SqliteType.Integer);

            foreach (var id in profileIds)
            {
                ct.ThrowIfCancellationRequested();
                cmd.Parameters["$profile_id"].Value = id;
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to delete {Count} profiles", profileIds.Count);
        }
    }

    public async Task<int> DeleteStaleAsync(DateTime cutoffUtc, CancellationToken ct)
    {
        try
        {
            using var connection = _database.OpenConnection();
            using var cmd = connection.CreateCommand();
            // COALESCE uses last_seen_utc when present and otherwise synced_at_utc. A row with
            // both NULL compares as NULL and is never deleted. The comparison is between text
            // values, so it follows time order only as far as FormatUtc's output sorts the same
            // way.
            cmd.CommandText = @"
DELETE FROM profiles
 WHERE COALESCE(last_seen_utc, synced_at_utc) < $cutoff;";
            cmd.Parameters.AddWithValue("$cutoff", SessionIndexWriter.FormatUtc(cutoffUtc));
            // ExecuteNonQueryAsync gives the number of rows deleted, which is logged only when
            // non-zero and returned.
            var removed = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            if (removed > 0)
            {
                _logger?.LogInformation(
                    "Retention trimmed {Count} stale profile row(s)",
                    removed);
            }
            return removed;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to trim stale profiles");
            // A failure returns 0, which callers cannot tell apart from nothing being stale.
            return 0;
        }
    }

    public async Task<int> CountAsync(CancellationToken ct)
    {
        try
        {
            using var connection = _database.OpenConnection();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM profiles;";
            var raw = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // SQLite returns COUNT(*) as a long, which is narrowed to int; the int and fallback
            // arms cover other result shapes, and anything else counts as 0.
            return raw switch
            {
                long l => (int)l,
                int i => i,
                _ => 0
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Logged at Debug, a lower level than the write failures.
            _logger?.LogDebug(ex, "Profile count query failed");
            return 0;
        }
    }

    public async Task<IReadOnlyList<ProfileRow>> GetRecentAsync(int limit, CancellationToken ct)
    {
        // A limit of zero or less returns an empty list without touching the database.
        if (limit <= 0)
        {
            return Array.Empty<ProfileRow>();
        }

        var results = new List<ProfileRow>();
        try
        {
            using var connection = _database.OpenConnection();
            using var cmd = connection.CreateCommand();
            // Most recently seen rows come first and never-seen rows last; equal times are ordered
            // by the higher profile_id first.
            cmd.CommandText = @"
SELECT profile_id, first_name, last_name, date_of_birth,
       preferred_id_number, preferred_id_state,
       last_seen_utc, last_seen_serial, last_seen_station, profile_verified
FROM profiles
ORDER BY last_seen_utc DESC NULLS LAST, profile_id DESC
LIMIT $limit;";
            cmd.Parameters.AddWithValue("$limit", limit);

            using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                results.Add(MapRow(reader));
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Rows read before the failure stay in results and are still returned, so a partial
            // list is possible.
            _logger?.LogWarning(ex, "Failed to read recent profiles");
        }

        return results;
    }

    public async Task<ProfileRow?> GetByIdAsync(long profileId, CancellationToken ct)
    {
        try
        {
            using var connection = _database.OpenConnection();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
SELECT profile_id, first_name, last_name, date_of_birth,
       preferred_id_number, preferred_id_state,
       last_seen_utc, last_seen_serial, last_seen_station, profile_verified
FROM profiles
WHERE profile_id = $profile_id
LIMIT 1;";
            cmd.Parameters.AddWithValue("$profile_id", profileId);

            using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (!await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                // Null means both "no such profile" and, through the catch below, "query failed".
                return null;
            }

            return MapRow(reader);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "GetByIdAsync({ProfileId}) failed", profileId);
            return null;
        }
    }

    public async Task<ProfileRow?> GetByPreferredIdNumberAsync(string idNumber, CancellationToken ct)
    {
        // Null, empty or whitespace-only input returns null without a query.
        if (string.IsNullOrWhiteSpace(idNumber))
        {
            return null;
        }

        try
        {
            using var connection = _database.OpenConnection();
            using var cmd = connection.CreateCommand();
            // Several profiles can share a number; the ordering returns the most recently seen
            // one, e.g. ids 5 and 9 with equal last_seen_utc yield 9.
            cmd.CommandText = @"
SELECT profile_id, first_name, last_name, date_of_birth,
       preferred_id_number, preferred_id_state,
       last_seen_utc, last_seen_serial, last_seen_station, profile_verified
FROM profiles
WHERE preferred_id_number = $preferred_id_number
ORDER BY last_seen_utc DESC NULLS LAST, profile_id DESC
LIMIT 1;";
            // Only the argument is trimmed: " A123 " is looked up as "A123", but upserts store
            // numbers as given, so a stored value with spaces would not match.
            cmd.Parameters.AddWithValue("$preferred_id_number", idNumber.Trim());

            using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (!await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                return null;
            }

            return MapRow(reader);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "GetByPreferredIdNumberAsync failed");
            return null;
        }
    }

    public async Task SetVerifiedAsync(long profileId, bool verified, CancellationToken ct)
    {
        try
        {
            using var connection = _database.OpenConnection();
            using var cmd = connection.CreateCommand();
            // Changes only the flag and the sync time. An unknown id updates zero rows silently.
            // The fresh synced_at_utc also keeps a never-seen profile out of DeleteStaleAsync's
            // next cutoff.
            cmd.CommandText = @"
UPDATE profiles
   SET profile_verified = $profile_verified,
       synced_at_utc = $synced_at_utc
 WHERE profile_id = $profile_id;";
            cmd.Parameters.AddWithValue("$profile_verified", verified ? 1 : 0);
            cmd.Parameters.AddWithValue(
                "$synced_at_utc",
                SessionIndexWriter.FormatUtc(DateTime.UtcNow));
            cmd.Parameters.AddWithValue("$profile_id", profileId);

            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(
                ex,
                "SetVerifiedAsync failed for profile {ProfileId}",
                profileId);
        }
    }

    /// <summary>
    /// Reads by position, so indexes 0 to 9 must match the column order of the three SELECT
    /// statements.
    /// </summary>
    private static ProfileRow MapRow(SqliteDataReader reader)
    {
        var id = reader.GetInt64(0);
        var first = reader.IsDBNull(1) ? null : reader.GetString(1);
        var last = reader.IsDBNull(2) ? null : reader.GetString(2);

        DateOnly? dob = null;
        // An unparseable or NULL date of birth leaves dob null instead of failing the row.
        if (!reader.IsDBNull(3)
            && DateOnly.TryParse(
                reader.GetString(3),
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsedDob))
        {
            dob = parsedDob;
        }

        var number = reader.IsDBNull(4) ? null : reader.GetString(4);
        var state = reader.IsDBNull(5) ? null : reader.GetString(5);

        DateTime? lastSeenUtc = null;
        // Text without an offset is taken as UTC, and text with one is converted to UTC.
        if (!reader.IsDBNull(6)
            && DateTime.TryParse(
                reader.GetString(6),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsedSeen))
        {
            // Marks the value's Kind as Utc explicitly for callers that check it.
            lastSeenUtc = DateTime.SpecifyKind(parsedSeen, DateTimeKind.Utc);
        }

        var serial = reader.IsDBNull(7) ? null : reader.GetString(7);
        var station = reader.IsDBNull(8) ? null : reader.GetString(8);
        bool? verified = null;
        if (!reader.IsDBNull(9))
        {
            // Any non-zero integer is true, matching the 1 or 0 written by the upsert and
            // SetVerifiedAsync.
            verified = reader.GetInt64(9) != 0;
        }

        return new ProfileRow(
            ProfileId: id,
            FirstName: first,
            LastName: last,
            DateOfBirth: dob,
            PreferredIdNumber: number,
            PreferredIdState: state,
            LastSeenUtc: lastSeenUtc,
            LastSeenSerial: serial,
            LastSeenStation: station,
            ProfileVerified: verified);
    }
}
