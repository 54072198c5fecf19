/*
 * Stores and reads per-key user flags and notes in the SQLite tables user_flags and user_notes,
 * using connections from ISessionDatabase. Each call opens its own connection and command, binds
 * the key's Value as the $key parameter, and disposes both when it finishes, so calls share no
 * state beyond the database and the logger. Reads run on the thread pool, return rows ordered by
 * stored time then id, and turn any failure into an empty list after logging it. Appends log and
 * rethrow failures, except cancellation, which passes through unlogged. Times are written as
 * fixed-format UTC strings by FormatUtc and read back by ParseUtcOrNow.
 */
using System.Data.Common;
using System.Globalization;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.UserAnnotations;

/// <summary>
/// <c>IUserAnnotationStore</c> backed by the v2 SQL schema's
/// <c>user_flags</c> / <c>user_notes</c> tables.
///
/// Replacement for <c>FileBasedUserAnnotationStore</c>.
/// </summary>
public sealed class SqliteUserAnnotationStore : IUserAnnotationStore
{
    private readonly ISessionDatabase _database;
    private readonly ILogger<SqliteUserAnnotationStore> _logger;

    /// <summary>
    /// A null database throws here, but a null logger is accepted, which is why every log call
    /// below uses ?.
    /// </summary>
    public SqliteUserAnnotationStore(
        ISessionDatabase database,
        ILogger<SqliteUserAnnotationStore> logger)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _logger = logger;
    }

    /// <summary>
    /// The token is only checked before Task.Run starts the delegate; once the query is running it
    /// is not cancelled.
    /// </summary>
    public Task<IReadOnlyList<UserFlagEntry>> GetFlagsAsync(UserAnnotationKey key, CancellationToken ct)
        => Task.Run(() =>
        {
            try
            {
                using var connection = _database.OpenConnection();
                using var cmd = connection.CreateCommand();
                cmd.CommandText = @"
SELECT flag_kind, reason, added_at_utc, added_by
  FROM user_flags
 WHERE annotation_key = $key
 ORDER BY added_at_utc ASC, id ASC;";
                cmd.Parameters.AddWithValue("$key", key.Value);

                var results = new List<UserFlagEntry>();
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var flagType = reader.GetString(0);
                    var reason = reader.IsDBNull(1) ? null : reader.GetString(1);
                    // A NULL in added_at_utc makes GetString throw, and the catch then returns an
                    // empty list for the whole key rather than skipping the one row.
                    var addedAt = ParseUtcOrNow(reader.GetString(2));
                    var addedBy = reader.IsDBNull(3) ? null : reader.GetString(3);
                    results.Add(new UserFlagEntry(flagType, reason, addedAt, addedBy));
                }
                // The cast gives both lambda branches the same IReadOnlyList return type so
                // Task.Run infers the declared result.
                return (IReadOnlyList<UserFlagEntry>)results;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to read user_flags for {Key}; returning empty list", key.Value);
                return (IReadOnlyList<UserFlagEntry>)Array.Empty<UserFlagEntry>();
            }
        }, ct);

    public Task<IReadOnlyList<UserNoteEntry>> GetNotesAsync(UserAnnotationKey key, CancellationToken ct)
        => Task.Run(() =>
        {
            try
            {
                using var connection = _database.OpenConnection();
                using var cmd = connection.CreateCommand();
                cmd.CommandText = @"
SELECT body, added_at_utc, added_by
  FROM user_notes
 WHERE annotation_key = $key
 ORDER BY added_at_utc ASC, id ASC;";
                cmd.Parameters.AddWithValue("$key", key.Value);

                var results = new List<UserNoteEntry>();
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var text = reader.GetString(0);
                    // The list keeps SQL order by the stored string; an unparseable time that
                    // ParseUtcOrNow replaces with the current clock keeps its place in that order.
                    var addedAt = ParseUtcOrNow(reader.GetString(1));
                    var addedBy = reader.IsDBNull(2) ? null : reader.GetString(2);
                    results.Add(new UserNoteEntry(text, addedAt, addedBy));
                }
                return (IReadOnlyList<UserNoteEntry>)results;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to read user_notes for {Key}; returning empty list", key.Value);
                return (IReadOnlyList<UserNoteEntry>)Array.Empty<UserNoteEntry>();
            }
        }, ct);

    public async Task AppendFlagAsync(UserAnnotationKey key, UserFlagEntry entry, CancellationToken ct)
    {
        // This check sits outside the try, so a null entry throws without being logged.
        if (entry is null) throw new ArgumentNullException(nameof(entry));
        try
        {
            using var connection = _database.OpenConnection();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
INSERT INTO user_flags (annotation_key, flag_kind, reason, added_by, added_at_utc)
VALUES ($key, $flag_kind, $reason, $added_by, $added_at_utc);";
            cmd.Parameters.AddWithValue("$key", key.Value);
            // A null FlagType is stored as an empty string, while a null Description (reason) or
            // StaffName (added_by) is bound as DBNull.Value so the column gets SQL NULL.
            cmd.Parameters.AddWithValue("$flag_kind", entry.FlagType ?? string.Empty);
            cmd.Parameters.AddWithValue("$reason", (object?)entry.Description ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$added_by", (object?)entry.StaffName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$added_at_utc", FormatUtc(entry.TimestampUtc));
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to append user_flags row for {Key}", key.Value);
            throw;
        }
    }

    public async Task AppendNoteAsync(UserAnnotationKey key, UserNoteEntry entry, CancellationToken ct)
    {
        if (entry is null) throw new ArgumentNullException(nameof(entry));
        try
        {
            using var connection = _database.OpenConnection();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
INSERT INTO user_notes (annotation_key, body, added_by, added_at_utc)
VALUES ($key, $body, $added_by, $added_at_utc);";
            cmd.Parameters.AddWithValue("$key", key.Value);
            cmd.Parameters.AddWithValue("$body", entry.Text ?? string.Empty);
            cmd.Parameters.AddWithValue("$added_by", (object?)entry.Author ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$added_at_utc", FormatUtc(entry.TimestampUtc));
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to append user_notes row for {Key}", key.Value);
            throw;
        }
    }

    /// <summary>
    /// ISO-8601 with millisecond precision and explicit UTC suffix so SQLite
    /// string ordering matches chronological ordering.
    /// </summary>
    internal static string FormatUtc(DateTime value)
    {
        // A Local value is converted to UTC, but an Unspecified value is taken as already UTC and
        // only relabelled: 14:30 Local in a UTC+2 zone is stored as 12:30Z, while 14:30
        // Unspecified is stored as 14:30Z.
        var utc = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };
        // The fixed-width pattern truncates to milliseconds, so ticks below a millisecond are lost
        // on a round trip.
        return utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
    }

    private static DateTime ParseUtcOrNow(string raw)
    {
        // AssumeUniversal reads a string without an offset as UTC, and AdjustToUniversal converts
        // one with an offset, so the Z-suffixed strings from FormatUtc come back unchanged.
        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var parsed))
        {
            // SpecifyKind makes sure the returned value is labelled Utc.
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }
        // Any unparseable string falls back to the current UTC clock, so the row is still
        // returned.
        return DateTime.UtcNow;
    }
}
