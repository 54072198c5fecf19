/*
 * Keeps the local sessions table in step with captured sessions by inserting or replacing rows,
 * flagging uploads, attaching profile ids, deleting rows and sweeping out rows whose folders
 * vanished. Every method opens its own connection from the injected database and disposes it
 * before returning, so no connection state is shared between calls. Argument checks throw before
 * any database work, cancellation is rethrown, and any other failure is logged as a warning and
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Storage;

public sealed class SessionIndexWriter : ISessionIndexWriter
{
    private readonly ISessionDatabase _database;
    /// <summary>
    /// Optional; when null, database failures are swallowed without any log entry.
    /// </summary>
    private readonly ILogger<SessionIndexWriter>? _logger;

    public SessionIndexWriter(ISessionDatabase database, ILogger<SessionIndexWriter>? logger)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _logger = logger;
    }

    /// <summary>
    /// Writes the whole row in one statement, and OR REPLACE makes a row that conflicts with an
    /// existing key replace it instead of failing. Required text columns get an empty string for
    /// null, optional ones get SQL NULL, and name_search is computed here rather than taken from
    /// the row.
    /// </summary>
    public async Task InsertAsync(SessionIndexRow row, CancellationToken ct)
    {
        if (row is null)
        {
            throw new ArgumentNullException(nameof(row));
        }
        // This check sits outside the try, so the ArgumentException reaches the caller instead of
        // being logged and swallowed.
        if (string.IsNullOrWhiteSpace(row.SessionId))
        {
            throw new ArgumentException("SessionId is required.", nameof(row));
        }

        try
        {
            using var connection = _database.OpenConnection();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
INSERT OR REPLACE INTO sessions (
    session_id, captured_at_utc, verdict, scanner_family, folder_path,
    id_number, first_name, last_name, sex, document_type, nationality,
    date_of_birth, issuing_state, is_uploaded, profile_id, name_search,
    primary_reason
) VALUES (
    $session_id, $captured_at_utc, $verdict, $scanner_family, $folder_path,
    $id_number, $first_name, $last_name, $sex, $document_type, $nationality,
    $date_of_birth, $issuing_state, $is_uploaded, $profile_id, $name_search,
    $primary_reason
);";
            cmd.Parameters.AddWithValue("$session_id", row.SessionId);
            // See FormatUtc for how each DateTimeKind is turned into the stored text.
            cmd.Parameters.AddWithValue("$captured_at_utc", FormatUtc(row.CapturedAtUtc));
            cmd.Parameters.AddWithValue("$verdict", row.Verdict ?? string.Empty);
            cmd.Parameters.AddWithValue("$scanner_family", row.ScannerFamily ?? string.Empty);
            cmd.Parameters.AddWithValue("$folder_path", row.FolderPath ?? string.Empty);
            cmd.Parameters.AddWithValue("$id_number", (object?)row.IdNumber ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$first_name", (object?)row.FirstName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$last_name", (object?)row.LastName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$sex", (object?)row.Sex ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$document_type", (object?)row.DocumentType ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$nationality", (object?)row.Nationality ?? DBNull.Value);
            // ISO yyyy-MM-dd text with the invariant culture, so stored birth dates compare and
            // sort correctly as strings.
            cmd.Parameters.AddWithValue(
                "$date_of_birth",
                row.DateOfBirth.HasValue
                    ? (object)row.DateOfBirth.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : DBNull.Value);
            cmd.Parameters.AddWithValue("$issuing_state", (object?)row.IssuingState ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$is_uploaded", row.IsUploaded ? 1 : 0);
            cmd.Parameters.AddWithValue("$profile_id", (object?)row.ProfileId ?? DBNull.Value);
            var nameSearch = SessionIndexRow.ComputeNameSearch(row.FirstName, row.LastName);
            // Blank or whitespace-only names on both sides give an empty key, which is stored as
            // NULL rather than "".
            cmd.Parameters.AddWithValue("$name_search", nameSearch.Length == 0 ? (object)DBNull.Value : nameSearch);
            cmd.Parameters.AddWithValue("$primary_reason", (object?)row.PrimaryReason ?? DBNull.Value);

            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The row is not written and no exception escapes, so the caller carries on as if the
            // insert succeeded.
            _logger?.LogWarning(
                ex,
                "Failed to insert session index row for {SessionId}; gallery may miss this entry until backfill",
                row.SessionId);
        }
    }

    /// <summary>
    /// If no row has this id the update affects nothing, and no error is raised or logged.
    /// </summary>
    public async Task SetUploadedAsync(string sessionId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            throw new ArgumentException("SessionId is required.", nameof(sessionId));
        }

        try
        {
            using var connection = _database.OpenConnection();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "UPDATE sessions SET is_uploaded = 1 WHERE session_id = $session_id;";
            cmd.Parameters.AddWithValue("$session_id", sessionId);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to mark session {SessionId} as uploaded in local index", sessionId);
        }
    }

    /// <summary>
    /// Like SetUploadedAsync, an id with no matching row is a silent no-op.
    /// </summary>
    public async Task SetProfileIdAsync(string sessionId, long profileId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            throw new ArgumentException("SessionId is required.", nameof(sessionId));
        }

        try
        {
            using var connection = _database.OpenConnection();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "UPDATE sessions SET profile_id = $profile_id WHERE session_id = $session_id;";
            cmd.Parameters.AddWithValue("$profile_id", profileId);
            cmd.Parameters.AddWithValue("$session_id", sessionId);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to set profile_id on session {SessionId} in local index", sessionId);
        }
    }

    /// <summary>
    /// A missing row is a silent no-op; other failures are only logged.
    /// </summary>
    public async Task DeleteAsync(string sessionId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            throw new ArgumentException("SessionId is required.", nameof(sessionId));
        }

        try
        {
            using var connection = _database.OpenConnection();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "DELETE FROM sessions WHERE session_id = $session_id;";
            cmd.Parameters.AddWithValue("$session_id", sessionId);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to delete session {SessionId} from local index", sessionId);
        }
    }

    /// <summary>
    /// Works in two passes: a read pass collects orphan ids on one connection, which is closed
    /// before a second connection deletes them inside a single transaction. Returns the number of
    /// rows actually deleted, or 0 on any non-cancellation failure.
    /// </summary>
    public async Task<int> PruneMissingFoldersAsync(
        IReadOnlyCollection<string> availableRoots,
        CancellationToken ct)
    {
        if (availableRoots is null)
        {
            throw new ArgumentNullException(nameof(availableRoots));
        }

        // Roots that are blank or rejected by Path.GetFullPath are dropped, so folders under them
        // are never pruned.
        var roots = new List<string>(availableRoots.Count);
        foreach (var raw in availableRoots)
        {
            var canonical = TryCanonical(raw);
            if (canonical is not null)
            {
                roots.Add(canonical);
            }
        }

        try
        {
            var orphans = new List<string>();
            using (var connection = _database.OpenConnection())
            using (var read = connection.CreateCommand())
            {
                read.CommandText = "SELECT session_id, folder_path FROM sessions;";
                using var reader = await read.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    // Rows with a null or blank id are skipped because the delete below can only
                    // target rows by id.
                    var sessionId = reader.IsDBNull(0) ? null : reader.GetString(0);
                    if (string.IsNullOrWhiteSpace(sessionId))
                    {
                        continue;
                    }
                    var folderPath = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                    if (IsOrphan(folderPath, roots))
                    {
                        orphans.Add(sessionId);
                    }
                }
            }

            if (orphans.Count == 0)
            {
                return 0;
            }

            var removed = 0;
            // The reader's connection is already disposed here, so reading and deleting never
            // overlap on one connection.
            using (var connection = _database.OpenConnection())
            {
                using var transaction = connection.BeginTransaction();
                using var delete = connection.CreateCommand();
                delete.Transaction = transaction;
                delete.CommandText =
                    "DELETE FROM sessions WHERE session_id = $session_id;";
                var param = delete.CreateParameter();
                param.ParameterName = "$session_id";
                delete.Parameters.Add(param);

                foreach (var sessionId in orphans)
                {
                    param.Value = sessionId;
                    // Sums the affected count per delete, so an id already removed by someone else
                    // adds 0.
                    removed += await delete.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
                // If cancellation or an error occurs before this commit, the transaction is
                // disposed uncommitted and none of the deletes take effect.
                await transaction.CommitAsync(ct).ConfigureAwait(false);
            }

            if (removed > 0)
            {
                _logger?.LogInformation(
                    "Pruned {Count} orphaned session index rows whose folders no longer exist on disk",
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
            _logger?.LogWarning(
                ex,
                "Failed to prune orphaned session index rows; gallery may show stale entries until next sweep");
            return 0;
        }
    }

    /// <summary>
    /// A blank path counts as orphaned; a path that cannot be canonicalised, or lies outside every
    /// known root, is kept; a path inside a known root is orphaned only when its directory is
    /// missing. With root /data and both folders absent, /data/s1 gives true and /other/s1 gives
    /// false.
    /// </summary>
    private static bool IsOrphan(string folderPath, IReadOnlyList<string> roots)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return true;
        }
        var canonical = TryCanonical(folderPath);
        if (canonical is null)
        {
            return false;
        }
        // Only prune entries whose folder belonged to a root we actually
        // know about. An empty roots list (e.g. all drives unmounted) must
        // not cause us to wipe DB rows just because we can't see them right
        // now — the drive may come back.
        var matchedAnyRoot = false;
        foreach (var root in roots)
        {
            if (IsUnderRoot(canonical, root))
            {
                matchedAnyRoot = true;
                break;
            }
        }
        if (!matchedAnyRoot)
        {
            return false;
        }
        // Directory.Exists also returns false when the path exists but cannot be accessed, so such
        // rows are pruned as well.
        return !Directory.Exists(canonical);
    }

    /// <summary>
    /// Compares case-insensitively and requires a separator after the root, so root /mnt/a matches
    /// /mnt/a and /mnt/a/x but not /mnt/ab/x.
    /// </summary>
    private static bool IsUnderRoot(string canonicalPath, string canonicalRoot)
    {
        if (string.Equals(canonicalPath, canonicalRoot, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // The separator is added only when missing because TrimEndingDirectorySeparator keeps it
        // on filesystem roots such as / or C:\, and doubling it would stop every match.
        var rootWithSep = canonicalRoot.EndsWith(Path.DirectorySeparatorChar)
            ? canonicalRoot
            : canonicalRoot + Path.DirectorySeparatorChar;
        return canonicalPath.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves relative paths against the current directory and strips a trailing separator, so
    /// /data/ and /data compare equal; blank or invalid paths yield null instead of throwing.
    /// </summary>
    private static string? TryCanonical(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Local values are converted, Utc values pass through, and Unspecified values are relabelled
    /// as UTC without shifting the clock. The fixed-width invariant format with milliseconds and a
    /// Z suffix keeps stored timestamps sorting chronologically as text.
    /// </summary>
    internal static string FormatUtc(DateTime value)
    {
        var utc = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };
        return utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
    }
}
