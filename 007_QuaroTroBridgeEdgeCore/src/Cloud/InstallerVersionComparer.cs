/*
 * Compares installer version strings leniently. TryParse parses each string into a four-part
 * Version, and Compare returns null when either side fails to parse. Because null matches no
 * relational pattern, IsDowngrade and IsNotNewer then return false.
 */
namespace QuaroTro.Bridge.Edge.Core.Cloud;

public static class InstallerVersionComparer
{
    /// <summary>
    /// Compares two version strings loosely. Returns negative when <paramref name="left"/> is older,
    /// zero when equal, and positive when <paramref name="left"/> is newer (<paramref name="right"/> older).
    /// </summary>
    public static int? Compare(string left, string right)
    {
        if (!TryParse(left, out var l) || !TryParse(right, out var r))
        {
            return null;
        }

        return l.CompareTo(r);
    }

    public static bool IsDowngrade(string installed, string candidate)
    {
        // Arguments are swapped so the sign is read from the candidate's point of view: negative
        // means the candidate is older.
        var comparison = Compare(candidate, installed);
        return comparison is < 0;
    }

    public static bool IsNotNewer(string installed, string candidate)
    {
        var comparison = Compare(candidate, installed);
        return comparison is <= 0;
    }

    public static bool TryParse(string value, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim();
        var dashIndex = normalized.IndexOf('-', StringComparison.Ordinal);
        if (dashIndex >= 0)
        {
            // Drops any suffix from the first dash on, so "2.3.1-beta" parses as "2.3.1".
            normalized = normalized[..dashIndex];
        }

        if (!normalized.Contains('.', StringComparison.Ordinal))
        {
            // Version.TryParse needs at least two parts, so "5" becomes "5.0".
            normalized += ".0";
        }

        if (!Version.TryParse(normalized, out var parsed))
        {
            return false;
        }

        version = new Version(
            Math.Max(parsed.Major, 0),
            Math.Max(parsed.Minor, 0),
            parsed.Build < 0 ? 0 : parsed.Build,
            parsed.Revision < 0 ? 0 : parsed.Revision);

        return true;
    }
}
