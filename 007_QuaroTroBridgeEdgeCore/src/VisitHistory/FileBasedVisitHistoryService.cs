using System.Globalization;
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.VisitHistory;

/// <summary>
/// File-based <see cref="IVisitHistoryService"/>. Enumerates every <c>meta.json</c> under the
/// configured session root, skipping system subtrees and reparse points, lazily deserializes
/// each, and returns entries whose first/last/id-number values match the operator query
/// (substring, case-insensitive).
/// </summary>
/// <remarks>
/// <para>
/// The enumeration deliberately skips every system / chain-of-custody subtree:
/// <c>_quarantine</c>, <c>_imported</c>, <c>audit</c>, and <c>chargebacks</c>. Including them
/// would surface integrity-suspect or archived entries as if they were clean captures.
/// Reparse points (NTFS junctions / symlinks) are not followed.
/// </para>
/// <para>
/// Scan time prefers the writer's wall-clock stamp
/// (<c>captured_at_utc</c> / <c>scan_local_time</c>) over <see cref="File.GetLastWriteTime(string)"/>
/// so the result mirrors what the operator actually scanned, not when the file was
/// last touched. The disk timestamp is a final fallback only.
/// </para>
/// <para>
/// Identity dedup keys on the id number when present, otherwise on first name, last name and
/// date of birth. On a manual <c>SearchAsync("john")</c> against a directory holding two metas
/// with the same identity but different session ids, only the first session in enumeration
/// order is returned.
/// </para>
/// <para>
/// Paging contract: collects at most <c>maxResults</c> matches before short-circuiting.
/// </para>
/// </remarks>
public sealed class FileBasedVisitHistoryService : IVisitHistoryService
{
    /// <summary>
    /// The snake_case policy maps captured_at_utc, scan_local_time and barcode_* onto these
    /// properties. Case-insensitive matching also accepts other casings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy       = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// System / chain-of-custody roots that the visit-history search must NEVER recurse into.
    /// Compared case-insensitively segment-by-segment against the relative path under each
    /// applicable search root. See the class-level docstring for per-subtree rationale.
    /// </summary>
    private static readonly HashSet<string> ExcludedSubtreeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "audit",
        "chargebacks",
        "_quarantine",
        "_imported",
    };

    /// <summary>
    /// Enumeration options that bound the recursive walk against symlink loops, transient
    /// I/O errors, and reparse-point cycles. <c>RecurseSubdirectories</c> alone walks every
    /// reachable directory; <c>IgnoreInaccessible</c> skips ACL-locked subtrees without
    /// throwing; <c>AttributesToSkip = ReparsePoint</c> refuses to descend through NTFS
    /// junctions / symlinks.
    /// </summary>
    private static readonly EnumerationOptions MetaEnumerationOptions = new()
    {
        RecurseSubdirectories     = true,
        IgnoreInaccessible        = true,
        AttributesToSkip          = FileAttributes.ReparsePoint,
    };

    private readonly IOptions<SessionStorageOptions> _storage;
    private readonly IOptions<RetentionOptions> _retention;
    private readonly ILogger<FileBasedVisitHistoryService> _logger;
    private readonly TimeProvider _time;
    // Reads the writer's DPAPI-protected metas transparently while still accepting legacy
    // cleartext ones; without this every encrypted meta would fail deserialization and the
    // history view would come back empty.
    private readonly ISessionStore _store;

    public FileBasedVisitHistoryService(
        IOptions<SessionStorageOptions> storage,
        IOptions<RetentionOptions> retention,
        ILogger<FileBasedVisitHistoryService> logger,
        TimeProvider? time = null,
        ISessionStore? store = null)
    {
        _storage   = storage;
        _retention = retention;
        _logger    = logger;
        _time      = time ?? TimeProvider.System;
        // Fallback keeps it transparent even when DI didn't register a store (tests etc.).
        _store     = store ?? DpapiSessionStore.CreateUnlogged();
    }

    public Task<IReadOnlyList<VisitHistoryEntry>> SearchAsync(string query, int maxResults, CancellationToken ct)
    {
        // A blank query or a non-positive cap returns an empty list without touching the disk.
        if (string.IsNullOrWhiteSpace(query) || maxResults <= 0)
        {
            return Task.FromResult<IReadOnlyList<VisitHistoryEntry>>(Array.Empty<VisitHistoryEntry>());
        }

        var roots    = BuildSearchRoots();
        var retention = _retention.Value.RetentionDays;
        // RetentionDays of 0 or below disables the window, and MinValue then acts as "no cutoff"
        // in every later check. With 30, the cutoff is local now minus 30 days.
        var cutoff   = retention > 0 ? _time.GetLocalNow().DateTime.AddDays(-retention) : DateTime.MinValue;
        // Matching below is already case-insensitive. Trimming matters because a needle with a
        // trailing space would otherwise miss names that end the string.
        var needle   = query.Trim().ToLowerInvariant();

        return Task.Run<IReadOnlyList<VisitHistoryEntry>>(
            () => EnumerateAndFilterAcrossRoots(roots, needle, cutoff, maxResults, ct), ct);
    }

    private IReadOnlyList<string> BuildSearchRoots()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<string>();
        Add(_storage.Value.BasePath);
        return ordered;

        void Add(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            string normalized;
            // Paths that GetFullPath rejects are dropped silently instead of failing the whole
            // search. Trimming the trailing separator lets "C:\x\" and "C:\x" count as the same
            // root.
            try { normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
            catch { return; }
            // Roots are deduplicated case-insensitively so the same tree is never walked twice.
            if (seen.Add(normalized))
            {
                ordered.Add(normalized);
            }
        }
    }

    private IReadOnlyList<VisitHistoryEntry> EnumerateAndFilterAcrossRoots(
        IReadOnlyList<string> roots,
        string needle,
        DateTime cutoff,
        int maxResults,
        CancellationToken ct)
    {
        var matches    = new List<VisitHistoryEntry>(maxResults);
        var seenSessions   = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The dedup sets are shared across roots, so a person or session found under one root is
        // not returned again from another.
        var seenIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var root in roots)
        {
            if (ct.IsCancellationRequested) break;
            // Stops before opening another root once the shared cap is filled. The inner loop
            // enforces the cap per file.
            if (matches.Count >= maxResults) break;
            EnumerateAndFilter(root, needle, cutoff, maxResults, matches, seenSessions, seenIdentities, ct);
        }

        return matches;
    }

    public Task<IReadOnlyList<RecentVisitEntry>> GetRecentForIdentityAsync(
        string? idNumber,
        string? firstName,
        string? lastName,
        DateOnly? dateOfBirth,
        int maxResults,
        string? excludeSessionId,
        CancellationToken ct)
    {
        // A non-positive cap returns an empty list without touching the disk.
        if (maxResults <= 0)
        {
            return Task.FromResult<IReadOnlyList<RecentVisitEntry>>(Array.Empty<RecentVisitEntry>());
        }

        var matcher = IdentityMatcher.FromIdentity(idNumber, firstName, lastName, dateOfBirth);
        // With neither a usable id number nor a complete name and date of birth there is nothing
        // to match on, so nothing is returned.
        if (matcher is null)
        {
            return Task.FromResult<IReadOnlyList<RecentVisitEntry>>(Array.Empty<RecentVisitEntry>());
        }

        var basePath  = _storage.Value.BasePath;
        var retention = _retention.Value.RetentionDays;
        // Same cutoff rule as the search path, so both views honour one retention window.
        var cutoff    = retention > 0 ? _time.GetLocalNow().DateTime.AddDays(-retention) : DateTime.MinValue;

        return Task.Run<IReadOnlyList<RecentVisitEntry>>(
            () => EnumerateRecentForIdentity(basePath, matcher, cutoff, maxResults, excludeSessionId, ct), ct);
    }

    /// <summary>
    /// Enumerates only the direct subdirectories of <paramref name="basePath"/> and reads the
    /// <c>meta.json</c> in each, without the recursion the search path uses and without its
    /// excluded-subtree filter.
    /// </summary>
    private IReadOnlyList<RecentVisitEntry> EnumerateRecentForIdentity(
        string basePath,
        IdentityMatcher matcher,
        DateTime cutoff,
        int maxResults,
        string? excludeSessionId,
        CancellationToken ct)
    {
        // A missing base path yields an empty list rather than an exception.
        if (!Directory.Exists(basePath))
        {
            return Array.Empty<RecentVisitEntry>();
        }

        string[] operatorDirs;
        try
        {
            // Only direct children are listed. Excluded folder names at this level are not
            // filtered, but they are read only if they hold a meta.json directly.
            operatorDirs = Directory.GetDirectories(basePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unable to enumerate session base path {BasePath}", basePath);
            return Array.Empty<RecentVisitEntry>();
        }

        var entries = new List<RecentVisitEntry>(maxResults);

        // Visit the most-recently-touched directories first so recent matches surface before
        // the cap is reached. The per-meta cutoff check still applies; the ordering only
        // affects which match is discovered first.
        foreach (var operatorDir in operatorDirs.OrderByDescending(Directory.GetLastWriteTimeUtc))
        {
            if (ct.IsCancellationRequested) break;
            if (entries.Count >= maxResults) break;

            var metaPath = Path.Combine(operatorDir, "meta.json");
            if (!File.Exists(metaPath))
            {
                continue;
            }

            var meta = TryReadMeta(metaPath);
            if (meta is null)
            {
                continue;
            }

            var lastSeenLocal = ResolveScanTime(meta, metaPath);
            if (cutoff > DateTime.MinValue && lastSeenLocal < cutoff)
            {
                continue;
            }

            // Metas without a session_id fall back to the directory name, so the exclusion below
            // compares against that name.
            var sessionId = meta.SessionId ?? Path.GetFileName(operatorDir);
            // A blank excludeSessionId excludes nothing. This lets the caller keep the session
            // being viewed out of its own history.
            if (!string.IsNullOrWhiteSpace(excludeSessionId)
                && string.Equals(sessionId, excludeSessionId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var firstName = meta.BarcodeFirstName ?? meta.FirstName;
            var lastName  = meta.BarcodeLastName  ?? meta.LastName;
            var idNumber  = meta.BarcodeIdNumber  ?? meta.IdNumber;
            var dob       = TryParseDob(meta.BarcodeDob ?? meta.Dob);

            if (!matcher.Matches(idNumber, firstName, lastName, dob))
            {
                continue;
            }

            entries.Add(new RecentVisitEntry(
                SessionId:      sessionId,
                ScanTimeLocal:  lastSeenLocal,
                Verdict:        meta.Verdict,
                ScannerFamily:  meta.ScannerFamily,
                IdNumber:       idNumber));
        }

        return entries;
    }

    /// <summary>
    /// Compares cached values (full name, id-number) case-insensitively against the
    /// operator's needle. The dominant cost is the recursive directory walk plus the
    /// per-session <c>meta.json</c> read.
    /// </summary>
    private void EnumerateAndFilter(
        string basePath,
        string needle,
        DateTime cutoff,
        int maxResults,
        List<VisitHistoryEntry> matches,
        HashSet<string> seenSessions,
        HashSet<string> seenIdentities,
        CancellationToken ct)
    {
        // A missing root contributes nothing, and the remaining roots are still searched.
        if (!Directory.Exists(basePath))
        {
            return;
        }

        IEnumerable<string> candidates;
        try
        {
            candidates = Directory.EnumerateFiles(basePath, "meta.json", MetaEnumerationOptions);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unable to enumerate session root {BasePath}", basePath);
            return;
        }

        // Files are filtered on disk write time before any meta is read, and then visited newest
        // first. Together with the cap check below, this means the first maxResults hits are the
        // most recently written sessions and older files are never opened.
        foreach (var (metaPath, _) in candidates
            .Where(p => !IsInExcludedSubtree(basePath, p))
            .Select(p => (Path: p, LastWrite: SafeGetLastWriteUtc(p)))
            .Where(t => cutoff == DateTime.MinValue || t.LastWrite.ToLocalTime() >= cutoff)
            .OrderByDescending(t => t.LastWrite))
        {
            if (ct.IsCancellationRequested)
            {
                return;
            }
            if (matches.Count >= maxResults)
            {
                return;
            }

            // A meta with no parent directory has no session folder to report, so it is skipped.
            var sessionDir = Path.GetDirectoryName(metaPath);
            if (string.IsNullOrEmpty(sessionDir))
            {
                continue;
            }

            var meta = TryReadMeta(metaPath);
            if (meta is null)
            {
                continue;
            }

            // Authoritative wall-clock stamp is the writer's `captured_at_utc` (or the legacy
            // `scan_local_time` text). Falls back to file last-write, then to MinValue. The
            // disk mtime is NOT trusted as a primary because sync / backup tools can touch
            // the file at any moment after the actual scan.
            var scanTime = ResolveScanTime(meta, metaPath);
            // This second cutoff check uses the resolved scan time. A file can pass the disk-time
            // filter above but still be dropped here when its recorded capture is older than the
            // retention window.
            if (cutoff > DateTime.MinValue && scanTime < cutoff)
            {
                continue;
            }

            // Prefer barcode-derived identity.
            var firstName = meta.BarcodeFirstName ?? meta.FirstName;
            var lastName  = meta.BarcodeLastName  ?? meta.LastName;
            var idNumber  = meta.BarcodeIdNumber  ?? meta.IdNumber;
            var dob       = TryParseDob(meta.BarcodeDob ?? meta.Dob);

            // Names are joined with one space and trimmed, so a needle such as "john sm" can match
            // across first and last name. A meta with only one name part yields just that part.
            var fullName = $"{firstName ?? string.Empty} {lastName ?? string.Empty}".Trim();
            // Metas with neither a name nor an id number can never match, so they are skipped
            // before the matching step.
            if (string.IsNullOrWhiteSpace(fullName) && string.IsNullOrWhiteSpace(idNumber))
            {
                continue;
            }

            if (!Matches(needle, fullName, idNumber))
            {
                continue;
            }

            var sessionId = meta.SessionId ?? Path.GetFileName(sessionDir);
            // The session id is recorded before the identity check, so a session rejected below as
            // a duplicate identity still blocks any later meta carrying the same session id.
            if (!seenSessions.Add(sessionId))
            {
                continue;
            }

            // The identity is claimed by the first match in newest-first order, so each person is
            // shown with their most recently written session.
            var identityKey = BuildIdentityKey(firstName, lastName, dob, idNumber);
            // A null key means the meta has no id number and no complete name plus date of birth.
            // Such entries are deduplicated on session id alone, so repeated sessions of that
            // person can all appear.
            if (identityKey is not null && !seenIdentities.Add(identityKey))
            {
                continue;
            }

            matches.Add(new VisitHistoryEntry(
                SessionId:     sessionId,
                SessionFolder:   sessionDir,
                FirstName:     firstName,
                LastName:      lastName,
                DateOfBirth:           dob,
                IdNumber:      idNumber,
                ScannerFamily: meta.ScannerFamily,
                ScanTimeLocal: scanTime));
        }
    }

    /// <summary>
    /// True when <paramref name="metaPath"/> resolves through a quarantine / imported / audit /
    /// chargebacks subtree of <paramref name="basePath"/>. Comparison is segment-by-segment
    /// and case-insensitive so a session id that happens to contain the literal
    /// "audit" string mid-segment is not falsely matched.
    /// </summary>
    private static bool IsInExcludedSubtree(string basePath, string metaPath)
    {
        // The relative path ends in the meta.json file name. Only whole directory names below
        // basePath are tested, so a segment that merely contains "audit" does not count.
        var relative = Path.GetRelativePath(basePath, metaPath);
        var segments = relative.Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);
        foreach (var segment in segments)
        {
            if (ExcludedSubtreeNames.Contains(segment))
            {
                return true;
            }
        }
        return false;
    }

    private static DateTime SafeGetLastWriteUtc(string path)
    {
        // MinValue sorts an unreadable file last. When a cutoff is set, the filter above drops it.
        try { return File.GetLastWriteTimeUtc(path); }
        catch { return DateTime.MinValue; }
    }

    private VisitHistoryJson? TryReadMeta(string metaPath)
    {
        try
        {
            using var stream = _store.OpenRead(metaPath);
            // A null stream from the store is treated like an unreadable meta: it is skipped, not
            // reported as an error.
            if (stream is null)
            {
                return null;
            }
            return JsonSerializer.Deserialize<VisitHistoryJson>(stream, JsonOpts);
        }
        catch (Exception ex)
        {
            // Only the file name is logged, keeping the session root path out of debug output.
            _logger.LogDebug(ex, "Skipping unreadable meta {MetaPath}", Path.GetFileName(metaPath));
            return null;
        }
    }

    /// <summary>
    /// Resolves a session's scan wall-clock in precedence order:
    /// 1) <c>captured_at_utc</c>;
    /// 2) <c>scan_local_time</c> legacy local-time text;
    /// 3) <see cref="File.GetLastWriteTime(string)"/> as a final fallback.
    /// </summary>
    private static DateTime ResolveScanTime(VisitHistoryJson meta, string metaPath)
    {
        if (meta.CapturedAtUtc is { } utc)
        {
            // A value deserialized without an offset has Unspecified kind, and ToLocalTime treats
            // it as UTC.
            return utc.ToLocalTime();
        }
        if (!string.IsNullOrWhiteSpace(meta.ScanLocalTime)
            && DateTime.TryParse(meta.ScanLocalTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var localParsed))
        {
            return localParsed;
        }
        // File.GetLastWriteTime returns local time, consistent with the two branches above.
        try { return File.GetLastWriteTime(metaPath); }
        catch (Exception) { return DateTime.MinValue; }
    }

    private static DateOnly? TryParseDob(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        // Plain dates are tried first. Strings that also carry a time part, such as an ISO
        // timestamp, parse in the second step and keep only the date.
        if (DateOnly.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var asDate))
        {
            return asDate;
        }
        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var asDateTime))
        {
            return DateOnly.FromDateTime(asDateTime);
        }
        return null;
    }

    /// <summary>
    /// Builds the per-identity dedup key the search iterator uses to collapse multiple sessions
    /// for the same human into a single result. Returns <c>null</c> when no usable identity is
    /// available; the caller then dedups on session id only rather than manufacturing
    /// a synthetic key that could accidentally collide with a real one.
    /// Preference: the id number wins when present.
    /// </summary>
    private static string? BuildIdentityKey(string? firstName, string? lastName, DateOnly? dob, string? idNumber)
    {
        if (!string.IsNullOrWhiteSpace(idNumber))
        {
            // The key is trimmed and upper-cased, so " ab12 " and "AB12" collapse to the same key,
            // "id:AB12". The prefixes keep id keys and name keys from ever colliding.
            return "id:" + idNumber.Trim().ToUpperInvariant();
        }
        if (!string.IsNullOrWhiteSpace(firstName) && !string.IsNullOrWhiteSpace(lastName) && dob is { } d)
        {
            // The date is formatted as yyyy-MM-dd under the invariant culture, so the key does not
            // depend on the machine's locale.
            return "name:" + firstName.Trim().ToUpperInvariant() + "|"
                         + lastName.Trim().ToUpperInvariant() + "|"
                         + d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        return null;
    }

    /// <summary>
    /// Disjunctive substring match across the two cached searchable segments (full name,
    /// id number). Case-insensitive via <see cref="StringComparison.OrdinalIgnoreCase"/>.
    /// Empty / null segments are skipped so they can never match (defensive against legacy
    /// metas missing those fields).
    /// </summary>
    private static bool Matches(string needle, string? fullName, string? idNumber)
    {
        if (!string.IsNullOrWhiteSpace(fullName)
            && fullName.Contains(needle, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (!string.IsNullOrWhiteSpace(idNumber)
            && idNumber.Contains(needle, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Deserialization shape for the fields of a session's <c>meta.json</c> that the
    /// visit-history search reads.
    /// </summary>
    private sealed class VisitHistoryJson
    {
        public string? SessionId { get; set; }
        public DateTime? CapturedAtUtc { get; set; }
        public string? ScanLocalTime { get; set; }

        public string? BarcodeFirstName { get; set; }
        public string? BarcodeLastName { get; set; }
        public string? BarcodeIdNumber { get; set; }
        public string? BarcodeDob { get; set; }

        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? IdNumber { get; set; }
        public string? Dob { get; set; }

        public string? Verdict { get; set; }

        public string? ScannerFamily { get; set; }
    }

    /// <summary>
    /// Cached identity signals for the recent-visit lookup. Normalizes whitespace once at
    /// construction so per-meta iteration avoids re-trimming and re-checking emptiness on
    /// every comparison.
    /// </summary>
    internal sealed class IdentityMatcher
    {
        private readonly string? _idNumber;
        private readonly string? _firstName;
        private readonly string? _lastName;
        private readonly DateOnly? _dob;

        private IdentityMatcher(string? idNumber, string? firstName, string? lastName, DateOnly? dob)
        {
            _idNumber = idNumber;
            _firstName = firstName;
            _lastName = lastName;
            _dob = dob;
        }

        public static IdentityMatcher? FromIdentity(string? idNumber, string? firstName, string? lastName, DateOnly? dob)
        {
            var normalizedId = Trim(idNumber);
            var normalizedFirst = Trim(firstName);
            var normalizedLast = Trim(lastName);
            // A name only counts with first name, last name and date of birth all present. A
            // partial name is dropped entirely rather than matched loosely.
            var hasName = !string.IsNullOrEmpty(normalizedFirst) && !string.IsNullOrEmpty(normalizedLast) && dob is not null;
            if (string.IsNullOrEmpty(normalizedId) && !hasName)
            {
                return null;
            }

            return new IdentityMatcher(
                idNumber: normalizedId,
                firstName: hasName ? normalizedFirst : null,
                lastName:  hasName ? normalizedLast  : null,
                dob:       hasName ? dob             : null);
        }

        public bool Matches(string? candidateId, string? candidateFirst, string? candidateLast, DateOnly? candidateDob)
        {
            // A matching id number is enough on its own. When the id differs or is absent, the
            // check falls through to the name rule, provided a full name and date of birth were
            // supplied.
            if (_idNumber is not null && string.Equals(Trim(candidateId), _idNumber, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (_firstName is null)
            {
                return false;
            }
            if (!string.Equals(Trim(candidateFirst), _firstName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!string.Equals(Trim(candidateLast), _lastName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // _dob is always set whenever _firstName is, so a candidate without a parseable date
            // of birth never matches on name.
            if (candidateDob.HasValue != _dob.HasValue)
            {
                return false;
            }
            if (!candidateDob.HasValue)
            {
                return true;
            }
            return candidateDob.GetValueOrDefault() == _dob.GetValueOrDefault();
        }

        private static string? Trim(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}
