/*
 * Keeps update-rollback state in SQLite, opening a fresh connection from the shared session
 * database on each call. MarkInstallLaunched replaces the single pending-install row and
 * ClearPending empties it. GetPendingIfInWindow returns that row only while the running version is
 * its target and the launch is still inside the health window. BlockVersion and IsBlocked keep a
 * per-version blocklist that persists across restarts. Database failures are logged and swallowed,
 * so the readers answer null or false instead of throwing. Only empty version arguments throw, and
 * they do so before any database work.
 */
using System.Data;
using QuaroTro.Bridge.Edge.Core.Cloud;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Storage;

/// <summary>
/// SQLite-backed implementation of <see cref="IPostUpdateGuard"/>.
/// Backs a singleton <c>post_update_pending</c> row written by
/// <see cref="MarkInstallLaunched"/> and read by
/// <see cref="GetPendingIfInWindow"/>, and a one-row-per-version
/// <c>blocked_update_versions</c> table for the cross-boot blocklist.
///
/// <para>
/// All write paths are best-effort: failures are logged at warn
/// level and swallowed.
/// </para>
/// </summary>
public sealed class SqlitePostUpdateGuard : IPostUpdateGuard
{
    private readonly ISessionDatabase _database;
    private readonly ILogger<SqlitePostUpdateGuard> _logger;

    public SqlitePostUpdateGuard(ISessionDatabase database, ILogger<SqlitePostUpdateGuard> logger)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        // The logger is not null-checked, which is why every log call below uses the
        // null-conditional operator.
        _logger = logger;
    }

    /// <inheritdoc />
    public void MarkInstallLaunched(string fromVersion, string toVersion, DateTime nowUtc)
    {
        ArgumentException.ThrowIfNullOrEmpty(fromVersion);
        ArgumentException.ThrowIfNullOrEmpty(toVersion);

        try
        {
            using var connection = _database.OpenConnection();

            // Singleton semantics: there is only ever one in-flight install
            // at a time. Delete-then-insert keeps the row fresh even if
            // MarkInstallLaunched is called twice in quick succession.
            using (var deleteCommand = connection.CreateCommand())
            {
                deleteCommand.CommandText = "DELETE FROM post_update_pending;";
                deleteCommand.ExecuteNonQuery();
            }

            using var insertCommand = connection.CreateCommand();
            insertCommand.CommandText = @"
INSERT INTO post_update_pending (from_version, to_version, launched_at_utc)
VALUES ($from, $to, $ts);";
            insertCommand.Parameters.AddWithValue("$from", fromVersion);
            insertCommand.Parameters.AddWithValue("$to", toVersion);
            // The timestamp goes through FormatUtc so GetPendingIfInWindow can parse it back. For
            // example, a Local 10:00 on a UTC+2 host is stored as 08:00:00.000Z.
            insertCommand.Parameters.AddWithValue("$ts", FormatUtc(nowUtc));
            insertCommand.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to mark post-update pending");
        }
    }

    /// <inheritdoc />
    public void ClearPending()
    {
        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM post_update_pending;";
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to clear post_update_pending");
        }
    }

    /// <inheritdoc />
    public PostUpdatePending? GetPendingIfInWindow(
        string currentVersion,
        DateTime nowUtc,
        TimeSpan healthWindow)
    {
        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"
SELECT from_version, to_version, launched_at_utc
  FROM post_update_pending
 LIMIT 1;";
            using var reader = command.ExecuteReader();
            // An empty table means no install is pending.
            if (!reader.Read())
            {
                return null;
            }

            var fromVersion = reader.GetString(0);
            var toVersion = reader.GetString(1);
            var launchedRaw = reader.GetString(2);

            // A stored timestamp that cannot be parsed is treated the same as having no pending
            // row.
            if (!TryParseUtc(launchedRaw, out var launchedAt))
            {
                return null;
            }

            // The running process must be the toVersion of the pending install.
            if (!string.Equals(currentVersion, toVersion, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Suppose the launch was at 12:00 with a 10-minute window. At 12:09 the 9-minute
            // difference passes and the row is returned, but at 12:11 the method returns null. A
            // difference exactly equal to the window still counts as inside, and a launch time
            // later than nowUtc gives a negative difference that also passes.
            if (nowUtc - launchedAt > healthWindow)
            {
                return null;
            }

            return new PostUpdatePending(fromVersion, toVersion, launchedAt);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to read post_update_pending");
            return null;
        }
    }

    /// <inheritdoc />
    public void BlockVersion(string version)
    {
        ArgumentException.ThrowIfNullOrEmpty(version);

        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            // The upsert means blocking the same version again only refreshes blocked_at_utc
            // instead of adding a second row. ON CONFLICT(version) requires a unique constraint on
            // the version column.
            command.CommandText = @"
INSERT INTO blocked_update_versions (version, blocked_at_utc)
VALUES ($v, $ts)
ON CONFLICT(version) DO UPDATE SET blocked_at_utc = excluded.blocked_at_utc;";
            command.Parameters.AddWithValue("$v", version);
            // This timestamp comes from the system clock rather than a caller-supplied time,
            // unlike MarkInstallLaunched.
            command.Parameters.AddWithValue("$ts", FormatUtc(DateTime.UtcNow));
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to block update version");
        }
    }

    /// <inheritdoc />
    public bool IsBlocked(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return false;
        }

        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT 1 FROM blocked_update_versions WHERE version = $v;";
            command.Parameters.AddWithValue("$v", version);
            // ExecuteScalar returns null when no row matches, so any returned row means the
            // version is blocked.
            return command.ExecuteScalar() is not null;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to probe blocked_update_versions");
            return false;
        }
    }

    private static string FormatUtc(DateTime value)
    {
        // A value with Unspecified kind is assumed to already be UTC and is relabelled, not
        // shifted.
        var universal = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };
        return universal.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static bool TryParseUtc(string raw, out DateTime utc)
    {
        // AssumeUniversal reads text without a zone suffix as UTC, and AdjustToUniversal keeps the
        // result in UTC instead of local time. The round-trip format written by FormatUtc is
        // accepted either way.
        if (DateTime.TryParse(
            raw,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal |
            System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var parsed))
        {
            utc = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            return true;
        }
        utc = default;
        return false;
    }
}
