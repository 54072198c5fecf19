using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Decision;

/// <summary>
/// Optional perf implementation of <see cref="IDecisionOutcomeStats"/>: caches the unreviewed-verdict
/// count and re-scans the sessions store on <see cref="Refresh"/>. Consumers typically subscribe to
/// <see cref="CountChanged"/> and surface notifications on a UI dispatcher.
/// </summary>
public sealed class DecisionOutcomeStatsService : IDecisionOutcomeStats
{
    private readonly ISessionQueryService _sessions;
    private readonly ILogger<DecisionOutcomeStatsService> _logger;

    private int _unreviewedManualReviewCount;
    /// <summary>
    /// Passed as a string to the query; it must match how verdicts are stored.
    /// </summary>
    private const string ManualReviewVerdict = "ManualReview";
    private readonly object _refreshGate = new();

    public DecisionOutcomeStatsService(
        ISessionQueryService sessions,
        ILogger<DecisionOutcomeStatsService> logger)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public int UnreviewedManualReviewCount => Volatile.Read(ref _unreviewedManualReviewCount);

    public event EventHandler<int>? CountChanged;

    public void Refresh()
    {
        // DB work runs on the caller's thread under the refresh gate; the event is raised
        // outside the gate so handlers never run while it is held.
        int count;
        lock (_refreshGate)
        {
            try
            {
                // Filter DB-side and read the materialized count directly -- we only ever need the
                // count, not the rows.
                count = CountUnreviewedManualReview();
            }
            catch (Exception ex)
            {
                // On failure the cached count and subscribers stay as they were, and no event is
                // raised.
                _logger.LogWarning(ex, "DecisionOutcomeStats refresh failed; retaining previous count {Count}", _unreviewedManualReviewCount);
                return;
            }

            // Compare-and-store: fire CountChanged only when the count actually moves.
            if (count == _unreviewedManualReviewCount)
                return;

            // Volatile write pairs with the lock-free Volatile.Read in the
            // UnreviewedManualReviewCount getter.
            Volatile.Write(ref _unreviewedManualReviewCount, count);
        }

        try
        {
            // A throwing handler is logged and swallowed, so Refresh never fails because of a
            // subscriber; a later handler in the chain is skipped when an earlier one throws.
            CountChanged?.Invoke(this, count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DecisionOutcomeStats.CountChanged handler threw");
        }
    }

    private int CountUnreviewedManualReview() =>
        // The manual-review verdict is the only queue the badge tracks.
        _sessions.CountByVerdict(ManualReviewVerdict);

    public WeeklyVerdictDistribution GetWeeklyDistribution()
    {
        IReadOnlyList<DailySessionStats> stats;
        try
        {
            stats = _sessions.GetWeeklyStats();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GetWeeklyDistribution query failed; returning empty distribution");
            // A failed query gives an empty chart rather than an exception.
            return WeeklyVerdictDistribution.Empty;
        }

        return ToDistribution(stats);
    }

    /// <summary>
    /// Map raw verdict counters into the chart wire shape.
    /// Exposed for unit tests that bypass the DB.
    /// </summary>
    internal static WeeklyVerdictDistribution ToDistribution(
        IReadOnlyList<DailySessionStats> stats)
    {
        ArgumentNullException.ThrowIfNull(stats);
        // One output entry per input day, in input order; an empty list gives an empty
        // distribution.
        var days = new DailyVerdictCounts[stats.Count];
        for (var i = 0; i < stats.Count; i++)
        {
            var s = stats[i];
            days[i] = new DailyVerdictCounts(s.Day, s.Allowed, s.Denied, s.ManualReview, s.Other);
        }

        return new WeeklyVerdictDistribution(days);
    }
}
