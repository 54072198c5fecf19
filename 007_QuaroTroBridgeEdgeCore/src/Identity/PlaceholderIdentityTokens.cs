namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Values readers put in identity fields they could not read: blanks, filler runs and words such
/// as "UNKNOWN" or "N/A". They are dropped so they never count as identity.
/// </summary>
public static class PlaceholderIdentityTokens
{
    private static readonly HashSet<string> Tokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "N/A", "NA", "NONE", "NULL", "UNKNOWN", "UNK", "-", "--", "?", "0",
    };

    /// <summary>The trimmed value, or null when it is blank, all MRZ fillers or a placeholder word.</summary>
    public static string? NullIfPlaceholder(string? value)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed!.All(c => c == '<') || Tokens.Contains(trimmed))
            return null;
        return trimmed;
    }
}
