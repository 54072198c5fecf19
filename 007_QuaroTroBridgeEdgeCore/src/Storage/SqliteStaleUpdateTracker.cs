/*
 * Keeps a single tracked update version in the SQLite table stale_update_tracker, with when it was
 * first seen and the last local dates it was deferred or failed. RecordSeen replaces the row only
 * when the version differs, so repeat sightings keep the first-seen time. RecordDeferred and
 * RecordFailed update only a row whose version matches, so they have no effect until RecordSeen
 * has stored that version. Each call opens its own connection, and database errors are logged as
 * warnings instead of thrown.
 */
using System.Globalization;
using QuaroTro.Bridge.Edge.Core.Cloud;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Storage;

/// <summary>
/// SQLite-backed <see cref="IStaleUpdateTracker"/>. <c>stale_update_tracker</c> holds at
/// most one row; recording a new available version resets it, and <see cref="Clear"/>
/// empties the table.
/// </summary>
public sealed class SqliteStaleUpdateTracker : IStaleUpdateTracker
{
    /// <summary>
    /// Used both to write and to parse local dates with the invariant culture, so the stored text
    /// does not depend on the machine's locale.
    /// </summary>
    private const string LocalDateFormat = "yyyy-MM-dd";

    private readonly ISessionDatabase _database;
    private readonly ILogger<SqliteStaleUpdateTracker> _logger;

    public SqliteStaleUpdateTracker(
        ISessionDatabase database,
        ILogger<SqliteStaleUpdateTracker> logger)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        // The logger may be null; every log call uses ?. so warnings are then dropped.
        _logger = logger;
    }

    public StaleUpdateRecord? Get()
    {
        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
SELECT version, first_seen_utc, last_deferred_local_date, last_failed_local_date
  FROM stale_update_tracker
 LIMIT 1;
""";
            using var reader = command.ExecuteReader();
            // An empty table means no version is tracked.
            if (!reader.Read())
            {
                return null;
            }

            var version = reader.GetString(0);
            var firstSeenUtc = ParseUtc(reader.GetString(1));
            // An unreadable first_seen_utc makes the whole row read as absent rather than
            // throwing.
            if (firstSeenUtc is null)
            {
                return null;
            }

            // A NULL column means never deferred or failed; text that does not match the date
            // format also becomes null.
            var lastDeferred = reader.IsDBNull(2) ? null : ParseLocalDate(reader.GetString(2));
            var lastFailed = reader.IsDBNull(3) ? null : ParseLocalDate(reader.GetString(3));
            return new StaleUpdateRecord(version, firstSeenUtc.Value, lastDeferred, lastFailed);
        }
        catch (Exception ex)
        {
            // Any failure, including opening the connection, returns null, which callers cannot
            // tell apart from an empty table.
            _logger?.LogWarning(ex, "Failed to read stale_update_tracker");
            return null;
        }
    }

    public void RecordSeen(string version, DateTime nowUtc)
    {
        ArgumentException.ThrowIfNullOrEmpty(version);

        try
        {
            using var connection = _database.OpenConnection();

            using (var existing = connection.CreateCommand())
            {
                existing.CommandText = "SELECT 1 FROM stale_update_tracker WHERE version = $version;";
                existing.Parameters.AddWithValue("$version", version);
                // ExecuteScalar gives null when no row has this version.
                if (existing.ExecuteScalar() is not null)
                {
                    return; // already tracking this exact version — first_seen preserved.
                }
            }

            using (var clear = connection.CreateCommand())
            {
                // Deleting every row before the insert keeps the table at one row; a new version
                // also drops the old deferred and failed dates.
                clear.CommandText = "DELETE FROM stale_update_tracker;";
                clear.ExecuteNonQuery();
            }

            using var insert = connection.CreateCommand();
            insert.CommandText = """
INSERT INTO stale_update_tracker (version, first_seen_utc)
VALUES ($version, $ts);
""";
            insert.Parameters.AddWithValue("$version", version);
            // The deferred and failed columns are not supplied, so a new version starts with no
            // backoff dates recorded.
            insert.Parameters.AddWithValue("$ts", FormatUtc(nowUtc));
            insert.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to record stale update seen");
        }
    }

    public void RecordDeferred(string version, DateOnly localDate)
        => SetBackoffDate("last_deferred_local_date", version, localDate, "deferred");

    public void RecordFailed(string version, DateOnly localDate)
        => SetBackoffDate("last_failed_local_date", version, localDate, "failed");

    public void Clear()
    {
        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM stale_update_tracker;";
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to clear stale_update_tracker");
        }
    }

    private void SetBackoffDate(string column, string version, DateOnly localDate, string what)
    {
        // column is a fixed internal constant, never caller input.
        ArgumentException.ThrowIfNullOrEmpty(version);

        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            // If the stored version differs or the table is empty, zero rows change and nothing is
            // reported.
            command.CommandText = $"UPDATE stale_update_tracker SET {column} = $date WHERE version = $version;";
            command.Parameters.AddWithValue("$date", localDate.ToString(LocalDateFormat, CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$version", version);
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to record stale update {What}", what);
        }
    }

    /// <summary>
    /// Local times are converted to UTC, while Unspecified times are only relabelled as UTC, not
    /// shifted; output has milliseconds and a Z suffix.
    /// </summary>
    private static string FormatUtc(DateTime value) =>
        (value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        }).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    private static DateTime? ParseUtc(string raw)
    {
        // AdjustToUniversal converts text with an offset to UTC, and AssumeUniversal reads text
        // without one as UTC, so FormatUtc output round-trips to the millisecond.
        if (DateTime.TryParse(
            raw,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var parsed))
        {
            // Forces Kind to Utc so callers always get a UTC-labelled value.
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }

        return null;
    }

    /// <summary>
    /// Only the exact LocalDateFormat shape parses; anything else yields null.
    /// </summary>
    private static DateOnly? ParseLocalDate(string raw) =>
        DateOnly.TryParseExact(raw, LocalDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : null;
}
