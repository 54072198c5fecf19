namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Detects whether a raw barcode payload uses the Mexican BOF format from INE cards:
/// the payload, after leading whitespace, starts with "BOF" (case-insensitive).
/// </summary>
public static class BofDetector
{
    /// <summary>
    /// Minimum length before we can detect BOF.
    /// </summary>
    internal const int MinLength = 8;

    public static bool IsBof(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Leading whitespace is ignored here, matching the trim done before the header is
        // stripped.
        var span = text.AsSpan().TrimStart();

        // Fewer than eight characters after trimming is rejected even when the text starts with
        // "BOF".
        if (span.Length < MinLength)
        {
            return false;
        }

        // Check "BOF" header
        if (span.Length >= 3 && (span[0] == 'B' || span[0] == 'b') &&
            (span[1] == 'O' || span[1] == 'o') &&
            (span[2] == 'F' || span[2] == 'f'))
        {
            return true;
        }

        return false;
    }
}
