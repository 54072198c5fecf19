/*
 * Moves an expiry that decodes before the date of birth forward by 100 years. The original expiry
 * is kept when either date is missing, when it already falls on or after birth, or when the shift
 * would overflow or still fall short.
 */
namespace QuaroTro.Bridge.Edge.Core.Identity;

public static class IdentityDateNormalizer
{
    public static DateOnly? NormalizeExpiry(DateOnly? dateOfBirth, DateOnly? expiration)
    {
        if (dateOfBirth is not { } dob || expiration is not { } exp)
        {
            return expiration;
        }

        if (exp >= dob)
        {
            return expiration;
        }

        if (exp.Year > DateOnly.MaxValue.Year - 100)
        {
            return expiration;
        }

        // Example: a birth date of 1990-05-01 with an expiry of 1930-05-01 gives 2030-05-01.
        var normalized = exp.AddYears(100);
        return normalized >= dob ? normalized : expiration;
    }
}
