using System;

namespace QuaroTro.Bridge.Edge.Core.Infrastructure
{
    /// <summary>
    /// Plain-English rendering of a wall clock hour or a time span, for the two places in the product
    /// that turn configured numbers into words: the business-day boundary line in Settings, and the
    /// remaining grace period line on the status screen.
    ///
    /// These helpers exist so that the same time reads the same way everywhere instead of each screen
    /// inventing its own rendering. They are culture-neutral and have no side effects, which keeps
    /// every branch trivially unit-testable.
    /// </summary>
    public static class TimeDescriptionFormatter
    {
        /// <summary>
        /// Formats an hour in the 0-23 range as a 12-hour clock label with AM/PM, or as the
        /// named midnight and noon cases. Out-of-range values are clamped rather than thrown
        /// because the inputs are dropdown selections that cannot realistically go out of range.
        /// </summary>
        public static string DescribeHour(int hour)
        {
            // Any value at or above 12 other than 12 maps to a PM hour: 13 gives "1:00 PM", and 99
            // clamps to 23, giving "11:00 PM".
            var clamped = Clamp(hour, 0, 23);
            if (clamped == 0)
            {
                return "Midnight (12:00 AM)";
            }

            if (clamped == 12)
            {
                return "Noon (12:00 PM)";
            }

            return clamped < 12
                ? $"{clamped:0}:00 AM"
                : $"{clamped - 12:0}:00 PM";
        }

        /// <summary>
        /// Plain-English rendering of a wall clock time at minute precision: the same named
        /// midnight and noon cases as <see cref="DescribeHour"/>, and hours and minutes on a
        /// 12-hour clock elsewhere. Out-of-range minutes are clamped rather than thrown --
        /// the inputs are dropdown selections, so the same reasoning applies.
        /// </summary>
        public static string DescribeHourMinute(int hour, int minute)
        {
            var hours = Clamp(hour, 0, 23);
            var minutes = Clamp(minute, 0, 59);
            if (hours == 0 && minutes == 0)
            {
                return "Midnight (12:00 AM)";
            }

            if (hours == 12 && minutes == 0)
            {
                return "Noon (12:00 PM)";
            }

            var period = hours < 12 ? "AM" : "PM";
            // The hours == 0 arm only matters for 0 with nonzero minutes, such as "12:05 AM",
            // because exact midnight returned earlier.
            var displayHour = hours switch
            {
                < 12 when hours == 0 => 12,
                < 12 => hours,
                _ when hours == 12 => 12,
                _ => hours - 12,
            };

            // Minutes are padded to two digits: 9:05 gives "9:05 AM".
            return minutes == 0
                ? $"{displayHour}:00 {period}"
                : $"{displayHour}:{minutes:D2} {period}";
        }

        /// <summary>
        /// Friendly summary of time remaining in a grace period: whole days when at least one
        /// day remains, otherwise a hedged "less than a day" phrase, or "Expired" when nothing
        /// remains. Callers pass how much time is left, not the full grace period span.
        /// </summary>
        public static string DescribeRemainingGrace(TimeSpan remaining)
        {
            // Zero and negative spans both read as expired.
            if (remaining.TotalHours <= 0)
            {
                return "Expired";
            }

            if (remaining.TotalDays < 1)
            {
                return "Less than 1 day remaining";
            }

            // Truncates toward zero: 2 days and 23 hours gives "2 days remaining".
            var days = (int)remaining.TotalDays;
            return days == 1
                ? "1 day remaining"
                : $"{days} days remaining";
        }

        private static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }

            return value > max ? max : value;
        }
    }
}
