/*
 * Keeps an audit log as one JSON object per line in files split by UTC day, and answers paged,
 * filtered, counted and distinct-type queries over it. Append serialises an entry into the file
 * for its own timestamp's UTC day. GetHistoryAsync and GetFilteredCountAsync walk each calendar
 * day of a UTC range, read existing files through ReadDayAsync and apply the same range and type
 * filter, so a page and its count agree. GetTotalCountAsync instead counts non-blank lines in
 * every day file without parsing them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Append-only day-sharded JSONL audit log under
/// <c>{SessionStorageOptions.ResolveDefaultBasePath()}\audit\</c>.
/// File layout: <c>audit\{yyyy-MM-dd}.jsonl</c> keyed by UTC date.
/// Appends take a process-local lock; reads don't.
/// </summary>
public sealed class LocalAuditHistoryStore : IAuditHistoryStore
{
    public const string FolderName = "audit";
    public const string DayFileFormat = "yyyy-MM-dd";
    public const string DayFileExtension = ".jsonl";

    /// <summary>
    /// Each entry must fit on exactly one line, because every reader splits files by line.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = false,
    };

    private readonly string _root;
    private readonly ILogger<LocalAuditHistoryStore> _logger;
    private readonly object _writeLock = new();

    public LocalAuditHistoryStore(IOptions<SessionStorageOptions> storageOptions, ILogger<LocalAuditHistoryStore> logger)
    {
        var basePath = storageOptions.Value.BasePath;
        if (string.IsNullOrWhiteSpace(basePath))
        {
            // A blank configured path falls back to the shared default, so the audit folder sits
            // beside session storage.
            basePath = SessionStorageOptions.ResolveDefaultBasePath();
        }
        _root = Path.Combine(basePath, FolderName);
        _logger = logger;
    }

    public void Append(AuditEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        try
        {
            // Creating the folder on every append keeps writes working if it was removed after
            // startup; it does nothing when the folder already exists.
            Directory.CreateDirectory(_root);
            // The file comes from the entry's timestamp, not the clock, so an entry written just
            // after midnight for an earlier event lands in that event's day file.
            var path = FileFor(entry.TimestampUtc);
            var line = JsonSerializer.Serialize(entry, SerializerOptions) + "\n";
            // Serialisation runs outside the lock; only the file append is serialised between
            // callers sharing this instance.
            lock (_writeLock)
            {
                File.AppendAllText(path, line, Encoding.UTF8);
            }
        }
        catch (Exception ex)
        {
            // Write failures are logged and swallowed, so auditing never fails the caller; only a
            // null entry throws.
            _logger.LogWarning(ex, "Failed to append audit entry {Type} for session {SessionId}", entry.EventType, entry.SessionId);
        }
    }

    public async Task<IReadOnlyList<AuditEntry>> GetHistoryAsync(DateTime fromUtc, DateTime toUtc, string? actionFilter, int skip, int take, CancellationToken ct)
    {
        if (take <= 0)
        {
            return Array.Empty<AuditEntry>();
        }
        if (!Directory.Exists(_root))
        {
            return Array.Empty<AuditEntry>();
        }
        // An Unspecified-kind DateTime is treated as local time by ToUniversalTime.
        var from = fromUtc.ToUniversalTime();
        var to = toUtc.ToUniversalTime();
        // Reversed bounds are swapped rather than rejected.
        if (from > to)
        {
            (from, to) = (to, from);
        }

        var results = new List<AuditEntry>(Math.Min(take * 2, 1024));
        // Whole days are read from the start date to the end date inclusive. For example, 23:00 on
        // day D to 01:00 on day D+2 reads three files, and the check below drops entries outside
        // the exact times.
        var day = from.Date;
        while (day <= to.Date)
        {
            ct.ThrowIfCancellationRequested();
            var path = FileFor(day);
            if (File.Exists(path))
            {
                await foreach (var entry in ReadDayAsync(path, ct))
                {
                    // Both range ends are inclusive.
                    if (entry.TimestampUtc < from || entry.TimestampUtc > to)
                    {
                        continue;
                    }
                    // A null or empty filter matches every type; otherwise the match is exact and
                    // case-sensitive.
                    if (!string.IsNullOrEmpty(actionFilter)
                        && !string.Equals(entry.EventType, actionFilter, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    results.Add(entry);
                }
            }
            day = day.AddDays(1);
        }

        // Newest entries first — the day iterator gives us per-file
        // ordering but the cross-day boundary needs an explicit sort. Cost
        // is bounded by the loaded day count, not the full log.
        results.Sort((a, b) => b.TimestampUtc.CompareTo(a.TimestampUtc));

        // With 25 matches, skip 20 and take 10 returns the last 5; skip 25 or more returns empty.
        if (skip >= results.Count)
        {
            return Array.Empty<AuditEntry>();
        }
        return results.Skip(skip).Take(take).ToList();
    }

    /// <summary>
    /// Uses the same range and filter rules as GetHistoryAsync without paging, so it gives the
    /// total behind those pages.
    /// </summary>
    public async Task<int> GetFilteredCountAsync(DateTime fromUtc, DateTime toUtc, string? actionFilter, CancellationToken ct)
    {
        if (!Directory.Exists(_root))
        {
            return 0;
        }

        var from = fromUtc.ToUniversalTime();
        var to = toUtc.ToUniversalTime();
        if (from > to)
        {
            (from, to) = (to, from);
        }

        var count = 0;
        var day = from.Date;
        while (day <= to.Date)
        {
            ct.ThrowIfCancellationRequested();
            var path = FileFor(day);
            if (File.Exists(path))
            {
                await foreach (var entry in ReadDayAsync(path, ct).ConfigureAwait(false))
                {
                    if (entry.TimestampUtc < from || entry.TimestampUtc > to)
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(actionFilter)
                        && !string.Equals(entry.EventType, actionFilter, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    count++;
                }
            }
            day = day.AddDays(1);
        }

        return count;
    }

    public async Task<IReadOnlyList<string>> GetDistinctActionsAsync(CancellationToken ct)
    {
        if (!Directory.Exists(_root))
        {
            return Array.Empty<string>();
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Read the last 7 files (today + 6 prior days). Cheaper than the
        // full directory scan once enough rotation has accumulated.
        var today = DateTime.UtcNow.Date;
        // Only types seen in the last seven UTC day files are listed, so a type logged only
        // earlier is absent.
        for (var back = 0; back < 7; back++)
        {
            ct.ThrowIfCancellationRequested();
            var path = FileFor(today.AddDays(-back));
            if (!File.Exists(path))
            {
                continue;
            }
            await foreach (var entry in ReadDayAsync(path, ct))
            {
                seen.Add(entry.EventType);
            }
        }
        var sorted = seen.ToList();
        // Ordinal sorting gives a stable, culture-independent order.
        sorted.Sort(StringComparer.Ordinal);
        return sorted;
    }

    public Task<int> GetTotalCountAsync(CancellationToken ct)
    {
        if (!Directory.Exists(_root))
        {
            return Task.FromResult(0);
        }
        return Task.Run(() =>
        {
            var count = 0;
            // Every day file counts regardless of date. Lines are not parsed, so corrupt lines
            // count here even though the other queries skip them.
            foreach (var file in Directory.EnumerateFiles(_root, "*" + DayFileExtension))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // FileShare.ReadWrite lets the read proceed while an append has the file open.
                    using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8);
                    while (reader.ReadLine() is { } line)
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            count++;
                        }
                    }
                }
                catch (IOException)
                {
                    // File dropped between Enumerate and Open — try the next.
                }
            }
            return count;
        }, ct);
    }

    /// <summary>
    /// Lines are buffered before any are yielded because C# forbids yield return inside a try block
    /// that has a catch clause.
    /// </summary>
    private async IAsyncEnumerable<AuditEntry> ReadDayAsync(string path, [EnumeratorCancellation] CancellationToken ct)
    {
        // Read the whole file under one IOException try so a file that is
        // busy or has been removed since it was enumerated doesn't propagate
        // up and wedge the whole history query. One dropped day costs that
        // day's audit lines, not the whole response.
        List<string> lines;
        try
        {
            lines = new List<string>();
            using var stream = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8);
            while (await stream.ReadLineAsync(ct) is { } line)
            {
                lines.Add(line);
            }
        }
        catch (IOException ex)
        {
            _logger.LogDebug(ex, "Audit file busy, skipping {Path}", Path.GetFileName(path));
            // An unreadable file yields no entries for its day; the query continues with the next
            // day.
            yield break;
        }

        foreach (var raw in lines)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            AuditEntry? entry;
            try
            {
                entry = JsonSerializer.Deserialize<AuditEntry>(raw);
            }
            catch (JsonException ex)
            {
                // One bad line shouldn't blow up the whole query — log it
                // and skip.
                _logger.LogDebug(ex, "Skipping corrupt audit line in {Path}", Path.GetFileName(path));
                continue;
            }
            // A line holding JSON null deserialises to null and is skipped.
            if (entry is not null)
            {
                yield return entry;
            }
        }
    }

    /// <summary>
    /// Converting to UTC and formatting with the invariant culture keeps file names identical for
    /// writers and readers whatever the machine's zone or culture.
    /// </summary>
    private string FileFor(DateTime utc) =>
        Path.Combine(_root, utc.ToUniversalTime().ToString(DayFileFormat, CultureInfo.InvariantCulture) + DayFileExtension);
}
