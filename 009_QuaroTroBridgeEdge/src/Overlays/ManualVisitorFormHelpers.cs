namespace QuaroTro.Bridge.Edge.Overlays;

public static class ManualVisitorFormHelpers
{
    /// <summary>
    /// Accepts the DOB formats an operator may type without snapping
    /// to a strict subset: MDY slash, MDY dash, ISO. Two-digit years
    /// resolve via the invariant calendar's two-digit-year pivot.
    /// </summary>
    private static readonly string[] DobFormats = new[]
    {
        "MM/dd/yyyy",
        "M/d/yyyy",
        "MM/dd/yy",
        "M/d/yy",
        "MM-dd-yyyy",
        "M-d-yyyy",
        "yyyy-MM-dd",
    };

    /// <summary>
    /// Operator-typed DOB string → DateOnly, or false if unparseable.
    /// Empty / null returns false (caller distinguishes "no DOB
    /// supplied" vs "supplied but malformed" by inspecting the input
    /// before the call).
    /// </summary>
    public static bool TryParseDob(string? text, out DateOnly dob)
    {
        dob = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Trimmed first because DateTimeStyles.None rejects leading or trailing whitespace.
        var trimmed = text.Trim();
        // The text must match one format in full. Single-letter M and d also accept two digits;
        // the dash forms and ISO accept only four-digit years.
        return DateOnly.TryParseExact(
            trimmed,
            DobFormats,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out dob);
    }

    /// <summary>
    /// Splits an operator's search hint at its last space into
    /// (first, last). A single token without spaces resolves to
    /// FirstName. Blank input leaves both outputs null.
    /// </summary>
    public static void SplitNameHint(string? searchText, out string? firstName, out string? lastName)
    {
        firstName = null;
        lastName = null;
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return;
        }

        var trimmed = searchText.Trim();
        // Only the last space splits, so "A B C" gives first "A B" and last "C"; tabs are not
        // split points.
        var lastSpace = trimmed.LastIndexOf(' ');
        if (lastSpace < 0)
        {
            firstName = trimmed;
            return;
        }

        // Trim drops extra spaces, so "A   B" gives "A" and "B".
        firstName = trimmed[..lastSpace].Trim();
        lastName = trimmed[(lastSpace + 1)..].Trim();
        if (string.IsNullOrEmpty(firstName))
        {
            firstName = null;
        }

        if (string.IsNullOrEmpty(lastName))
        {
            lastName = null;
        }
    }
}
