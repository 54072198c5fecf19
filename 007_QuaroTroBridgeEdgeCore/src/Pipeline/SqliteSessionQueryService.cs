/*
 * Answers read queries about scan sessions from the SQLite index: recent lists, gallery pages,
 * flagged subsets, single lookups and daily and weekly verdict counts. Most queries open their own
 * connection from ISessionDatabase. On failure they log and return zeros, an empty list or the
 * rows read so far, while CountByVerdict lets exceptions through. Recent lists and id lookups can
 * also fall back to a folder walk of the legacy base path until a marker file appears there.
 * Business-day boundaries come from the user settings start hour, and all timestamps are compared
 * as formatted UTC strings.
 */
using System.Globalization;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Infrastructure;
using QuaroTro.Bridge.Edge.Core.Storage;
using QuaroTro.Bridge.Edge.Core.UserAnnotations;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Holds no per-query state apart from the backfill latch, so each public call is independent and
/// opens and disposes its own connection and command.
/// </summary>
public sealed class SqliteSessionQueryService : ISessionQueryService
{
    /// <summary>
    /// Source of connections for every query; the constructor rejects null, so later calls do not
    /// check it.
    /// </summary>
    private readonly ISessionDatabase _database;
    /// <summary>
    /// May hold null despite the null-forgiving assignment; every legacy path tests it before use
    /// and skips the folder walk when it is null.
    /// </summary>
    private readonly SessionFolderReader _folderReader;
    private readonly IUserSettingsStore? _userSettings;
    /// <summary>
    /// Root folder for both the legacy folder walk and the backfill marker file.
    /// </summary>
    private readonly string _legacyBasePath;
    /// <summary>
    /// When this file exists, the legacy walk is no longer consulted by GetRecent or GetById.
    /// </summary>
    private readonly string _legacyBackfillMarkerPath;
    private readonly ILogger<SqliteSessionQueryService> _logger;
    /// <summary>
    /// Gallery SELECT with the duplicate window already substituted, built once so each gallery
    /// call only appends ORDER BY and LIMIT.
    /// </summary>
    private readonly string _gallerySelectSql;
    /// <summary>
    /// One-way latch: only ever set to true, so after the marker is first seen the file system is
    /// not probed again.
    /// </summary>
    private bool _legacyBackfillComplete;

    public SqliteSessionQueryService(
        ISessionDatabase database,
        IOptions<SessionStorageOptions> storageOptions,
        ILogger<SqliteSessionQueryService> logger,
        SessionFolderReader? folderReader = null,
        IUserSettingsStore? userSettings = null,
        IOptions<DuplicateDetectionOptions>? duplicateOptions = null)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _folderReader = folderReader!;
        _userSettings = userSettings;
        _logger = logger;

        // A blank or whitespace BasePath falls back to the default base path so the marker and the
        // folder walk still have a root.
        var basePath = storageOptions.Value.BasePath;
        _legacyBasePath = !string.IsNullOrWhiteSpace(basePath)
            ? basePath
            : SessionStorageOptions.ResolveDefaultBasePath();
        _legacyBackfillMarkerPath = Path.Combine(_legacyBasePath, ".session_index_v1");

        // Without duplicate options a default instance is used, so the window below always has a
        // value.
        var dupOptions = duplicateOptions?.Value ?? new DuplicateDetectionOptions();
        var dupWindowSeconds = BuildDuplicateWindowSeconds(dupOptions.IdentityWindow);
        // The window is inlined as a numeric literal because the template is a constant string;
        // the ordinal replace swaps every placeholder in both dup_seconds branches.
        _gallerySelectSql = GallerySelectSqlTemplate.Replace(
            "__DUP_WINDOW_SECONDS__", dupWindowSeconds, StringComparison.Ordinal);
    }

    /// <summary>
    /// Reports whether the index has taken over from the folder walk. A missing marker is not
    /// cached, so each call re-probes until the file appears, and a probe that throws counts as
    /// absent.
    /// </summary>
    private bool IsLegacyBackfillComplete()
    {
        if (_legacyBackfillComplete) return true;
        try
        {
            if (File.Exists(_legacyBackfillMarkerPath))
            {
                _legacyBackfillComplete = true;
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Legacy backfill marker probe at {Marker} threw; treating as absent", _legacyBackfillMarkerPath);
        }
        return false;
    }

    /// <summary>
    /// Merges the newest index rows with any legacy folder sessions the index lacks, then re-sorts
    /// and trims to the limit. A limit of zero or less returns an empty list without touching the
    /// database.
    /// </summary>
    public IReadOnlyList<SessionSummary> GetRecent(int limit = 500)
    {
        if (limit <= 0) return Array.Empty<SessionSummary>();

        var indexRows = ReadFromIndex(limit);
        // Without a folder reader, or once the marker exists, the index rows come back exactly as
        // ReadFromIndex ordered them.
        if (_folderReader is null) return indexRows;
        if (IsLegacyBackfillComplete()) return indexRows;

        // Keyed by session id with ordinal comparison, so an index row always wins over a folder
        // row with the same id.
        var seen = new Dictionary<string, SessionSummary>(indexRows.Count, StringComparer.Ordinal);
        foreach (var row in indexRows) seen[row.SessionId] = row;

        try
        {
            // Every folder session is read, not just the newest, because folder rows are sorted
            // only after the merge.
            foreach (var folderRow in _folderReader.ReadAll(_legacyBasePath))
            {
                if (seen.ContainsKey(folderRow.SessionId)) continue;
                // Folder rows carry no verdict or scanner family, so a dash stands in for both,
                // and ban, watch and duplicate fields keep the record defaults.
                seen[folderRow.SessionId] = new SessionSummary(
                    SessionId: folderRow.SessionId,
                    Verdict: "—",
                    ScannerFamily: "—",
                    CapturedAtUtc: folderRow.ScannedAtUtc,
                    FolderPath: folderRow.DirectoryPath,
                    IdNumber: folderRow.IdNumber,
                    FirstName: folderRow.FirstName,
                    LastName: folderRow.LastName,
                    IsUploaded: folderRow.IsUploaded,
                    Sex: folderRow.Sex,
                    DocumentType: folderRow.DocumentType,
                    Nationality: folderRow.Nationality,
                    DateOfBirth: folderRow.DateOfBirth,
                    IssuingState: folderRow.IssuingState);
            }
        }
        catch (Exception ex)
        {
            // Rows added to the dictionary before the throw are kept in the result.
            _logger?.LogDebug(ex, "Legacy session reader threw while merging recents; index-only result returned");
        }

        // Null capture times sort as DateTime.MinValue and so drop to the end. Example: limit 3
        // with index rows at 10:00 and 08:00 and a folder row at 09:00 returns 10:00, 09:00,
        // 08:00.
        return seen.Values
            .OrderByDescending(s => s.CapturedAtUtc ?? DateTime.MinValue)
            .Take(limit)
            .ToList();
    }

    /// <summary>
    /// Counts sessions since the current business day began, with no upper bound, so rows stamped
    /// later than now are counted too.
    /// </summary>
    public TodayStats GetTodayStats()
    {
        var windowStart = ResolveBusinessDayStartUtc();
        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            // An aggregate with no GROUP BY yields one row even when nothing matches; the SUMs are
            // then NULL and COUNT is 0, and ReadIntOrZero turns the NULLs into zeros.
            command.CommandText = """
                SELECT
                    SUM(CASE WHEN verdict = 'Allow'        THEN 1 ELSE 0 END) AS allowed,
                    SUM(CASE WHEN verdict = 'Deny'         THEN 1 ELSE 0 END) AS denied,
                    SUM(CASE WHEN verdict = 'ManualReview' THEN 1 ELSE 0 END) AS flagged,
                    COUNT(*)                                                 AS total
                FROM sessions
                WHERE captured_at_utc >= $start;
                """;
            command.Parameters.AddWithValue("$start", SessionIndexWriter.FormatUtc(windowStart));

            using var reader = command.ExecuteReader();
            if (!reader.Read())
                return new TodayStats(0, 0, 0, 0);

            int allowed = ReadIntOrZero(reader, 0);
            int denied = ReadIntOrZero(reader, 1);
            int flagged = ReadIntOrZero(reader, 2);
            int total = ReadIntOrZero(reader, 3);
            // The constructor takes total first, unlike the SELECT column order.
            return new TodayStats(total, allowed, denied, flagged);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "GetTodayStats failed against SQLite; returning zeros (idle screen will refresh on next tick)");
            return new TodayStats(0, 0, 0, 0);
        }
    }

    /// <summary>
    /// Returns seven DailySessionStats, oldest first, built from one grouped query over the week
    /// window.
    /// </summary>
    public IReadOnlyList<DailySessionStats> GetWeeklyStats()
    {
        // The local clock is read here so the window follows the machine's time zone and the
        // configured start hour.
        var week = BuildWeekWindow(ResolveBusinessDayStartHour(), DateTime.Now);

        // One counter array per verdict class, indexed like WeekWindow.Days; buckets with no
        // sessions return no row and stay 0.
        var allowed = new int[WeekDays];
        var denied = new int[WeekDays];
        var manualReview = new int[WeekDays];
        var other = new int[WeekDays];

        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = WeeklyStatsSql;

            // $d0..$d6 are the UTC start edges of the seven business days,
            // oldest first ($d6 = today's start). captured_at_utc is stored in
            // the same sortable UTC format, so both the $end cut and the CASE
            // band assignment compare strings without parsing each row.
            for (var i = 0; i < WeekDays; i++)
            {
                command.Parameters.AddWithValue(
                    $"$d{i}",
                    SessionIndexWriter.FormatUtc(week.EdgesUtc[i]));
            }
            command.Parameters.AddWithValue(
                "$end", SessionIndexWriter.FormatUtc(week.EndUtc));

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Each result row is one bucket, so each array slot is assigned, not added to.
                var bucket = ReadIntOrZero(reader, 0);
                // The CASE in WeeklyStatsSql yields 0..WeekDays-1; anything
                // else is skipped rather than indexing out of bounds.
                if (bucket < 0 || bucket >= WeekDays) continue;

                allowed[bucket] = ReadIntOrZero(reader, 1);
                denied[bucket] = ReadIntOrZero(reader, 2);
                manualReview[bucket] = ReadIntOrZero(reader, 3);
                other[bucket] = ReadIntOrZero(reader, 4);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "GetWeeklyStats failed against SQLite; returning a zeroed week (tray header will refresh on next menu open)");
        }

        // The days are filled even when the query failed, so callers always get seven dated
        // entries.
        var result = new DailySessionStats[WeekDays];
        for (var i = 0; i < WeekDays; i++)
        {
            result[i] = new DailySessionStats(
                week.Days[i], allowed[i], denied[i], manualReview[i], other[i]);
        }

        return result;
    }

    /// <summary>
    /// Counts every session with an exact verdict match. Unlike the other queries it has no catch,
    /// so database errors reach the caller; null, empty or blank input throws before any connection
    /// is opened.
    /// </summary>
    public int CountByVerdict(string verdict)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(verdict);

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sessions WHERE verdict = $verdict;";
        command.Parameters.AddWithValue("$verdict", verdict);

        var raw = command.ExecuteScalar();
        // COUNT(*) arrives as a 64-bit integer, and the null guard maps a missing scalar to 0.
        return Convert.ToInt32(raw ?? 0, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The last seven business days, oldest first: <c>EdgesUtc[i]</c> is the
    /// UTC start of <c>Days[i]</c>, and <c>EndUtc</c> is the exclusive end of
    /// the window (the start of the next business day).
    /// </summary>
    internal sealed record WeekWindow(
        IReadOnlyList<DateOnly> Days,
        IReadOnlyList<DateTime> EdgesUtc,
        DateTime EndUtc);

    /// <summary>
    /// Builds the week from today's local business-day start T: the window starts at T minus six
    /// days, edge i is that start plus i days, and the end is T plus one day. Example: with T at
    /// 06:00 today, the edges are 06:00 on each of the six previous days and today, and EndUtc is
    /// 06:00 tomorrow.
    /// </summary>
    internal static WeekWindow BuildWeekWindow(int startHour, DateTime nowLocal)
    {
        var todayStartLocal = BusinessDayBoundary.ResolveStartLocal(startHour, nowLocal);
        var windowStartLocal = todayStartLocal.AddDays(-(WeekDays - 1));

        var days = new DateOnly[WeekDays];
        var edgesUtc = new DateTime[WeekDays];
        for (var i = 0; i < WeekDays; i++)
        {
            var shiftedDay = windowStartLocal.AddDays(i);
            days[i] = DateOnly.FromDateTime(shiftedDay);
            // Each edge is converted to UTC on its own, so a day on the far side of a
            // daylight-saving change gets its own offset instead of a fixed 24-hour step.
            edgesUtc[i] = shiftedDay.ToUniversalTime();
        }

        // Exclusive upper bound = the start of the next business day.
        var endUtc = todayStartLocal.AddDays(1).ToUniversalTime();

        return new WeekWindow(days, edgesUtc, endUtc);
    }

    /// <summary>
    /// Returns up to max recent sessions whose identity matches a user flag, newest first. The flag
    /// keys load first, and an empty set or a failed load returns an empty list without reading
    /// sessions.
    /// </summary>
    public IReadOnlyList<SessionSummary> GetRecentFlagged(int max)
    {
        if (max <= 0) return Array.Empty<SessionSummary>();

        HashSet<string> flaggedKeys;
        try
        {
            flaggedKeys = LoadFlaggedAnnotationKeys();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "GetRecentFlagged: user_flags read failed; returning empty list");
            return Array.Empty<SessionSummary>();
        }

        if (flaggedKeys.Count == 0) return Array.Empty<SessionSummary>();

        // Only the newest window rows are scanned, so flagged sessions older than that are not
        // returned. Example: max 10 gives max(500, 1000) = 1000 rows; max 40 gives 2000.
        var window = Math.Max(max * SessionWindowMultiplier, MinSessionWindow);
        var matched = new List<SessionSummary>(max);

        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT
                    session_id, captured_at_utc, verdict, scanner_family, folder_path,
                    id_number, first_name, last_name, sex, document_type, nationality,
                    date_of_birth, issuing_state, is_uploaded, primary_reason
                FROM sessions ORDER BY captured_at_utc DESC LIMIT $window;
                """;
            command.Parameters.AddWithValue("$window", window);

            using var reader = command.ExecuteReader();
            // The count check stops the scan as soon as max matches are collected.
            while (reader.Read() && matched.Count < max)
            {
                // Uses the plain mapper, so these summaries have ban and watch false, no profile
                // and zero previous count.
                var summary = MapSummary(reader);
                if (!IsFlagged(flaggedKeys, summary)) continue;
                matched.Add(summary);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex,
                "GetRecentFlagged: session window read failed; returning what we matched so far ({Count} rows)",
                matched.Count);
        }

        return matched;
    }

    /// <summary>
    /// Matches a session when any lookup key derived from its id number, names or birth date
    /// appears in the flag set, using the same ordinal comparison as the set.
    /// </summary>
    private static bool IsFlagged(HashSet<string> flaggedKeys, SessionSummary summary)
    {
        var candidates = UserAnnotationKey.LookupCandidates(
            summary.IdNumber, summary.FirstName, summary.LastName, summary.DateOfBirth);

        foreach (var candidate in candidates)
        {
            if (flaggedKeys.Contains(candidate.Value)) return true;
        }
        return false;
    }

    /// <summary>
    /// Reads every distinct flag key, skipping NULL and empty values, into an ordinal set.
    /// Exceptions propagate; both callers catch them and return an empty list.
    /// </summary>
    private HashSet<string> LoadFlaggedAnnotationKeys()
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT DISTINCT annotation_key FROM user_flags;";

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (reader.IsDBNull(0)) continue;
            var raw = reader.GetString(0);
            if (!string.IsNullOrEmpty(raw)) set.Add(raw);
        }
        return set;
    }

    /// <summary>
    /// Looks a session up in the index first; if it is missing or the query throws, it falls back
    /// to the folder walk while the marker is absent. Null or blank ids throw.
    /// </summary>
    public SessionSummary? GetById(string sessionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT
                    session_id, captured_at_utc, verdict, scanner_family, folder_path,
                    id_number, first_name, last_name, sex, document_type, nationality,
                    date_of_birth, issuing_state, is_uploaded, primary_reason
                FROM sessions WHERE session_id = $session_id LIMIT 1;
                """;
            command.Parameters.AddWithValue("$session_id", sessionId);

            using var reader = command.ExecuteReader();
            // An index hit is mapped without ban, watch or duplicate data.
            if (reader.Read())
                return MapSummary(reader);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex,
                "GetById failed against SQLite for {SessionId}; falling back to legacy walker", sessionId);
        }

        if (_folderReader is null) return null;
        if (IsLegacyBackfillComplete()) return null;

        // This walk sits outside any try block, so a reader failure here reaches the caller, and
        // the first folder row with an ordinally equal id is returned.
        var legacyRows = _folderReader.ReadAll(_legacyBasePath);
        foreach (var folderRow in legacyRows)
        {
            if (!string.Equals(folderRow.SessionId, sessionId, StringComparison.Ordinal))
                continue;
            return new SessionSummary(
                SessionId: folderRow.SessionId,
                Verdict: "—",
                ScannerFamily: "—",
                CapturedAtUtc: folderRow.ScannedAtUtc,
                FolderPath: folderRow.DirectoryPath,
                IdNumber: folderRow.IdNumber,
                FirstName: folderRow.FirstName,
                LastName: folderRow.LastName,
                IsUploaded: folderRow.IsUploaded,
                Sex: folderRow.Sex,
                DocumentType: folderRow.DocumentType,
                Nationality: folderRow.Nationality,
                DateOfBirth: folderRow.DateOfBirth,
                IssuingState: folderRow.IssuingState);
        }

        return null;
    }

    /// <summary>
    /// Reads the newest limit rows with their current ban and watch status. On failure it returns
    /// whatever rows were read before the throw, possibly none, which lets GetRecent still merge
    /// folder rows.
    /// </summary>
    private List<SessionSummary> ReadFromIndex(int limit)
    {
        var rows = new List<SessionSummary>();

        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            // The EXISTS checks look up the current list entries at read time; a NULL or empty id
            // number is never counted as banned or watched.
            command.CommandText = """
                SELECT
                    s.session_id, s.captured_at_utc, s.verdict, s.scanner_family, s.folder_path,
                    s.id_number, s.first_name, s.last_name, s.sex, s.document_type, s.nationality,
                    s.date_of_birth, s.issuing_state, s.is_uploaded, s.primary_reason,
                    CASE WHEN s.id_number IS NOT NULL AND s.id_number <> '' AND EXISTS (
                        SELECT 1 FROM watch_ban_list b
                        WHERE b.list_type = 'Ban' AND b.id_number = s.id_number
                    ) THEN 1 ELSE 0 END AS is_banned,
                    CASE WHEN s.id_number IS NOT NULL AND s.id_number <> '' AND EXISTS (
                        SELECT 1 FROM watch_ban_list b
                        WHERE b.list_type = 'Watch' AND b.id_number = s.id_number
                    ) THEN 1 ELSE 0 END AS is_watched
                FROM sessions s ORDER BY s.captured_at_utc DESC LIMIT $limit;
                """;
            command.Parameters.AddWithValue("$limit", limit);

            using var reader = command.ExecuteReader();
            while (reader.Read())
                rows.Add(MapSummaryWithBanWatch(reader));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Index read failed; gallery will fall back to the legacy walker");
        }

        return rows;
    }

    /// <summary>
    /// Gallery page of the newest sessions with ban, watch, previous-visit and duplicate data. A
    /// limit of zero or less returns empty, and flaggedOnly switches to the windowed flag scan.
    /// </summary>
    public IReadOnlyList<SessionSummary> GetRecentForGallery(int limit, bool flaggedOnly)
    {
        if (limit <= 0) return Array.Empty<SessionSummary>();

        if (flaggedOnly) return GetRecentForGalleryFlagged(limit);

        var rows = new List<SessionSummary>(limit);
        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            // The template ends at the FROM clause, so ordering and the limit parameter are
            // appended here with a leading space.
            command.CommandText = _gallerySelectSql + " ORDER BY s.captured_at_utc DESC LIMIT $limit;";
            command.Parameters.AddWithValue("$limit", limit);

            using var reader = command.ExecuteReader();
            while (reader.Read())
                rows.Add(MapGallerySummary(reader));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex,
                "GetRecentForGallery failed against SQLite; gallery will render whatever rows we read so far ({Count})",
                rows.Count);
        }

        return rows;
    }

    /// <summary>
    /// Same flag filter and window sizing as GetRecentFlagged, but over the gallery projection, so
    /// matches keep their ban, watch and duplicate fields.
    /// </summary>
    private List<SessionSummary> GetRecentForGalleryFlagged(int max)
    {
        HashSet<string> flaggedKeys;
        try
        {
            flaggedKeys = LoadFlaggedAnnotationKeys();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "GetRecentForGallery (flagged): user_flags read failed; returning empty list");
            return new List<SessionSummary>(0);
        }

        if (flaggedKeys.Count == 0) return new List<SessionSummary>(0);

        var window = Math.Max(max * SessionWindowMultiplier, MinSessionWindow);
        var matched = new List<SessionSummary>(max);

        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = _gallerySelectSql + " ORDER BY s.captured_at_utc DESC LIMIT $window;";
            command.Parameters.AddWithValue("$window", window);

            using var reader = command.ExecuteReader();
            while (reader.Read() && matched.Count < max)
            {
                var summary = MapGallerySummary(reader);
                if (!IsFlagged(flaggedKeys, summary)) continue;
                matched.Add(summary);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex,
                "GetRecentForGallery (flagged): session window read failed; returning what we matched so far ({Count} rows)",
                matched.Count);
        }

        return matched;
    }

    /// <summary>
    /// Fixed window length shared by the week arrays, the bucket bounds check and BuildWeekWindow.
    /// </summary>
    private const int WeekDays = 7;

    // One statement, one scan over the sessions index: each row falls into the
    // newest day whose start edge it reaches, so bucket indices match
    // WeekWindow.Days.
    private const string WeeklyStatsSql = """
        SELECT
            CASE
                WHEN captured_at_utc >= $d6 THEN 6
                WHEN captured_at_utc >= $d5 THEN 5
                WHEN captured_at_utc >= $d4 THEN 4
                WHEN captured_at_utc >= $d3 THEN 3
                WHEN captured_at_utc >= $d2 THEN 2
                WHEN captured_at_utc >= $d1 THEN 1
                ELSE 0
            END                                                      AS bucket,
            SUM(CASE WHEN verdict = 'Allow'        THEN 1 ELSE 0 END) AS allowed,
            SUM(CASE WHEN verdict = 'Deny'         THEN 1 ELSE 0 END) AS denied,
            SUM(CASE WHEN verdict = 'ManualReview' THEN 1 ELSE 0 END) AS manual_review,
            SUM(CASE WHEN verdict NOT IN ('Allow','Deny','ManualReview')
                     THEN 1 ELSE 0 END)                              AS other
        FROM sessions
        WHERE captured_at_utc >= $d0 AND captured_at_utc < $end
        GROUP BY bucket;
        """;

    // Bounds the post-read flagged scans in GetRecentFlagged and
    // GetRecentForGalleryFlagged.
    private const int SessionWindowMultiplier = 50;
    /// <summary>
    /// Lower bound on the scan window, so small page sizes still look back at least this many
    /// sessions.
    /// </summary>
    private const int MinSessionWindow = 1000;

/// <summary>
/// Gallery projection used by both gallery paths; the placeholder must be replaced before use.
/// prev_count counts earlier sessions of the same profile (ties on time broken by session id) or,
/// without a profile, of the same non-empty id number with a strictly earlier time. dup_seconds is
/// the whole-second gap to the nearest earlier match within the window, or NULL. Example: with a
/// 300-second window, a match 120 s earlier gives 120, while one only 400 s earlier gives NULL.
/// </summary>
private const string GallerySelectSqlTemplate = """
        SELECT
            s.session_id, s.captured_at_utc, s.verdict, s.scanner_family, s.folder_path,
            s.id_number, s.first_name, s.last_name, s.sex, s.document_type, s.nationality,
            s.date_of_birth, s.issuing_state, s.is_uploaded, s.profile_id,
            CASE WHEN s.id_number IS NOT NULL AND s.id_number <> '' AND EXISTS (
                SELECT 1 FROM watch_ban_list b
                WHERE b.list_type = 'Ban' AND b.id_number = s.id_number
            ) THEN 1 ELSE 0 END AS is_banned,
            CASE WHEN s.id_number IS NOT NULL AND s.id_number <> '' AND EXISTS (
                SELECT 1 FROM watch_ban_list b
                WHERE b.list_type = 'Watch' AND b.id_number = s.id_number
            ) THEN 1 ELSE 0 END AS is_watched,
            CASE
                WHEN s.profile_id IS NOT NULL THEN
                    (SELECT COUNT(*) FROM sessions sub
                     WHERE sub.profile_id = s.profile_id
                       AND (sub.captured_at_utc < s.captured_at_utc
                            OR (sub.captured_at_utc = s.captured_at_utc AND sub.session_id < s.session_id)))
                WHEN s.id_number IS NOT NULL AND s.id_number <> '' THEN
                    (SELECT COUNT(*) FROM sessions sub
                     WHERE sub.id_number = s.id_number
                       AND sub.session_id <> s.session_id
                       AND sub.captured_at_utc < s.captured_at_utc)
                ELSE 0
            END AS prev_count,
            CASE
                WHEN s.profile_id IS NOT NULL THEN
                    (SELECT CAST((JULIANDAY(s.captured_at_utc)-JULIANDAY(sub.captured_at_utc))*86400 AS INTEGER)
                     FROM sessions sub
                     WHERE sub.profile_id = s.profile_id
                       AND sub.session_id <> s.session_id
                       AND sub.captured_at_utc < s.captured_at_utc
                       AND (JULIANDAY(s.captured_at_utc)-JULIANDAY(sub.captured_at_utc))*86400 <= __DUP_WINDOW_SECONDS__
                     ORDER BY sub.captured_at_utc DESC LIMIT 1)
                WHEN s.id_number IS NOT NULL AND s.id_number <> '' THEN
                    (SELECT CAST((JULIANDAY(s.captured_at_utc)-JULIANDAY(sub.captured_at_utc))*86400 AS INTEGER)
                     FROM sessions sub
                     WHERE sub.id_number = s.id_number
                       AND sub.session_id <> s.session_id
                       AND sub.captured_at_utc < s.captured_at_utc
                       AND (JULIANDAY(s.captured_at_utc)-JULIANDAY(sub.captured_at_utc))*86400 <= __DUP_WINDOW_SECONDS__
                     ORDER BY sub.captured_at_utc DESC LIMIT 1)
                ELSE NULL
            END AS dup_seconds
        FROM sessions s
        """;

    private const string SelectColumnsSql = """

        SELECT
            session_id, captured_at_utc, verdict, scanner_family, folder_path,
            id_number, first_name, last_name, sex, document_type, nationality,
            date_of_birth, issuing_state, is_uploaded, primary_reason
        FROM sessions
        """;

    private const string SelectColumnsSqlWithBanWatch = """

        SELECT
            s.session_id, s.captured_at_utc, s.verdict, s.scanner_family, s.folder_path,
            s.id_number, s.first_name, s.last_name, s.sex, s.document_type, s.nationality,
            s.date_of_birth, s.issuing_state, s.is_uploaded, s.primary_reason,
            CASE WHEN s.id_number IS NOT NULL AND s.id_number <> '' AND EXISTS (
                SELECT 1 FROM watch_ban_list b
                WHERE b.list_type = 'Ban' AND b.id_number = s.id_number
            ) THEN 1 ELSE 0 END AS is_banned,
            CASE WHEN s.id_number IS NOT NULL AND s.id_number <> '' AND EXISTS (
                SELECT 1 FROM watch_ban_list b
                WHERE b.list_type = 'Watch' AND b.id_number = s.id_number
            ) THEN 1 ELSE 0 END AS is_watched
        FROM sessions s
        """;

    /// <summary>
    /// Floors the window to whole seconds and clamps negatives to zero, formatted without culture
    /// separators so the SQL stays valid. Example: 90.7 s becomes "90" and -5 s becomes "0".
    /// </summary>
    private static string BuildDuplicateWindowSeconds(TimeSpan identityWindow)
        => ((long)Math.Max(0, Math.Floor(identityWindow.TotalSeconds))).ToString(CultureInfo.InvariantCulture);

    // The gallery projection has profile_id at position 14 where the other
    // projections have primary_reason, followed by is_banned, is_watched,
    // prev_count and dup_seconds, so it needs its own mapper.
    private static SessionSummary MapGallerySummary(SqliteDataReader reader)
    {
        // Columns 0 to 4 are read without NULL checks, so a NULL in any of them throws during
        // mapping.
        var sessionId = reader.GetString(0);
        var capturedAt = ParseUtc(reader.GetString(1));
        var verdict = reader.GetString(2);
        var scannerFamily = reader.GetString(3);
        var folderPath = reader.GetString(4);
        var idNumber = reader.IsDBNull(5) ? null : reader.GetString(5);
        var firstName = reader.IsDBNull(6) ? null : reader.GetString(6);
        var lastName = reader.IsDBNull(7) ? null : reader.GetString(7);
        var sex = reader.IsDBNull(8) ? null : reader.GetString(8);
        var documentType = reader.IsDBNull(9) ? null : reader.GetString(9);
        var nationality = reader.IsDBNull(10) ? null : reader.GetString(10);
        var dob = reader.IsDBNull(11) ? (DateOnly?)null : ParseDateOnly(reader.GetString(11));
        var issuingState = reader.IsDBNull(12) ? null : reader.GetString(12);
        var uploaded = !reader.IsDBNull(13) && reader.GetInt64(13) != 0;

        long? profileId = reader.IsDBNull(14) ? null : reader.GetInt64(14);

        var isBanned = !reader.IsDBNull(15) && reader.GetInt64(15) != 0;
        var isWatched = !reader.IsDBNull(16) && reader.GetInt64(16) != 0;

        // prev_count is never NULL in practice since each branch yields a count or 0; the check
        // only guards the cast.
        var prevCount = reader.IsDBNull(17) ? 0 : (int)reader.GetInt64(17);
        int? dupSeconds = reader.IsDBNull(18) ? null : (int)reader.GetInt64(18);

        return new SessionSummary(
            SessionId: sessionId,
            Verdict: verdict,
            ScannerFamily: scannerFamily,
            CapturedAtUtc: capturedAt,
            FolderPath: folderPath,
            IdNumber: idNumber,
            FirstName: firstName,
            LastName: lastName,
            IsUploaded: uploaded,
            Sex: sex,
            DocumentType: documentType,
            Nationality: nationality,
            DateOfBirth: dob,
            IssuingState: issuingState,
            ProfileId: profileId,
            PrevCount: prevCount,
            DupSeconds: dupSeconds,
            IsCurrentlyBanned: isBanned,
            IsCurrentlyWatched: isWatched,
            PrimaryReason: null);
    }

    /// <summary>
    /// Start hour from user settings; missing settings or a load failure both give 0, meaning
    /// midnight. The value is passed on without range checks.
    /// </summary>
    private int ResolveBusinessDayStartHour()
    {
        try
        {
            return _userSettings?.Load().BusinessDayStartHour ?? 0;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Could not load BusinessDayStartHour; defaulting to midnight");
            return 0;
        }
    }

    /// <summary>
    /// UTC start of the current business day, which GetTodayStats uses as its lower bound.
    /// </summary>
    internal DateTime ResolveBusinessDayStartUtc()
        => BusinessDayBoundary.ResolveStartUtc(ResolveBusinessDayStartHour(), DateTime.Now);

    /// <summary>
    /// Maps the fifteen-column projection used by GetById and GetRecentFlagged; the fields that
    /// projection lacks take neutral defaults.
    /// </summary>
    private static SessionSummary MapSummary(SqliteDataReader reader)
    {
        var sessionId = reader.GetString(0);
        var capturedAt = ParseUtc(reader.GetString(1));
        var verdict = reader.GetString(2);
        var scannerFamily = reader.GetString(3);
        var folderPath = reader.GetString(4);
        var idNumber = reader.IsDBNull(5) ? null : reader.GetString(5);
        var firstName = reader.IsDBNull(6) ? null : reader.GetString(6);
        var lastName = reader.IsDBNull(7) ? null : reader.GetString(7);
        var sex = reader.IsDBNull(8) ? null : reader.GetString(8);
        var documentType = reader.IsDBNull(9) ? null : reader.GetString(9);
        var nationality = reader.IsDBNull(10) ? null : reader.GetString(10);
        var dob = reader.IsDBNull(11) ? (DateOnly?)null : ParseDateOnly(reader.GetString(11));
        var issuingState = reader.IsDBNull(12) ? null : reader.GetString(12);
        var uploaded = !reader.IsDBNull(13) && reader.GetInt64(13) != 0;
        var primaryReason = reader.IsDBNull(14) ? null : reader.GetString(14);

        return new SessionSummary(
            SessionId: sessionId,
            Verdict: verdict,
            ScannerFamily: scannerFamily,
            CapturedAtUtc: capturedAt,
            FolderPath: folderPath,
            IdNumber: idNumber,
            FirstName: firstName,
            LastName: lastName,
            IsUploaded: uploaded,
            Sex: sex,
            DocumentType: documentType,
            Nationality: nationality,
            DateOfBirth: dob,
            IssuingState: issuingState,
            ProfileId: null,
            PrevCount: 0,
            DupSeconds: null,
            IsCurrentlyBanned: false,
            IsCurrentlyWatched: false,
            PrimaryReason: primaryReason);
    }

    /// <summary>
    /// Same as MapSummary plus ban and watch flags in columns 15 and 16, matching ReadFromIndex's
    /// projection.
    /// </summary>
    private static SessionSummary MapSummaryWithBanWatch(SqliteDataReader reader)
    {
        var sessionId = reader.GetString(0);
        var capturedAt = ParseUtc(reader.GetString(1));
        var verdict = reader.GetString(2);
        var scannerFamily = reader.GetString(3);
        var folderPath = reader.GetString(4);
        var idNumber = reader.IsDBNull(5) ? null : reader.GetString(5);
        var firstName = reader.IsDBNull(6) ? null : reader.GetString(6);
        var lastName = reader.IsDBNull(7) ? null : reader.GetString(7);
        var sex = reader.IsDBNull(8) ? null : reader.GetString(8);
        var documentType = reader.IsDBNull(9) ? null : reader.GetString(9);
        var nationality = reader.IsDBNull(10) ? null : reader.GetString(10);
        var dob = reader.IsDBNull(11) ? (DateOnly?)null : ParseDateOnly(reader.GetString(11));
        var issuingState = reader.IsDBNull(12) ? null : reader.GetString(12);
        var uploaded = !reader.IsDBNull(13) && reader.GetInt64(13) != 0;
        var primaryReason = reader.IsDBNull(14) ? null : reader.GetString(14);
        var isBanned = !reader.IsDBNull(15) && reader.GetInt64(15) != 0;
        var isWatched = !reader.IsDBNull(16) && reader.GetInt64(16) != 0;

        return new SessionSummary(
            SessionId: sessionId,
            Verdict: verdict,
            ScannerFamily: scannerFamily,
            CapturedAtUtc: capturedAt,
            FolderPath: folderPath,
            IdNumber: idNumber,
            FirstName: firstName,
            LastName: lastName,
            IsUploaded: uploaded,
            Sex: sex,
            DocumentType: documentType,
            Nationality: nationality,
            DateOfBirth: dob,
            IssuingState: issuingState,
            ProfileId: null,
            PrevCount: 0,
            DupSeconds: null,
            IsCurrentlyBanned: isBanned,
            IsCurrentlyWatched: isWatched,
            PrimaryReason: primaryReason);
    }

    /// <summary>
    /// Text without an offset is read as UTC, and text with an offset is converted to UTC;
    /// unparseable or blank text gives null, which GetRecent sorts last.
    /// </summary>
    private static DateTime? ParseUtc(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (DateTime.TryParse(
            raw,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var dt))
            return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
        return null;
    }

    /// <summary>
    /// Parses birth dates in invariant culture; blank or unparseable text gives null instead of
    /// throwing.
    /// </summary>
    private static DateOnly? ParseDateOnly(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        return DateOnly.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : null;
    }

    /// <summary>
    /// SQLite integers arrive as long and are narrowed with an unchecked cast; any other value goes
    /// through int.TryParse on its text, and NULL or unparseable input gives 0.
    /// </summary>
    private static int ReadIntOrZero(SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal)) return 0;
        var raw = reader.GetValue(ordinal);
        return raw switch
        {
            long l => (int)l,
            int i => i,
            _ => int.TryParse(raw?.ToString(), out var parsed) ? parsed : 0,
        };
    }
}
