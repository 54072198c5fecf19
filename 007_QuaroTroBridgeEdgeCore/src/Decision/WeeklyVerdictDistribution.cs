/*
 * Records per-day verdict counts and a list of days; totals and maxima are recomputed on every
 * access.
 */
namespace QuaroTro.Bridge.Edge.Core.Decision;

public sealed record DailyVerdictCounts(DateOnly Day, int Allowed, int Denied, int ManualReview, int Other)
{
    public int Total => Allowed + Denied + ManualReview + Other;
}

public sealed record WeeklyVerdictDistribution(IReadOnlyList<DailyVerdictCounts> Days)
{
    /// <summary>
    /// Built once when the type is first used and anchored on that day's local date, so later reads
    /// return the same seven days.
    /// </summary>
    public static WeeklyVerdictDistribution Empty { get; } = new(BuildEmpty(DateOnly.FromDateTime(DateTime.Today)));

    public int TotalScans => Days.Sum(d => d.Total);

    /// <summary>
    /// Returns 0 for an empty list, because Max throws when there are no elements.
    /// </summary>
    public int MaxDailyTotal => Days.Count == 0 ? 0 : Days.Max(d => d.Total);

    private static IReadOnlyList<DailyVerdictCounts> BuildEmpty(DateOnly anchor)
    {
        var days = new DailyVerdictCounts[7];
        for (int i = 0; i < 7; i++)
            days[i] = new DailyVerdictCounts(anchor.AddDays(i - 6), 0, 0, 0, 0);
        return days;
    }
}
