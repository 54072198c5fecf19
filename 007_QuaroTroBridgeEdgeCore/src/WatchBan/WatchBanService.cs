using System.Collections.Concurrent;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// Result of a user-initiated override of a peer-list hold.
/// </summary>
public sealed record NetworkBanOverrideResult(
    bool Success,
    string? ErrorMessage);

/// <summary>
/// Outcome of a peer-list (Ban/Watch) check.
/// Distinguishes "checked and no match" (<c>Available = true</c>)
/// from "no result available" (<c>Available = false</c>).
/// </summary>
public sealed record PeerListCheckResult(
    bool Available,
    bool IsBanMatch,
    bool IsWatchMatch,
    WatchBanEntry? BanEntry = null,
    WatchBanEntry? WatchEntry = null)
{
    /// <summary>No result available.</summary>
    public static readonly PeerListCheckResult Unavailable = new(Available: false, IsBanMatch: false, IsWatchMatch: false);

    /// <summary>Checked, no ban or watch match.</summary>
    public static readonly PeerListCheckResult NoMatch = new(Available: true, IsBanMatch: false, IsWatchMatch: false);
}

/// <summary>
/// In-memory implementation of <see cref="IWatchBanListService"/> with per-list freshness tracking.
/// </summary>
public sealed class InMemoryWatchBanListService : IWatchBanListService
{
    /// <summary>
    /// ConcurrentBag permits concurrent adds and reads. UpdateList and RemoveEntry build a new bag
    /// and swap it in under the write lock, so readers always see a complete set.
    /// </summary>
    private volatile ConcurrentBag<WatchBanEntry> _entries = new();
    private readonly object _writeLock = new();
    private readonly WatchBanOptions _options;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// MinValue marks a list that was never synced, and ComputeFreshness reports it as Unknown.
    /// </summary>
    private DateTime _lastBanSyncUtc = DateTime.MinValue;
    private DateTime _lastWatchSyncUtc = DateTime.MinValue;

    public InMemoryWatchBanListService(
        IOptions<WatchBanOptions> options,
        TimeProvider timeProvider)
    {
        _options = options.Value;
        _timeProvider = timeProvider;
    }

    /// <summary>Backward-compatible constructor using system time.</summary>
    public InMemoryWatchBanListService(IOptions<WatchBanOptions> options)
        : this(options, TimeProvider.System)
    {
    }

    public SyncFreshness BanListFreshness => ComputeFreshness(_lastBanSyncUtc, _options.MaxStaleBanAge);
    public SyncFreshness WatchListFreshness => ComputeFreshness(_lastWatchSyncUtc, _options.MaxStaleWatchAge);

    /// <summary>Fires when the in-memory entry set changes (UpdateList / AddEntry / RemoveEntry).</summary>
    public event Action? ListUpdated;

    public int CountByListType(WatchBanListType listType) =>
        _entries.Count(e => e.ListType == listType);

    public IReadOnlyList<WatchBanEntry> GetEntries(WatchBanListType listType)
    {
        var all = _entries.ToArray();
        var result = new List<WatchBanEntry>(all.Length);
        foreach (var entry in all)
        {
            if (entry.ListType == listType)
                result.Add(entry);
        }
        return result;
    }

    public IReadOnlyList<WatchBanEntry> SearchByName(string query, int maxResults)
    {
        if (string.IsNullOrWhiteSpace(query) || maxResults <= 0)
        {
            return Array.Empty<WatchBanEntry>();
        }

        var needle = query.Trim();
        var all = _entries.ToArray();
        var matched = new List<WatchBanEntry>();
        foreach (var entry in all)
        {
            if (NameContains(entry, needle))
            {
                matched.Add(entry);
            }
        }

        // Deterministic order: ban before watch, then by LastName, FirstName, IdNumber.
        matched.Sort(CompareForSearch);

        // Results are sorted before they are truncated, so the first maxResults are the same for
        // the same data.
        return matched.Count <= maxResults
            ? matched
            : matched.GetRange(0, maxResults);
    }

    private static bool NameContains(WatchBanEntry entry, string needle)
    {
        if (Contains(entry.FirstName, needle) || Contains(entry.LastName, needle))
            return true;

        // Also allow matching "First Last" combined.
        var first = entry.FirstName?.Trim() ?? string.Empty;
        var last = entry.LastName?.Trim() ?? string.Empty;
        if (first.Length == 0 && last.Length == 0)
            return false;
        // The combined "First Last" form lets a query that spans both names match, e.g. "ann lee"
        // for first name Ann and last name Lee.
        return Contains($"{first} {last}".Trim(), needle);
    }

    private static bool Contains(string? haystack, string needle) =>
        !string.IsNullOrEmpty(haystack)
        && haystack!.Contains(needle, StringComparison.OrdinalIgnoreCase);

    private static int CompareForSearch(WatchBanEntry a, WatchBanEntry b)
    {
        // Ban sorts before watch when the Ban enum value is the lower of the two.
        var typeCmp = a.ListType.CompareTo(b.ListType);
        if (typeCmp != 0) return typeCmp;

        var lastCmp = string.Compare(a.LastName, b.LastName, StringComparison.OrdinalIgnoreCase);
        if (lastCmp != 0) return lastCmp;

        var firstCmp = string.Compare(a.FirstName, b.FirstName, StringComparison.OrdinalIgnoreCase);
        if (firstCmp != 0) return firstCmp;

        return string.Compare(a.IdNumber, b.IdNumber, StringComparison.OrdinalIgnoreCase);
    }

    public WatchBanCheckResult Check(ExtractedBarcodeData? barcodeData, string? ocrIdNumber)
    {
        // Prefer barcode data for matching; fall back to OCR
        string? idNumber = barcodeData?.IdNumber ?? ocrIdNumber;
        string? lastName = barcodeData?.LastName;
        DateOnly? dob = barcodeData?.DateOfBirth;

        WatchBanEntry? banMatch = null;
        WatchBanEntry? watchMatch = null;

        foreach (var entry in _entries)
        {
            if (!IsMatch(entry, idNumber, lastName, dob))
                continue;

            if (entry.ListType == WatchBanListType.Ban)
                banMatch ??= entry;
            else
                watchMatch ??= entry;

            // Early exit once both found
            if (banMatch is not null && watchMatch is not null)
                break;
        }

        return new WatchBanCheckResult(
            IsBanMatch: banMatch is not null,
            IsWatchMatch: watchMatch is not null,
            BanEntry: banMatch,
            WatchEntry: watchMatch);
    }

    public void UpdateList(WatchBanListType listType, IEnumerable<WatchBanEntry> entries)
    {
        var now = _timeProvider.GetUtcNow().UtcDateTime;

        // Remove stale entries of this list type
        lock (_writeLock)
        {
            var kept = _entries.Where(e => e.ListType != listType).ToList();

            // Add fresh entries
            foreach (var entry in entries)
                kept.Add(entry);

            _entries = new ConcurrentBag<WatchBanEntry>(kept);
        }

        // Any type other than Ban updates the watch freshness time.
        if (listType == WatchBanListType.Ban)
            _lastBanSyncUtc = now;
        else
            _lastWatchSyncUtc = now;

        ListUpdated?.Invoke();
    }

    public void AddEntry(WatchBanEntry entry)
    {
        // AddEntry does not check for duplicates and does not change either sync time.
        lock (_writeLock)
        {
            _entries.Add(entry);
        }
        ListUpdated?.Invoke();
    }

    /// <summary>
    /// Remove every in-memory entry of <paramref name="listType"/> whose dedupe key matches the
    /// supplied identity. Returns true if at least one entry was removed.
    ///
    /// ID number is primary (case-insensitive match), LastName+DOB+FirstName is the fallback.
    /// FirstName alone is not a sufficient key — must be paired with LastName and DOB.
    /// </summary>
    public bool RemoveEntry(
        WatchBanListType listType,
        string idNumber,
        string firstName,
        string lastName,
        DateOnly? dob)
    {
        var removed = false;
        lock (_writeLock)
        {
            var all = _entries.ToArray();
            var next = new List<WatchBanEntry>(all.Length);
            foreach (var e in all)
            {
                if (e.ListType == listType && MatchesKeys(e, idNumber, firstName, lastName, dob))
                {
                    removed = true;
                    continue;
                }
                next.Add(e);
            }
            _entries = new ConcurrentBag<WatchBanEntry>(next);
        }

        if (removed) ListUpdated?.Invoke();
        return removed;
    }

    private static bool MatchesKeys(
        WatchBanEntry entry,
        string idNumber,
        string firstName,
        string lastName,
        DateOnly? dob)
    {
        // When both sides have an ID, the ID decides the match on its own. A differing ID never
        // falls back to name and DOB, even when those agree.
        if (!string.IsNullOrEmpty(entry.IdNumber) && !string.IsNullOrEmpty(idNumber))
        {
            return string.Equals(
                IdentityDuplicateDetector.NormalizeIdNumber(entry.IdNumber),
                IdentityDuplicateDetector.NormalizeIdNumber(idNumber),
                StringComparison.OrdinalIgnoreCase);
        }

        if (!string.IsNullOrEmpty(entry.LastName) && !string.IsNullOrEmpty(lastName)
            && entry.DateOfBirth.HasValue && dob.HasValue)
        {
            return string.Equals(entry.LastName, lastName, StringComparison.OrdinalIgnoreCase)
                && entry.DateOfBirth.Value == dob.Value
                && (string.IsNullOrEmpty(entry.FirstName) || string.IsNullOrEmpty(firstName)
                    || string.Equals(entry.FirstName, firstName, StringComparison.OrdinalIgnoreCase));
        }

        return false;
    }

    /// <summary>
    /// Match an entry against the supplied identity fields.
    /// Primary: exact ID number match (case-insensitive).
    /// Fallback: LastName exact + DateOfBirth exact.
    /// </summary>
    private static bool IsMatch(
        WatchBanEntry entry,
        string? idNumber,
        string? lastName,
        DateOnly? dob)
    {
        // Primary match: ID number
        if (!string.IsNullOrEmpty(entry.IdNumber) && !string.IsNullOrEmpty(idNumber))
        {
            var entryNorm = IdentityDuplicateDetector.NormalizeIdNumber(entry.IdNumber);
            var idNorm = IdentityDuplicateDetector.NormalizeIdNumber(idNumber);
            // An ID that normalizes to an empty string is never treated as a match. Unlike
            // MatchesKeys, an ID mismatch here still falls through to the last name and DOB check.
            if (entryNorm.Length > 0
                && string.Equals(entryNorm, idNorm, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // Fallback: LastName + DateOfBirth
        if (!string.IsNullOrEmpty(entry.LastName)
            && !string.IsNullOrEmpty(lastName)
            && entry.DateOfBirth.HasValue
            && dob.HasValue
            && string.Equals(entry.LastName, lastName, StringComparison.OrdinalIgnoreCase)
            && entry.DateOfBirth.Value == dob.Value)
        {
            return true;
        }

        return false;
    }

    private SyncFreshness ComputeFreshness(DateTime lastSync, TimeSpan maxAge)
    {
        if (lastSync == DateTime.MinValue)
            return SyncFreshness.Unknown;

        var elapsed = _timeProvider.GetUtcNow().UtcDateTime - lastSync;
        // An age exactly equal to maxAge still counts as fresh.
        return elapsed <= maxAge
            ? SyncFreshness.Fresh(lastSync, maxAge)
            : SyncFreshness.Stale(lastSync, maxAge);
    }
}
