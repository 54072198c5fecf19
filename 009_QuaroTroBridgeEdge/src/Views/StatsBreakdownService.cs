using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Statistics;

namespace QuaroTro.Bridge.Edge.Views;

/// <summary>Counts of recent scans, each split one way: per day, verdict, hour, issuing state and scanner.</summary>
public sealed record StatsBreakdown(
    TodayStats Today,
    int TotalScans,
    IReadOnlyList<BreakdownRow> ByDay,
    IReadOnlyList<BreakdownRow> ByVerdict,
    IReadOnlyList<BreakdownRow> ByHour,
    IReadOnlyList<BreakdownRow> ByState,
    IReadOnlyList<BreakdownRow> ByScanner);

public interface IStatsBreakdownService
{
    StatsBreakdown GetBreakdown();
}

/// <summary>Builds the statistics breakdowns from the session index.</summary>
public sealed class StatsBreakdownService : IStatsBreakdownService
{
    /// <summary>
    /// Caps the sessions read for the verdict, hour, state and scanner splits, so TotalScans never
    /// exceeds 5000 even when more exist.
    /// </summary>
    private const int MaxSessions = 5000;
    /// <summary>
    /// Count keeps only the ten largest groups; the rest are dropped, not gathered into an extra
    /// row.
    /// </summary>
    private const int MaxCategories = 10;
    private readonly ISessionQueryService _sessions;

    public StatsBreakdownService(ISessionQueryService sessions) => _sessions = sessions;

    public StatsBreakdown GetBreakdown()
    {
        var recent = _sessions.GetRecent(MaxSessions);
        // A day's total sums all four outcomes; the label is like "Mon 03" in the current culture.
        var byDay = _sessions.GetWeeklyStats()
            .Select(d => new BreakdownRow(d.Day.ToString("ddd dd"), d.Allowed + d.Denied + d.ManualReview + d.Other))
            .ToList();
        // All 24 hours get a row, zeros included, so the axis stays fixed; sessions without a
        // capture time fall in no hour.
        var byHour = Enumerable.Range(0, 24)
            .Select(h => new BreakdownRow(h.ToString("00"), recent.Count(s => s.CapturedAtUtc?.ToLocalTime().Hour == h)))
            .ToList();
        // Groups match case-insensitively, so "allow" and "ALLOW" make one row labelled with the
        // first spelling seen.
        return new StatsBreakdown(
            _sessions.GetTodayStats(),
            recent.Count,
            byDay,
            Count(recent, s => s.Verdict),
            byHour,
            Count(recent, s => s.IssuingState),
            Count(recent, s => s.ScannerFamily));
    }

    /// <summary>Largest groups first; rows without a value count as "Unknown".</summary>
    internal static IReadOnlyList<BreakdownRow> Count(IEnumerable<SessionSummary> sessions, Func<SessionSummary, string?> key)
        => sessions
            .GroupBy(s => string.IsNullOrWhiteSpace(key(s)) ? "Unknown" : key(s)!.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => new BreakdownRow(g.Key, g.Count()))
            .OrderByDescending(r => r.Count)
            .ThenBy(r => r.Label, StringComparer.Ordinal)
            .Take(MaxCategories)
            .ToList();
}
