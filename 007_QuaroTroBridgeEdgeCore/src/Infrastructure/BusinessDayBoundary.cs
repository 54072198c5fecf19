using System;

namespace QuaroTro.Bridge.Edge.Core.Infrastructure
{
    /// <summary>
    /// Single definition of the relay's business day. It runs from the configured start hour on one
    /// day to that hour on the next; by default the configured start hour is midnight. It is what
    /// "today" means for both the local screening counts and the dashboard's cloud usage period,
    /// so the two stay aligned.
    /// </summary>
    public static class BusinessDayBoundary
    {
        /// <summary>
        /// The business day bundled with the relay is midnight to midnight.
        /// </summary>
        public const int DefaultStartHour = 0;

        /// <summary>
        /// Pins a configured start hour to the 0-23 range a day boundary requires.
        /// </summary>
        public static int ClampStartHour(int startHour) =>
            Math.Clamp(startHour, 0, 23);

        /// <summary>
        /// The moment in local time at which the business day containing
        /// <paramref name="nowLocal"/> began. When the configured start hour has not yet arrived
        /// on the current date, the day began at that hour on the previous date.
        /// </summary>
        public static DateTime ResolveStartLocal(int startHour, DateTime nowLocal)
        {
            // The hour is clamped to 0-23, so an out-of-range configuration cannot make the
            // constructor throw.
            var candidate = new DateTime(
                nowLocal.Year,
                nowLocal.Month,
                nowLocal.Day,
                ClampStartHour(startHour),
                0,
                0,
                DateTimeKind.Local);

            // With a start hour of 6 and now at 03:00 on the 10th, the candidate 06:00 on the 10th
            // lies ahead, so the day began at 06:00 on the 9th; at exactly 06:00 it is today's
            // start.
            return candidate > nowLocal ? candidate.AddDays(-1) : candidate;
        }

        /// <summary>
        /// The same business-day start, expressed in UTC, for reconciling against timestamps the
        /// local store holds as UTC.
        /// </summary>
        public static DateTime ResolveStartUtc(int startHour, DateTime nowLocal) =>
            ResolveStartLocal(startHour, nowLocal).ToUniversalTime();
    }
}
