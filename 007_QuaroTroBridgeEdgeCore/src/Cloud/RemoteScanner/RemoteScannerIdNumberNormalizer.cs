namespace QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;

/// <summary>
/// Reduces a remote-scanner ID number to what is printed on the card. It trims the value and
/// drops trailing tokens that repeat a name field. When nothing was dropped and a leading token
/// holds a digit followed only by name-like tokens, it keeps just that leading token.
/// </summary>
public static class RemoteScannerIdNumberNormalizer
{
    public static string? Normalize(string? rawId, string? firstName, string? lastName)
    {
        if (string.IsNullOrWhiteSpace(rawId))
        {
            return null;
        }

        var trimmed = rawId.Trim();
        // Passing a null separator array splits on any whitespace, so tabs and repeated spaces
        // separate tokens too.
        var parts = trimmed.SplitTrimmed((char[]?)null);
        if (parts.Length <= 1)
        {
            // A single token is returned as trimmed, even when it matches a name.
            return trimmed;
        }

        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddNameTokens(set, firstName);
        AddNameTokens(set, lastName);

        var end = parts.Length;
        // Stops at one token so the result is never empty, even when every token repeats a name.
        // Example: "D123 SMITH JOHN" with last name "Smith" and first name "John" gives "D123".
        for (; end > 1 && set.Contains(parts[end - 1]); end--)
        {
        }

        if (end < parts.Length)
        {
            var core = parts.AsSpan(0, end).ToArray();
            // Kept tokens are re-joined with single spaces, so runs of internal whitespace
            // collapse.
            return end == 1 ? core[0] : string.Join(' ', core);
        }

        // Only reached when nothing was stripped. "A12 JOHN DOE" gives "A12" even with no name
        // fields, but "A12 B34" is left unchanged because "B34" has a digit.
        if (LooksLikeIdToken(parts[0]) && AllLookLikeNameTokens(parts, 1))
        {
            return parts[0];
        }

        return trimmed;
    }

    private static void AddNameTokens(HashSet<string> set, string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        var parts = name.SplitTrimmed((char[]?)null);
        foreach (var part in parts)
        {
            if (part.Length > 0)
            {
                set.Add(part);
            }
        }
    }

    private static bool LooksLikeIdToken(string token)
    {
        foreach (var c in token)
        {
            if (char.IsDigit(c))
            {
                return true;
            }
        }

        return false;
    }

    private static bool AllLookLikeNameTokens(string[] parts, int start)
    {
        for (var i = start; i < parts.Length; i++)
        {
            if (!LooksLikeNameToken(parts[i]))
            {
                return false;
            }
        }

        // A start index past the end means there are no trailing tokens, which counts as false
        // rather than a vacuous true.
        return start < parts.Length;
    }

    private static bool LooksLikeNameToken(string token)
    {
        if (token.Length == 0)
        {
            return false;
        }

        foreach (var c in token)
        {
            // Apostrophes and hyphens are allowed so tokens such as "O'NEIL" or "SMITH-JONES"
            // still count as names.
            if (!(char.IsLetter(c) || c is '\'' or '-'))
            {
                return false;
            }
        }

        return true;
    }
}
