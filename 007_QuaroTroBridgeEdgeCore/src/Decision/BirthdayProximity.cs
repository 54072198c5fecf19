/*
 * Classifies how close the yearly observance of a date of birth falls to a given day, then turns
 * that classification into display text. Evaluate gets a signed day offset from
 * DaysUntilNearestObservance, which uses ObservanceInYear to test the previous, current and next
 * year. The Format methods return empty strings for None.
 */
namespace QuaroTro.Bridge.Edge.Core.Decision;

/// <summary>Optional celebrate-adjacent birthday UX — not enforcement (U2).</summary>
public static class BirthdayProximity
{
    public const int MaxWindowDays = 1;

    public static BirthdayProximityKind Evaluate(
        DateOnly dob,
        DateOnly today,
        int windowDays = MaxWindowDays)
    {
        // A window of 0 (or any negative value, which clamps to 0) reports only Today; larger
        // requests are capped at 1.
        var w = Math.Clamp(windowDays, 0, MaxWindowDays);
        var delta = DaysUntilNearestObservance(dob, today);
        if (delta == 0)
            return BirthdayProximityKind.Today;

        if (w >= 1)
        {
            if (delta == 1)
                return BirthdayProximityKind.Tomorrow;
            if (delta == -1)
                return BirthdayProximityKind.Yesterday;
        }

        return BirthdayProximityKind.None;
    }

    public static string FormatTitle(BirthdayProximityKind kind) =>
        kind switch
        {
            BirthdayProximityKind.Today => "Happy Birthday!",
            BirthdayProximityKind.Tomorrow => "Birthday tomorrow",
            BirthdayProximityKind.Yesterday => "Birthday was yesterday",
            _ => string.Empty,
        };

    public static string FormatChipAccent(BirthdayProximityKind kind) =>
        kind switch
        {
            BirthdayProximityKind.Today => "BIRTHDAY",
            BirthdayProximityKind.Tomorrow => "BDAY TOMORROW",
            BirthdayProximityKind.Yesterday => "BDAY YESTERDAY",
            _ => string.Empty,
        };

    public static string FormatMessage(BirthdayProximityKind kind, string? firstName)
    {
        // An empty title stands for None, so no message is produced for that kind.
        if (string.IsNullOrWhiteSpace(FormatTitle(kind)))
            return string.Empty;

        // A whitespace-only name trims to empty and falls back to the generic line.
        var name = firstName?.Trim();
        if (string.IsNullOrEmpty(name))
            return "Celebrate the guest at the door.";

        return kind switch
        {
            BirthdayProximityKind.Today => $"Wish {name} a happy birthday.",
            BirthdayProximityKind.Tomorrow => $"{name}'s birthday is tomorrow.",
            BirthdayProximityKind.Yesterday => $"{name}'s birthday was yesterday.",
            _ => "Celebrate the guest at the door.",
        };
    }

    /// <summary>Signed day offset to the nearest birthday observance (today = 0).</summary>
    internal static int DaysUntilNearestObservance(DateOnly dob, DateOnly today)
    {
        var best = int.MaxValue;
        // Example: dob Dec 31, today 2025-01-01 gives candidate offsets -1, 364 and 729, so the
        // result is -1 and Evaluate returns Yesterday.
        for (var year = today.Year - 1; year <= today.Year + 1; year++)
        {
            var observance = ObservanceInYear(dob, year);
            var delta = observance.DayNumber - today.DayNumber;
            // When two offsets are equally distant, the positive (upcoming) one wins.
            if (Math.Abs(delta) < Math.Abs(best) || (Math.Abs(delta) == Math.Abs(best) && delta > best))
                best = delta;
        }

        return best == int.MaxValue ? int.MaxValue : best;
    }

    /// <summary>Map civil DOB to observance date in <paramref name="year"/> (Feb 29 → Mar 1 in non-leap years).</summary>
    public static DateOnly ObservanceInYear(DateOnly dob, int year)
    {
        // A Feb 29 birth maps to Mar 1 in non-leap years, so on 2023-03-01 Evaluate returns Today.
        if (dob.Month == 2 && dob.Day == 29 && !DateTime.IsLeapYear(year))
            return new DateOnly(year, 3, 1);

        return new DateOnly(year, dob.Month, dob.Day);
    }
}
