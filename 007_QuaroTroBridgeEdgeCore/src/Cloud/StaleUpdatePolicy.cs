namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Pure decision logic for the stale-update forcer task, kept free of
/// cloud, registry, shutdown, or toast services so it can be unit-tested.
///
/// The caller is responsible for:
///   - Wall-clock time injection (so tests can travel in time).
///   - Time-of-day injection (so tests can probe window boundaries).
///   - Supplying the last-prompted state.
///
/// Business rules:
///   1. Feature master toggle. Off → no prompt ever.
///   2. Update must be available. If the box is already on the latest
///      build, there's nothing to force.
///   3. Not forced. A mandatory update is the shutdown path's job; the
///      stale service must not double-prompt for it.
///   4. Available-for-at-least staleAfterDays. Gives techs a grace
///      window after a release ships.
///   5. Once-per-local-day. If a deferred or failed prompt happened today
///      (local), don't re-prompt until tomorrow.
///   6. Business-day-window constraint (inclusive of start, exclusive of
///      end — overnight windows supported).
/// </summary>
public static class StaleUpdatePolicy
{
    /// <summary>
    /// Returns true when <paramref name="nowLocal"/> falls inside the
    /// inclusive-start / exclusive-end window defined by
    /// <paramref name="windowStart"/> and <paramref name="windowEnd"/>.
    ///
    /// Handles overnight windows: if <paramref name="windowEnd"/> is
    /// earlier than <paramref name="windowStart"/> (e.g. 22:00 → 06:00),
    /// the window wraps midnight and the check becomes
    /// <c>now &gt;= start OR now &lt; end</c>.
    ///
    /// A zero-length window (start == end) is treated as "never in
    /// window" so the feature can be disabled by configuring both
    /// bounds to the same value without the master flag.
    /// </summary>
    public static bool IsWithinWindow(TimeOnly nowLocal, TimeOnly windowStart, TimeOnly windowEnd)
    {
        // Checked first so equal bounds never fall through to the wrap branch, where now >= start
        // || now < start would always be true.
        if (windowStart == windowEnd)
        {
            return false;
        }

        if (windowStart < windowEnd)
        {
            // Standard same-day window.
            return nowLocal >= windowStart && nowLocal < windowEnd;
        }

        // Overnight wrap (e.g. 22:00 → 06:00).
        return nowLocal >= windowStart || nowLocal < windowEnd;
    }

    /// <summary>
    /// Returns true when ALL of the following hold:
    ///   - Feature master enabled
    ///   - Update available
    ///   - Not forced (mandatory path handles its own prompt)
    ///   - firstSeenUtc is present AND elapsed &gt;= staleAfterDays
    ///   - Not already prompted today (local)
    ///   - Current local time inside the configured business window
    /// </summary>
    public static bool IsStaleInstallDue(
        bool enabled,
        bool updateAvailable,
        bool forced,
        DateTime? firstSeenUtc,
        DateTime nowUtc,
        TimeOnly nowLocal,
        DateOnly todayLocal,
        DateOnly? lastDeferredLocalDate,
        DateOnly? lastFailedLocalDate,
        int staleAfterDays,
        TimeOnly windowStart,
        TimeOnly windowEnd)
    {
        if (!enabled)
        {
            return false;
        }

        if (!updateAvailable)
        {
            return false;
        }

        if (forced)
        {
            // The mandatory-shutdown path already owns this case.
            return false;
        }

        if (firstSeenUtc is null)
        {
            // Nothing to clock against yet.
            return false;
        }

        // Elapsed time is measured in UTC, so the threshold is exact whole days, e.g. with
        // staleAfterDays 3 a build first seen Monday 10:00 UTC is due from Thursday 10:00 UTC.
        // Zero or negative days make any seen update pass at once.
        if (nowUtc - firstSeenUtc.Value < TimeSpan.FromDays(staleAfterDays))
        {
            return false;
        }

        // Already-prompted-today short-circuit. Either outcome
        // (deferred or failed) pushes the retry to tomorrow.
        if (lastDeferredLocalDate == todayLocal || lastFailedLocalDate == todayLocal)
        {
            return false;
        }

        // Window is checked last so every cheaper date rule has already ruled the install in.
        return IsWithinWindow(nowLocal, windowStart, windowEnd);
    }
}
