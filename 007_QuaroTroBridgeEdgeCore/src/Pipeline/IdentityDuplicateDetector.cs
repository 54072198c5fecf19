/*
 * Decides whether the patron on a new scan was already scanned in a different session within a
 * configured window, and reports how long ago that was and what verdict the earlier session got.
 * CheckIdentity builds a match key from the barcode data, then asks the SQLite session index. It
 * falls back to walking the session folders and reading each meta.json when the index does not
 * answer or the index marker file is absent. Both paths feed candidate rows through Consider,
 * which applies the window, tests the identity and keeps the newest hit in a per-call
 * IdentityLookup. IsDuplicate only forwards to an optional content-hash detector. The only state
 * kept between calls is the cached marker flag.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Identity-based duplicate detector: flags a patron re-scan by SA ID number, or by
/// first name + surname + date of birth, when a <em>different</em> prior session for the
/// <em>same</em> patron was captured within a configurable window (ARB §6.4).
///
/// <para><b>Lookup:</b> when an <see cref="ISessionDatabase"/> is available, the SQLite session index
/// drives an indexed query — newest first, capped at
/// <see cref="DuplicateDetectionOptions.MaxFoldersScanned"/>. When the database is absent, the query
/// fails, or the index marker is not yet on disk, the detector walks the session folders
/// newest-first and reads each <c>meta.json</c>. Both paths compare the window as UTC, and both break
/// ties on an identical capture stamp by session id desc.</para>
///
/// <para><b>Name+DOB matching:</b> first name and surname are trimmed and compared case-insensitively;
/// the date of birth is normalized to yyyyMMdd. Rows missing any of the three never name-match.</para>
///
/// <para>The prior session's verdict, when recorded, is carried on the result.</para>
/// </summary>
public sealed partial class IdentityDuplicateDetector : IDuplicateDetector
{
    /// <summary>
    /// Snake-case naming maps meta.json keys such as captured_at_utc and id_number onto
    /// MetaSnapshot's properties, and case-insensitive matching also accepts other casings of those
    /// keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>Length of the yyyyMMddHHmmssfff stamp carried in a session id.</summary>
    private const int SessionIdTimestampLength = 17;

    /// <summary>Clock-skew allowance applied when pre-filtering session folders by the stamp in
    /// their id.</summary>
    private static readonly TimeSpan SessionIdSkew = TimeSpan.FromMinutes(10);

    private readonly IOptions<DuplicateDetectionOptions> _options;
    private readonly IOptions<SessionStorageOptions> _storage;
    private readonly TimeProvider _time;
    private readonly ILogger<IdentityDuplicateDetector> _logger;
    /// <summary>
    /// Optional; when it is null, IsDuplicate returns false whatever the options say.
    /// </summary>
    private readonly ContentHashDuplicateDetector? _contentHashFallback;
    /// <summary>
    /// Opens each meta.json during the folder walk; the constructor supplies a default store when
    /// none is injected.
    /// </summary>
    private readonly ISessionStore _store;
    /// <summary>
    /// When null, TryMatchFromIndex returns false at once, so every check walks the folders.
    /// </summary>
    private readonly ISessionDatabase? _database;
    /// <summary>
    /// Path of the durable <c>.session_index_v1</c> marker. Once it is on disk the index is taken
    /// to cover every session folder, so the folder fallback is skipped after a successful index
    /// lookup.
    /// </summary>
    private readonly string _indexMarkerPath;
    /// <summary>
    /// Flips to true the first time the marker file is seen and is never reset, so the file is not
    /// probed again after that.
    /// </summary>
    private bool _indexCoversEveryFolder;

    public IdentityDuplicateDetector(
        IOptions<DuplicateDetectionOptions> options,
        IOptions<SessionStorageOptions> storage,
        ILogger<IdentityDuplicateDetector> logger,
        TimeProvider? time = null,
        ContentHashDuplicateDetector? contentHashFallback = null,
        ISessionStore? store = null,
        ISessionDatabase? database = null)
    {
        _options = options;
        _storage = storage;
        _time = time ?? TimeProvider.System;
        _logger = logger;
        _contentHashFallback = contentHashFallback;
        _store = store ?? DpapiSessionStore.CreateUnlogged();
        _database = database;
        // The marker path uses the configured base path, or the default base path when that is
        // blank; the folder walk uses only the configured value and does nothing when it is blank.
        var durableRoot = storage.Value.BasePath;
        var resolvedRoot = !string.IsNullOrWhiteSpace(durableRoot)
            ? durableRoot
            : SessionStorageOptions.ResolveDefaultBasePath();
        _indexMarkerPath = Path.Combine(resolvedRoot, ".session_index_v1");
    }

    /// <inheritdoc />
    public bool IsDuplicate(string sessionId, byte[] primaryImage)
    {
        // The content-hash check runs only when the option is on and a detector was injected.
        if (!_options.Value.EnableContentHashFallback || _contentHashFallback is null)
        {
            return false;
        }

        return _contentHashFallback.IsDuplicate(sessionId, primaryImage);
    }

    /// <inheritdoc />
    public DuplicateCheckResult CheckIdentity(ExtractedBarcodeData barcodeData, string sessionId, DateTime utcNow)
    {
        // With no usable id number and no complete first name, surname and birth date, there is
        // nothing to compare, so no lookup is made.
        if (!TryBuildMatchKey(barcodeData, out var key))
        {
            _logger.LogDebug(
                "Identity duplicate check skipped for session {SessionId}: no matchable id_number or first+last+DOB",
                sessionId);
            return DuplicateCheckResult.NotDuplicate;
        }

        var window = _options.Value.IdentityWindow;
        // A zero or negative window turns the identity check off.
        if (window <= TimeSpan.Zero)
        {
            return DuplicateCheckResult.NotDuplicate;
        }

        var stopwatch = Stopwatch.StartNew();
        // Clamps the cap to at least 1; for example, MaxFoldersScanned of 0 or -5 becomes 1, so
        // neither the SQL LIMIT nor the folder cap can be zero.
        var cap = Math.Max(1, _options.Value.MaxFoldersScanned);
        // Created fresh for each call, so counters and the best match never carry over between
        // checks.
        var lookup = new IdentityLookup();

        var indexAnswered = TryMatchFromIndex(lookup, key, sessionId, utcNow, window, cap);
        // The folder walk runs when the index did not answer, or when it answered but the marker
        // is absent; the marker is probed only in the second case. Both paths write into the same
        // lookup, so a folder row replaces an index hit only if it is newer, or has the same stamp
        // and a higher session id.
        if (!indexAnswered || !IndexCoversEveryFolder())
        {
            MatchFromFolders(lookup, key, sessionId, utcNow, window, cap);
        }

        stopwatch.Stop();
        // A match captured 90 minutes before utcNow gives an elapsed time of 1:30 and the alert
        // "Same person scanned 1 hour and 30 minutes ago".
        var result = lookup.BestCapturedAtUtc is { } capturedAt
            ? new DuplicateCheckResult(
                true,
                utcNow - capturedAt,
                FormatAlert(utcNow - capturedAt),
                lookup.BestVerdict,
                lookup.BestSessionId)
            : DuplicateCheckResult.NotDuplicate;

        if (result.IsDuplicate && lookup.BestCapturedAtUtc is { } hit)
        {
            // The logged minutes are truncated while the alert rounds; at 89.6 minutes the log
            // shows 89 but the alert says 1 hour and 30 minutes.
            var elapsed = utcNow - hit;
            _logger.LogInformation(
                "Identity duplicate detected for session {SessionId} against {MatchFolder} (elapsed={ElapsedMinutes}m, source={Source}, priorVerdict={PriorVerdict}, indexRows={IndexRows}, metaReads={MetaReads}, lookup={LookupMs}ms)",
                sessionId,
                lookup.BestSessionId,
                (int)elapsed.TotalMinutes,
                lookup.BestSource,
                lookup.BestVerdict?.ToString() ?? "Unknown",
                lookup.IndexRows,
                lookup.MetaReads,
                stopwatch.ElapsedMilliseconds);
            return result;
        }

        // The counters show where candidates dropped out: rows or folders seen, meta files read,
        // rows inside the window, and whether the cap stopped the scan.
        _logger.LogInformation(
            "Identity duplicate check: no match for session {SessionId} " +
            "(windowMinutes={WindowMinutes}, indexAnswered={IndexAnswered}, indexRows={IndexRows}, candidates={Candidates}, metaReads={MetaReads}, inWindow={InWindow}, capHit={CapHit}, lookup={LookupMs}ms)",
            sessionId,
            (int)window.TotalMinutes,
            indexAnswered,
            lookup.IndexRows,
            lookup.Candidates,
            lookup.MetaReads,
            lookup.InWindowCandidates,
            lookup.CapHit,
            stopwatch.ElapsedMilliseconds);
        return DuplicateCheckResult.NotDuplicate;
    }

    /// <summary>
    /// Answers from the SQLite index — newest in-window rows, skipping the current session,
    /// capped at <paramref name="cap"/>, session id desc at identical capture stamps.
    /// Returns false when the database is unavailable or the query fails so the caller can fall
    /// back to the folder walk.
    /// </summary>
    private bool TryMatchFromIndex(
        IdentityLookup lookup,
        IdentityMatchKey key,
        string sessionId,
        DateTime utcNow,
        TimeSpan window,
        int cap)
    {
        if (_database is null)
        {
            return false;
        }

        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            // The query filters only by window and current session, not by identity. All in-window
            // rows come back and Consider does the matching, so LIMIT caps the rows examined
            // rather than the matches. The ORDER BY uses the same tie-break as Consider.
            command.CommandText =
                """
                SELECT session_id, captured_at_utc, verdict, id_number,
                       first_name, last_name, date_of_birth
                  FROM sessions
                 WHERE captured_at_utc >= $windowStart
                   AND session_id <> $current
                 ORDER BY captured_at_utc DESC, session_id DESC
                 LIMIT $cap;
                """;
            // The window start is utcNow minus the window; at 12:00 with a 30-minute window it is
            // 11:30.
            command.Parameters.AddWithValue("$windowStart", SessionIndexWriter.FormatUtc(utcNow - window));
            command.Parameters.AddWithValue("$current", sessionId);
            command.Parameters.AddWithValue("$cap", cap);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Counts every returned row, whether or not it matches, for the cap check below.
                lookup.IndexRows++;
                var priorId = reader.GetString(0);
                // A stamp that ParseUtc cannot read becomes null, and Consider then skips that
                // row.
                var meta = new MetaSnapshot
                {
                    CapturedAtUtc = ParseUtc(reader.GetString(1)),
                    Verdict = reader.IsDBNull(2) ? null : reader.GetString(2),
                    IdNumber = reader.IsDBNull(3) ? null : reader.GetString(3),
                    FirstName = reader.IsDBNull(4) ? null : reader.GetString(4),
                    LastName = reader.IsDBNull(5) ? null : reader.GetString(5),
                    Dob = reader.IsDBNull(6) ? null : reader.GetString(6)
                };
                Consider(lookup, meta, priorId, sessionId, key, utcNow, window, "index");
            }

            // Hitting the limit means older in-window rows may have been cut off, but the index
            // still counts as having answered.
            if (lookup.IndexRows >= cap)
            {
                lookup.CapHit = true;
                _logger.LogWarning(
                    "Identity duplicate index lookup hit MaxFoldersScanned={Cap} for session {SessionId}; a rescan older than the newest {Cap} in-window sessions could be missed",
                    cap,
                    sessionId,
                    cap);
            }

            // Zero rows also counts as an answer, so the folder walk is skipped whenever the
            // marker exists.
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, including one part-way through reading, makes the folder walk run.
            // Matches and counters already written to the lookup are kept and share it with that
            // walk.
            _logger.LogWarning(
                ex,
                "Identity duplicate index lookup failed for session {SessionId}; falling back to the session folder walk",
                sessionId);
            return false;
        }
    }

    /// <summary>
    /// Folder walk: orders folders newest first by the stamp parsed from the folder name, or by
    /// <see cref="Directory.GetLastWriteTimeUtc(string)"/> when the name carries none; skips the
    /// current session folder; reads <c>meta.json</c> per candidate, stopping at
    /// <paramref name="cap"/>.
    /// </summary>
    private void MatchFromFolders(
        IdentityLookup lookup,
        IdentityMatchKey key,
        string sessionId,
        DateTime utcNow,
        TimeSpan window,
        int cap)
    {
        var basePath = _storage.Value.BasePath;
        if (string.IsNullOrWhiteSpace(basePath) || !Directory.Exists(basePath))
        {
            return;
        }

        string[] folders;
        try
        {
            folders = Directory.GetDirectories(basePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unable to enumerate session base path for identity duplicate check");
            return;
        }

        // The pre-filter widens the window by the skew on both sides; at 12:00 with a 30-minute
        // window, folders stamped before 11:20 or after 12:10 are dropped without reading their
        // meta.
        var oldest = utcNow - window - SessionIdSkew;
        var newest = utcNow + SessionIdSkew;
        var ordered = new List<(DateTime StartUtc, string Folder)>(folders.Length);
        foreach (var folder in folders)
        {
            var name = Path.GetFileName(folder);
            // The current session's own folder is skipped, ignoring case.
            if (string.Equals(name, sessionId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (TryParseSessionStartUtc(name, out var startedAtUtc))
            {
                if (startedAtUtc < oldest || startedAtUtc > newest)
                {
                    continue;
                }

                ordered.Add((startedAtUtc, folder));
                continue;
            }

            // Folders whose names carry no stamp are kept whatever their age and are placed by
            // last-write time.
            ordered.Add((SafeLastWriteUtc(folder), folder));
        }

        // Sorts newest first and breaks ties by descending path; every path shares the same base,
        // so this orders by folder name.
        ordered.Sort(static (a, b) =>
        {
            var byTime = b.StartUtc.CompareTo(a.StartUtc);
            return byTime != 0 ? byTime : string.CompareOrdinal(b.Folder, a.Folder);
        });

        foreach (var (_, folder) in ordered)
        {
            // The cap counts meta files actually opened, not folders, so folders without meta.json
            // never use it up. The walk does not stop at the first match, because the capture
            // stamp in meta.json need not follow the folder order.
            if (lookup.MetaReads >= cap)
            {
                lookup.CapHit = true;
                _logger.LogWarning(
                    "Identity duplicate folder walk hit MaxFoldersScanned={Cap} for session {SessionId}; remaining folders were not read",
                    cap,
                    sessionId);
                break;
            }

            lookup.Candidates++;
            var metaPath = Path.Combine(folder, "meta.json");
            if (!File.Exists(metaPath))
            {
                continue;
            }

            // Counted before parsing, so unreadable files still count toward the cap.
            lookup.MetaReads++;
            var meta = TryReadMeta(metaPath);
            if (meta is null)
            {
                continue;
            }

            // The prior session id is the folder name.
            Consider(lookup, meta, Path.GetFileName(folder), sessionId, key, utcNow, window, "folder");
        }
    }

    /// <summary>Shared window + match + pick-newest step for both lookups. Ties on an identical
    /// capture stamp go to the higher session id, as in the index query, so the two paths pick the
    /// same winner.</summary>
    private static void Consider(
        IdentityLookup lookup,
        MetaSnapshot meta,
        string priorSessionId,
        string currentSessionId,
        IdentityMatchKey key,
        DateTime utcNow,
        TimeSpan window,
        string source)
    {
        // The SQL <> comparison is case-sensitive, so this also drops an index row whose id
        // differs from the current one only by case.
        if (string.Equals(priorSessionId, currentSessionId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (meta.CapturedAtUtc is not { } capturedAt)
        {
            return;
        }

        var elapsed = utcNow - capturedAt;
        // The window is inclusive: with a 30-minute window, a capture exactly 30 minutes old still
        // counts.
        if (elapsed > window)
        {
            return;
        }

        if (elapsed < TimeSpan.Zero)
        {
            // A prior session stamped in the future must not count as a duplicate of "right now".
            return;
        }

        // Counts rows inside the window before the identity test, so the no-match log can tell
        // "nothing recent" from "recent but someone else".
        lookup.InWindowCandidates++;
        if (!IdentityMatches(meta, key))
        {
            return;
        }

        // The newest capture wins. At an equal stamp, the ordinally higher id wins, and an equal
        // id keeps the earlier hit. A session seen first in the index and again in the folder walk
        // therefore keeps "index" as its source.
        if (lookup.BestCapturedAtUtc is { } currentBest)
        {
            if (capturedAt < currentBest)
            {
                return;
            }

            if (capturedAt == currentBest
                && string.CompareOrdinal(priorSessionId, lookup.BestSessionId) <= 0)
            {
                return;
            }
        }

        lookup.BestCapturedAtUtc = capturedAt;
        lookup.BestSessionId = priorSessionId;
        // A missing or unrecognised verdict leaves BestVerdict null; the match still counts.
        lookup.BestVerdict = ParseVerdict(meta.Verdict);
        lookup.BestSource = source;
    }

    /// <summary>
    /// Probes the durable <c>.session_index_v1</c> marker; once found, the result is remembered
    /// for the lifetime of the detector.
    /// </summary>
    private bool IndexCoversEveryFolder()
    {
        if (_indexCoversEveryFolder)
        {
            return true;
        }

        try
        {
            // A missing marker is not cached, so it is probed again on each call until it appears.
            if (File.Exists(_indexMarkerPath))
            {
                _indexCoversEveryFolder = true;
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Session index marker probe at {Marker} threw; treating as absent", Path.GetFileName(_indexMarkerPath));
        }

        return false;
    }

    /// <summary>
    /// Session ids are <c>yyyyMMddHHmmssfff-suffix</c>; the first numeric hyphen segment of the
    /// stamp's length wins.
    /// </summary>
    internal static bool TryParseSessionStartUtc(string? sessionId, out DateTime startedAtUtc)
    {
        startedAtUtc = default;
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return false;
        }

        // Any hyphen segment may hold the stamp; the first segment that has 17 ASCII digits and
        // parses as a valid date-time is used, and later segments are ignored.
        var segments = sessionId.Split('-');
        foreach (var segment in segments)
        {
            if (segment.Length != SessionIdTimestampLength)
            {
                continue;
            }

            var numeric = true;
            foreach (var ch in segment)
            {
                if (!char.IsAsciiDigit(ch))
                {
                    numeric = false;
                    break;
                }
            }

            if (!numeric
                || !DateTime.TryParseExact(
                    segment,
                    "yyyyMMddHHmmssfff",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var parsed))
            {
                continue;
            }

            // AssumeUniversal with AdjustToUniversal already yields UTC; the kind is set
            // explicitly so comparisons against the UTC window bounds hold.
            startedAtUtc = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            return true;
        }

        return false;
    }

    /// <summary>Parses a stored capture stamp invariantly and normalizes it to a UTC
    /// <see cref="DateTime"/>. Returns null when the stamp is missing or unreadable.</summary>
    private static DateTime? ParseUtc(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // A stamp without an offset is read as UTC, and one with an offset is converted to UTC.
        if (!DateTime.TryParse(
                raw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed))
        {
            return null;
        }

        return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
    }

    private static DateTime SafeLastWriteUtc(string folder)
    {
        try
        {
            return Directory.GetLastWriteTimeUtc(folder);
        }
        catch
        {
            // On failure the folder gets the minimum time and sorts last in the newest-first
            // order.
            return DateTime.MinValue;
        }
    }

    private MetaSnapshot? TryReadMeta(string metaPath)
    {
        try
        {
            // A null stream from the store means no snapshot, like a file that cannot be read.
            using var stream = _store.OpenRead(metaPath);
            if (stream is null)
            {
                return null;
            }

            // A JSON null literal also yields a null snapshot; parse errors are caught below,
            // logged by file name only and skipped.
            return JsonSerializer.Deserialize<MetaSnapshot>(stream, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Skipping unreadable meta {MetaFile}", Path.GetFileName(metaPath));
            return null;
        }
    }

    private static bool IdentityMatches(MetaSnapshot meta, IdentityMatchKey key)
    {
        // The id number path runs first; an id that normalizes to empty never matches, and the
        // name and birth-date test is then tried.
        var priorIdNumber = NormalizeIdNumber(meta.IdNumber);
        if (key.HasIdNumber
            && priorIdNumber.Length > 0
            && string.Equals(key.IdNumber, priorIdNumber, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!key.HasNameDob)
        {
            return false;
        }

        // Only the prior row's names are trimmed here; they are compared with the key's names
        // ignoring case.
        var firstName = meta.FirstName?.Trim();
        var lastName = meta.LastName?.Trim();
        var dob = NormalizeDob(meta.Dob);
        if (string.IsNullOrWhiteSpace(firstName)
            || string.IsNullOrWhiteSpace(lastName)
            || string.IsNullOrWhiteSpace(dob))
        {
            return false;
        }

        return string.Equals(firstName, key.FirstName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(lastName, key.LastName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(dob, key.Dob, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Per-call accumulator: the best match found so far plus the diagnostic counters written to
    /// the log.
    /// </summary>
    private sealed class IdentityLookup
    {
        public DateTime? BestCapturedAtUtc { get; set; }

        public string? BestSessionId { get; set; }

        public DecisionVerdict? BestVerdict { get; set; }

        public int IndexRows { get; set; }

        public int Candidates { get; set; }

        public int MetaReads { get; set; }

        public int InWindowCandidates { get; set; }

        public bool CapHit { get; set; }

        public string BestSource { get; set; } = string.Empty;
    }

    /// <summary>
    /// HasIdNumber and HasNameDob say which of the two match routes this key can use; either may be
    /// true on its own.
    /// </summary>
    private readonly record struct IdentityMatchKey(
        string IdNumber,
        string FirstName,
        string LastName,
        string Dob,
        bool HasIdNumber,
        bool HasNameDob);

    /// <summary>Subset of the prior session's meta we need for matching + outcome.</summary>
    private sealed class MetaSnapshot
    {
        /// <summary>
        /// In the index path this comes from ParseUtc; in the folder walk it comes from
        /// System.Text.Json reading captured_at_utc.
        /// </summary>
        public DateTime? CapturedAtUtc { get; set; }

        public string? FirstName { get; set; }

        public string? LastName { get; set; }

        public string? Dob { get; set; }

        public string? IdNumber { get; set; }

        /// <summary>
        /// Kept as raw text; ParseVerdict turns it into the enum only when a match is kept.
        /// </summary>
        public string? Verdict { get; set; }
    }

    /// <summary>
    /// Tries DateOnly first, then DateTime, so a date followed by a time of day still yields its
    /// date. An eight-digit string that neither parser reads is returned unchanged and unvalidated,
    /// and anything else gives an empty string, which IdentityMatches treats as missing.
    /// </summary>
    internal static string NormalizeDob(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var text = raw.Trim();
        if (DateOnly.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dod))
        {
            return dod.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
        {
            return DateOnly.FromDateTime(dt).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        if (text.Length == 8 && text.All(char.IsDigit))
        {
            return text;
        }

        return string.Empty;
    }

    /// <summary>
    /// Formats a date in the same yyyyMMdd form as the string overload, so the two can be compared
    /// directly.
    /// </summary>
    internal static string NormalizeDob(DateOnly dob) =>
        dob.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    internal static string FormatAlert(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        // Math.Round rounds a midpoint to even, so 2.5 minutes gives 2. A result of 0 is raised to
        // 1, so a 20-second-old match reads "1 minute ago".
        var totalMinutes = (int)Math.Round(elapsed.TotalMinutes);
        if (totalMinutes <= 0)
        {
            totalMinutes = 1;
        }

        // 120 minutes gives "2 hours", 61 gives "1 hour and 1 minute", and 45 gives "45 minutes".
        var hours = totalMinutes / 60;
        var minutes = totalMinutes % 60;
        if (hours > 0 && minutes > 0)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "Same person scanned {0} hour{1} and {2} minute{3} ago",
                hours,
                hours == 1 ? string.Empty : "s",
                minutes,
                minutes == 1 ? string.Empty : "s");
        }

        if (hours > 0)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "Same person scanned {0} hour{1} ago",
                hours,
                hours == 1 ? string.Empty : "s");
        }

        return string.Format(
            CultureInfo.InvariantCulture,
            "Same person scanned {0} minute{1} ago",
            minutes,
            minutes == 1 ? string.Empty : "s");
    }

    internal static DecisionVerdict? ParseVerdict(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Matching ignores case after trimming; Enum.TryParse also accepts integer text, so a
        // numeric verdict string parses too.
        return Enum.TryParse<DecisionVerdict>(raw.Trim(), ignoreCase: true, out var v)
            ? v
            : null;
    }
}
