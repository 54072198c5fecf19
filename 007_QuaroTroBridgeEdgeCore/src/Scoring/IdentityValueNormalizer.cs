using System.Text.RegularExpressions;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

// Identity-number normalisation for the "same document" gate. OCR on a
// handheld capture reads the same ID differently frame to frame; stripping
// case and punctuation and correcting letter/digit confusion lets those reads
// share one key.
internal static class IdentityValueNormalizer
{
    // Normalises an OCR'd identifier for case/punctuation-insensitive fuzzy
    // matching. Returns null when the value cannot carry an identifier —
    // empty input, or nothing left after stripping punctuation and spaces.
    // Callers must treat a null return as "no key" and never mint a distinct
    // document from a punctuation-only fragment such as "-".
    internal static string? NormalizeId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Upper-casing happens before stripping, so lowercase letters survive the A-Z filter.
        var stripped = NonAlphanumericRegex.Replace(value.Trim().ToUpperInvariant(), string.Empty);
        if (stripped.Length == 0)
        {
            return null;
        }

        // For example, " ab-123 " becomes "AB123", which corrects to "A8123".
        return CorrectOcrDigits(stripped);
    }

    // OCR misreads digits as letters ("0"→"O", "1"→"I"/"L", "5"→"S",
    // "8"→"B"). Each of those uppercase letters is replaced by its digit;
    // every other character is kept as it is.
    internal static string CorrectOcrDigits(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        return string.Create(value.Length, value, static (span, source) =>
        {
            for (int i = 0; i < source.Length; i++)
            {
                // The substitution is one-way. A genuine letter O, I, L, S or B in an ID is also
                // turned into a digit, so both reads must pass through here before they are
                // compared.
                span[i] = source[i] switch
                {
                    'O' => '0',
                    'I' => '1',
                    'L' => '1',
                    'S' => '5',
                    'B' => '8',
                    _ => source[i],
                };
            }
        });
    }

    // Bidirectional containment: either read containing the other is treated
    // as the same ID read at different completeness. minShorterLength is the
    // floor the SHORTER of the two reads must meet, so a few shared
    // characters cannot engage it.
    internal static bool IsContainment(string? a, string? b, int minShorterLength)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            return false;
        }

        // With a minimum of 4, "12" never matches "A123456", while "1234" does.
        if (Math.Min(a.Length, b.Length) < minShorterLength)
        {
            return false;
        }

        return a.Contains(b, StringComparison.Ordinal)
            || b.Contains(a, StringComparison.Ordinal);
    }

    // Strips every character that cannot belong to an identifier.
    private static readonly Regex NonAlphanumericRegex = new("[^A-Z0-9]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Identifier spellings that mean "no identifier at all".
    private static readonly string[] Placeholders = ["UNKNOWN", "N/A", "NONE"];

    internal static bool IsPlaceholderIdentifier(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        var trimmed = value.Trim();
        foreach (var placeholder in Placeholders)
        {
            // The comparison is ordinal on the trimmed text, so "n/a" matches but "N.A." or "NA"
            // does not.
            if (trimmed.Equals(placeholder, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
