namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Expands the two-digit years of MRZ and reader dates. A birth year never lies in the future,
/// so it falls in the century that keeps it at or before the reference year; an expiry year is
/// taken within fifty years either side of the reference year. Years already written with four
/// digits are returned unchanged.
/// </summary>
public static class TwoDigitYearExpander
{
    public static int Expand(int year, int referenceYear, bool isExpiry)
    {
        if (year >= 100)
            return year;

        var expanded = referenceYear - (referenceYear % 100) + year;
        if (isExpiry)
        {
            if (expanded < referenceYear - 50)
                expanded += 100;
            else if (expanded > referenceYear + 50)
                expanded -= 100;
        }
        else if (expanded > referenceYear)
        {
            expanded -= 100;
        }

        return expanded;
    }
}
