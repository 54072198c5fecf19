using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Storage;

namespace QuaroTro.Bridge.Edge.Core.VisitHistory;

/// <summary>
/// SQL-backed implementation of <see cref="IVisitHistoryService"/> that queries
/// the session index instead of walking the session directory tree.
///
/// <list type="bullet">
/// <item><description>
/// <see cref="SearchAsync"/> — LIKE query against the <c>name_search</c>
/// column and against the <c>id_number</c> column. Caps the read at
/// <c>maxResults × 8 + 32</c> rows and only returns rows inside the
/// retention window.
/// </description></item>
/// <item><description>
/// <see cref="GetRecentForIdentityAsync"/> — exact-match query on
/// <c>id_number</c> or on the (last, first, dob) tuple, returning only the
/// fields of <see cref="RecentVisitEntry"/>.
/// </description></item>
/// </list>
///
/// When a legacy fallback is wired and the index returned fewer rows than
/// requested, the fallback is consulted if the index query failed or the
/// backfill marker file is absent; its results are merged in.
/// </summary>
public sealed class SqliteVisitHistoryService : IVisitHistoryService
{
    private readonly ISessionDatabase _database;
    private readonly IOptions<RetentionOptions> _retention;
    private readonly IVisitHistoryService? _legacyFallback;
    private readonly ILogger<SqliteVisitHistoryService> _logger;
    private readonly TimeProvider _time;

    /// <summary>
    /// Optional marker file that records that the boot backfill walk has
    /// completed. When the marker exists, the fallback path is skipped when
    /// the index query succeeded. When <c>null</c> the marker is never found.
    /// </summary>
    private readonly string? _indexBackfillMarkerPath;

    /// <summary>
    /// Cached result of a successful marker probe.
    /// </summary>
    private bool _indexBackfillComplete;

    /// <summary>
    /// Database and retention are required; without storage options the marker path stays null and
    /// the marker is never found.
    /// </summary>
    public SqliteVisitHistoryService(
        ISessionDatabase database,
        IOptions<RetentionOptions> retention,
        ILogger<SqliteVisitHistoryService> logger,
        IVisitHistoryService? legacyFallback = null,
        TimeProvider? time = null,
        IOptions<SessionStorageOptions>? storageOptions = null)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _retention = retention ?? throw new ArgumentNullException(nameof(retention));
        _logger = logger;
        _legacyFallback = legacyFallback;
        _time = time ?? TimeProvider.System;

        // The marker path is computed from the configured base path;
        // whitespace falls back to the default base path.
        if (storageOptions is not null)
        {
            string? basePath = storageOptions.Value.BasePath;
            string resolvedBase = !string.IsNullOrWhiteSpace(basePath)
                ? basePath
                : SessionStorageOptions.ResolveDefaultBasePath();

            // The marker name is fixed, so any writer of the marker must use the same file name
            // under the same resolved base path.
            _indexBackfillMarkerPath = Path.Combine(resolvedBase, ".session_index_v1");
        }
    }

    /// <summary>
    /// Checks whether the backfill marker file exists. Once <c>true</c>, the
    /// result is cached for the rest of the process lifetime.
    /// </summary>
    private bool IsIndexBackfillComplete()
    {
        // Only a positive probe is cached; an absent marker is checked again on every call so that
        // a later completed backfill is noticed.
        if (_indexBackfillComplete)
        {
            return true;
        }

        if (_indexBackfillMarkerPath is null)
        {
            // Storage options not wired — treat the marker as absent.
            return false;
        }

        try
        {
            // A probe failure is logged and treated as absent, which sends the caller down the
            // fallback path.
            if (File.Exists(_indexBackfillMarkerPath))
            {
                _indexBackfillComplete = true;
                return true;
            }
        }
        catch (Exception ex)
        {
            // If the probe fails, treat the marker as absent.
            _logger.LogDebug(ex,
                "Session-index marker probe at {Marker} threw; treating as absent",
                _indexBackfillMarkerPath);
        }

        return false;
    }

    public async Task<IReadOnlyList<VisitHistoryEntry>> SearchAsync(
        string query,
        int maxResults,
        CancellationToken ct)
    {
        // Blank query or non-positive cap returns empty without touching the database or the
        // fallback.
        if (string.IsNullOrWhiteSpace(query) || maxResults <= 0)
        {
            return Array.Empty<VisitHistoryEntry>();
        }

        string needle = query.Trim();
        DateTime? cutoffUtc = ResolveCutoffUtc();

        // Run on the thread pool so the caller does not sit on a synchronous
        // DB call.
        var (sqlResults, indexReturned) = await Task.Run(() =>
            SearchInIndex(needle, cutoffUtc, maxResults, ct), ct).ConfigureAwait(false);

        // The fallback is only consulted when the index returned fewer rows than the cap.
        if (_legacyFallback is null || sqlResults.Count >= maxResults)
        {
            // Either no fallback is wired or the index already filled the cap.
            return Cap(sqlResults, maxResults);
        }

        // Once the backfill marker exists and the index query succeeded, the
        // index is the authoritative source and the legacy walk is skipped.
        if (!indexReturned && IsIndexBackfillComplete())
        {
            return Cap(sqlResults, maxResults);
        }

        IReadOnlyList<VisitHistoryEntry> folderResults;
        try
        {
            // The untrimmed query is passed, so the fallback does its own normalisation.
            folderResults = await _legacyFallback.SearchAsync(query, maxResults, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A fallback failure must not discard the SQL result.
            _logger.LogDebug(ex,
                "Legacy visit-history fallback threw; returning SQL-only results");
            return Cap(sqlResults, maxResults);
        }

        // SQL rows come first in the merge, so on a duplicate session id or identity the SQL row
        // wins.
        return Merge(sqlResults, folderResults, maxResults);
    }

    public async Task<IReadOnlyList<RecentVisitEntry>> GetRecentForIdentityAsync(
        string? idNumber,
        string? firstName,
        string? lastName,
        DateOnly? dateOfBirth,
        int maxResults,
        string? excludeSessionId,
        CancellationToken ct)
    {
        // Needs either a non-blank ID number or all of first name, last name and DOB; a partial
        // name returns empty.
        if (maxResults <= 0)
        {
            return Array.Empty<RecentVisitEntry>();
        }

        string? idTrim = Trim(idNumber);
        string? firstTrim = Trim(firstName);
        string? lastTrim = Trim(lastName);
        bool hasId = !string.IsNullOrEmpty(idTrim);
        bool hasName = !string.IsNullOrEmpty(firstTrim)
                       && !string.IsNullOrEmpty(lastTrim)
                       && dateOfBirth.HasValue;

        if (!hasId && !hasName)
        {
            return Array.Empty<RecentVisitEntry>();
        }

        DateTime? cutoffUtc = ResolveCutoffUtc();

        var (sqlResults, indexReturned) = await Task.Run(
            () => RecentForIdentityFromIndex(idTrim, firstTrim, lastTrim,
                dateOfBirth, cutoffUtc, maxResults, excludeSessionId, ct), ct)
            .ConfigureAwait(false);

        if (_legacyFallback is null || sqlResults.Count >= maxResults)
        {
            return sqlResults.Take(maxResults).ToArray();
        }

        // Same gate as SearchAsync.
        if (!indexReturned && IsIndexBackfillComplete())
        {
            return sqlResults.Take(maxResults).ToArray();
        }

        IReadOnlyList<RecentVisitEntry> folderResults;
        try
        {
            // The raw arguments are passed through, not the trimmed ones.
            folderResults = await _legacyFallback.GetRecentForIdentityAsync(
                idNumber, firstName, lastName, dateOfBirth, maxResults,
                excludeSessionId, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "Legacy recent-for-identity fallback threw; returning SQL-only results");
            return sqlResults.Take(maxResults).ToArray();
        }

        // Merge — dedupe by session id.
        var combined = new List<RecentVisitEntry>(sqlResults);
        // Dedupe here is by session id only, unlike Merge which also dedupes by identity key.
        var seenSessionIds = new HashSet<string>(
            sqlResults.Select(p => p.SessionId),
            StringComparer.OrdinalIgnoreCase);
        foreach (var fallback in folderResults)
        {
            if (combined.Count >= maxResults) break;
            if (seenSessionIds.Add(fallback.SessionId))
            {
                combined.Add(fallback);
            }
        }

        // Most-recent-first ordering.
        combined.Sort((a, b) => b.ScanTimeLocal.CompareTo(a.ScanTimeLocal));
        // After the sort, the newest maxResults rows are kept.
        return combined.Take(maxResults).ToArray();
    }

    private (List<VisitHistoryEntry> Results, bool IndexReturned) SearchInIndex(
        string needle,
        DateTime? cutoffUtc,
        int maxResults,
        CancellationToken ct)
    {
        var results = new List<VisitHistoryEntry>();
        // Case-insensitive, so keys differing only in case collapse to one row.
        var seenIdentityKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT session_id, captured_at_utc, verdict, scanner_family, folder_path,
                       id_number, first_name, last_name, date_of_birth
                  FROM sessions
                 WHERE (captured_at_utc >= $cutoff OR $cutoff IS NULL)
                   AND (
                       (name_search IS NOT NULL AND name_search LIKE $needle ESCAPE '\') OR
                       (id_number   IS NOT NULL AND LOWER(id_number) LIKE $needle ESCAPE '\')
                   )
                 ORDER BY captured_at_utc DESC
                 LIMIT $hard_limit;
                """;

            // Cap the read at 8x maxResults + slack so a short prefix cannot
            // trigger an unbounded read. <c>checked</c> keeps an overflowing
            // value from wrapping to a negative LIMIT.
            int hardLimit = checked(maxResults * 8 + 32);

            command.Parameters.AddWithValue("$cutoff", cutoffUtc is { } c
                ? SessionIndexWriter.FormatUtc(c)
                : DBNull.Value);
            command.Parameters.AddWithValue("$needle", BuildLikePattern(needle));
            command.Parameters.AddWithValue("$hard_limit", hardLimit);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Cancellation stops early and returns partial results as a success, not as a
                // failure.
                if (ct.IsCancellationRequested || results.Count >= maxResults)
                {
                    break;
                }

                string sessionId = reader.GetString(0);
                DateTime? scanTime = ParseUtc(reader.GetString(1));
                string? verdict = reader.IsDBNull(2) ? null : reader.GetString(2);
                string folderPath = reader.GetString(4);
                string? idNumber = reader.IsDBNull(5) ? null : reader.GetString(5);
                string? firstName = reader.IsDBNull(6) ? null : reader.GetString(6);
                string? lastName = reader.IsDBNull(7) ? null : reader.GetString(7);
                DateOnly? dob = reader.IsDBNull(8)
                    ? null
                    : ParseDateOnly(reader.GetString(8));

                // Dedupe by identity key so the visible result list matches
                // the merge dedupe behaviour.
                string? identityKey = BuildIdentityKey(firstName, lastName, dob, idNumber);
                // Rows are newest first, so the first row per identity is the most recent visit;
                // rows with no key are never deduped.
                if (identityKey is not null && !seenIdentityKeys.Add(identityKey))
                {
                    continue;
                }

                results.Add(new VisitHistoryEntry(
                    SessionId: sessionId,
                    SessionFolder: folderPath,
                    FirstName: firstName,
                    LastName: lastName,
                    DateOfBirth: dob,
                    IdNumber: idNumber,
                    ScannerFamily: reader.IsDBNull(3) ? null : reader.GetString(3),
                    ScanTimeLocal: scanTime?.ToLocalTime() ?? DateTime.MinValue,
                    ProfileVerified: null));
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Visit-history SQL search failed; falling back to the folder walk");
            // True here means the query failed, despite the name; rows read before the failure are
            // still returned.
            return (results, true);
        }

        return (results, false);
    }

    private (List<RecentVisitEntry> Results, bool IndexReturned) RecentForIdentityFromIndex(
        string? idNumber,
        string? firstName,
        string? lastName,
        DateOnly? dateOfBirth,
        DateTime? cutoffUtc,
        int maxResults,
        string? excludeSessionId,
        CancellationToken ct)
    {
        var results = new List<RecentVisitEntry>();

        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();

            // At least one predicate is guaranteed by the caller's hasId/hasName check; an empty
            // list would produce an invalid WHERE clause.
            var predicates = new List<string>(2);
            if (!string.IsNullOrEmpty(idNumber))
            {
                predicates.Add("(id_number IS NOT NULL AND LOWER(id_number) = LOWER($id))");
                command.Parameters.AddWithValue("$id", idNumber);
            }

            if (!string.IsNullOrEmpty(firstName)
                && !string.IsNullOrEmpty(lastName)
                && dateOfBirth is not null)
            {
                predicates.Add("""
                    (last_name  IS NOT NULL AND LOWER(last_name)  = LOWER($last)
                     AND first_name IS NOT NULL AND LOWER(first_name) = LOWER($first)
                     AND date_of_birth = $dob)
                    """);
                command.Parameters.AddWithValue("$first", firstName);
                command.Parameters.AddWithValue("$last", lastName);
                // DOB is compared as yyyy-MM-dd text, so stored values must use that exact format.
                command.Parameters.AddWithValue("$dob",
                    dateOfBirth.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }

            command.CommandText = """
                SELECT session_id, captured_at_utc, verdict, scanner_family, id_number
                  FROM sessions
                 WHERE (
                """ + string.Join(" OR ", predicates) + """
                )
                   AND (captured_at_utc >= $cutoff OR $cutoff IS NULL)
                   AND ($exclude IS NULL OR session_id <> $exclude)
                 ORDER BY captured_at_utc DESC
                 LIMIT $limit;
                """;

            command.Parameters.AddWithValue("$cutoff", cutoffUtc is { } c
                ? SessionIndexWriter.FormatUtc(c)
                : DBNull.Value);
            // A blank exclude id disables the filter rather than matching an empty session id.
            command.Parameters.AddWithValue("$exclude",
                string.IsNullOrWhiteSpace(excludeSessionId)
                    ? (object)DBNull.Value
                    : excludeSessionId);
            command.Parameters.AddWithValue("$limit", maxResults);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (ct.IsCancellationRequested || results.Count >= maxResults)
                {
                    break;
                }

                string sessionId = reader.GetString(0);
                DateTime? scanTime = ParseUtc(reader.GetString(1));
                string? verdict = reader.IsDBNull(2) ? null : reader.GetString(2);
                string? family = reader.IsDBNull(3) ? null : reader.GetString(3);
                string? idNum = reader.IsDBNull(4) ? null : reader.GetString(4);

                results.Add(new RecentVisitEntry(
                    SessionId: sessionId,
                    ScanTimeLocal: scanTime?.ToLocalTime() ?? DateTime.MinValue,
                    Verdict: verdict,
                    ScannerFamily: family,
                    IdNumber: idNum));
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Recent-for-identity SQL search failed; falling back to the folder walk");
            return (results, true);
        }

        return (results, false);
    }

    private DateTime? ResolveCutoffUtc()
    {
        int retentionDays = _retention.Value.RetentionDays;
        // Zero or negative retention means no cutoff, so all rows are searched.
        if (retentionDays <= 0)
        {
            return null;
        }

        DateTime nowLocal = _time.GetLocalNow().DateTime;
        // Example: 30 retention days at local 2:00 pm gives a cutoff 30 days earlier at 2:00 pm
        // local, converted to UTC.
        DateTime cutoffLocal = nowLocal.AddDays(-retentionDays);
        return cutoffLocal.ToUniversalTime();
    }

    private static IReadOnlyList<VisitHistoryEntry> Cap(
        List<VisitHistoryEntry> source,
        int maxResults)
    {
        // Returns the same list when it is already within the cap.
        return source.Count <= maxResults ? source : source.GetRange(0, maxResults);
    }

    private static IReadOnlyList<VisitHistoryEntry> Merge(
        List<VisitHistoryEntry> primary,
        IReadOnlyList<VisitHistoryEntry> secondary,
        int maxResults)
    {
        // Folder-fallback results may overlap with SQL hits. Dedupe by
        // session id first, then by identity key, and order the merged list
        // by ScanTimeLocal DESC.
        var combined = new List<VisitHistoryEntry>(primary);
        var seenSessionIds = new HashSet<string>(
            primary.Select(p => p.SessionId),
            StringComparer.OrdinalIgnoreCase);
        var seenIdentityKeys = new HashSet<string>(
            primary
                .Select(p => BuildIdentityKey(p.FirstName, p.LastName, p.DateOfBirth, p.IdNumber))
                .Where(k => k is not null)!,
            StringComparer.OrdinalIgnoreCase);

        foreach (var fallback in secondary)
        {
            if (combined.Count >= maxResults) break;

            // The session id is added before the identity check, so a row skipped for its identity
            // still blocks later rows with the same session id.
            if (!seenSessionIds.Add(fallback.SessionId)) continue;

            string? identityKey = BuildIdentityKey(
                fallback.FirstName, fallback.LastName, fallback.DateOfBirth, fallback.IdNumber);
            if (identityKey is not null && !seenIdentityKeys.Add(identityKey)) continue;

            combined.Add(fallback);
        }

        // The fill stops at maxResults before sorting, so an older SQL row can keep out a newer
        // fallback row.
        combined.Sort((a, b) => b.ScanTimeLocal.CompareTo(a.ScanTimeLocal));
        return combined.Count <= maxResults
            ? combined
            : combined.GetRange(0, maxResults);
    }

    private static string BuildLikePattern(string needle)
    {
        // Lower-case the needle so the comparison is symmetric regardless of
        // the column's case.
        string lower = needle.ToLowerInvariant();

        // Escape backslash, percent and underscore so they never act as LIKE
        // wildcards. '\' is the escape character used in the query.
        string escaped = lower
            .Replace("\\", "\\\\")
            .Replace("%", "\\%")
            .Replace("_", "\\_");

        // Wrapped in % on both ends, so this is a substring match; a leading wildcard generally
        // prevents the database from using an index.
        return $"%{escaped}%";
    }

    private static DateTime? ParseUtc(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Text without an offset is read as UTC; the result is always of Utc kind.
        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime parsed))
        {
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }

        return null;
    }

    private static DateOnly? ParseDateOnly(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        if (DateOnly.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly parsed))
        {
            return parsed;
        }

        return null;
    }

    private static string? BuildIdentityKey(string? firstName, string? lastName, DateOnly? dob, string? idNumber)
    {
        // The ID number is the preferred key; otherwise first|last|dob is
        // used when all three are present.
        if (!string.IsNullOrWhiteSpace(idNumber))
        {
            // Example: " ab12 " becomes "id:AB12"; an ID number takes precedence even when a name
            // and DOB are also present.
            return "id:" + idNumber.Trim().ToUpperInvariant();
        }

        if (!string.IsNullOrWhiteSpace(firstName)
            && !string.IsNullOrWhiteSpace(lastName)
            && dob is not null)
        {
            return "name:"
                + firstName.Trim().ToUpperInvariant()
                + "|" + lastName.Trim().ToUpperInvariant()
                + "|" + dob.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        // Null means the row cannot be deduped by identity.
        return null;
    }

    private static string? Trim(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
