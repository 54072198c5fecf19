/*
 * Provides two text fingerprints for military ID barcodes. IsM1 looks only at the first two
 * non-blank characters and at the length. HasRankPattern first rules out driver's-license markers,
 * then looks for a pay grade or rank code inside a window of up to 16 characters that starts at
 * the 70th character of the trimmed text. ContainsPayGradeOrRank accepts a code only at a word
 * start or after exactly one leading letter, and at each position it tries the two-character grade
 * codes, then the four-letter rank, then the three-letter ranks.
 */
namespace QuaroTro.Bridge.Edge.Core.Identity.Dod;

/// <summary>
/// BOC (US Military PDF417) fingerprints vs identification-card US Mil M1 Base32.
/// </summary>
public static class MilitaryIdDetector
{
    /// <summary>Minimum acceptable length of the <c>M1</c> Base-32 payload.</summary>
    public const int MinimumLength = 8;

    /// <summary>
    /// Returns <c>true</c> when <paramref name="text"/> starts (after
    /// optional leading whitespace) with <c>M</c> followed by a
    /// Base-32-legal character and the payload is at least
    /// <see cref="MinimumLength"/> characters long. Detection is case-
    /// insensitive on the lead byte.
    /// </summary>
    public static bool IsM1(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Only leading whitespace is dropped; trailing whitespace still counts toward the
        // eight-character minimum.
        var slice = text.AsSpan().TrimStart();
        if (slice.Length < MinimumLength)
        {
            return false;
        }

        // Example: "  m4abcdef" trims to 8 characters, starts with m and continues with 4, a
        // Base-32 digit, so it passes.
        return slice.Length >= 2 && (slice[0] == 'M' || slice[0] == 'm') &&
               IsDodBase32Digit(slice[1]);
    }

    /// <summary>
    /// Whether a decoded string carries a pay grade or rank abbreviation in the
    /// window starting at character 70. Rejects short strings, AAMVA
    /// driver's-license payloads and strings without such a code.
    /// </summary>
    public static bool HasRankPattern(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        // A 70-character string still fails below, because the window from index 69 would hold
        // only one character; 71 characters is the shortest length that can match.
        if (trimmed.Length < 70)
        {
            return false;
        }

        if (trimmed.IndexOf("@ANSI", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return false;
        }

        // Both tags must appear; either one alone does not reject.
        if (trimmed.IndexOf("DCS", StringComparison.OrdinalIgnoreCase) >= 0 &&
            trimmed.IndexOf("DAC", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return false;
        }

        // Index 69 is the 70th character, and the window runs at most 16 characters, up to index
        // 84.
        var start = 69;
        var windowSize = Math.Min(16, trimmed.Length - start);
        if (windowSize < 2)
        {
            return false;
        }

        return ContainsPayGradeOrRank(trimmed.AsSpan(start, windowSize));
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S3776:Refactor this method; cognitive complexity too high", Justification = "Linear scan of BoC window for known pay grades / rank codes; extract per grade/rank would split one documented sequence.")]
    private static bool ContainsPayGradeOrRank(ReadOnlySpan<char> window)
    {
        for (var i = 0; i + 2 <= window.Length; i++)
        {
            var a = char.ToUpperInvariant(window[i]);
            var b = window[i + 1];

            // atWordStart means the code begins the window or follows a non-letter. letterLead
            // means the code follows exactly one letter, which itself starts the window or follows
            // a non-letter. Example: in "XE5" at a word start, E5 is accepted through letterLead,
            // but in "XYE5" it is skipped.
            var atWordStart = i == 0 || !char.IsLetter(window[i - 1]);
            var letterLead = i >= 1 && char.IsLetter(window[i - 1]) &&
                             (i < 2 || !char.IsLetter(window[i - 2]));

            if (!atWordStart && !letterLead)
            {
                continue;
            }

            // Only the first character is upper-cased for these grade checks; the second must be a
            // digit, giving E1-E9, W1-W5 or O1-O9.
            switch (a)
            {
                case 'E' when b is >= '1' and <= '9':
                    return true;
                case 'W' when b is >= '1' and <= '5':
                    return true;
                case 'O' when b is >= '1' and <= '9':
                    return true;
                case 'O' when i + 3 <= window.Length && b == '1' && window[i + 2] == '0':
                    return true;
            }

            // The four-letter rank is tried before the three-letter ones at the same position.
            if (i + 4 <= window.Length)
            {
                var c0 = a;
                var c1 = char.ToUpperInvariant(b);
                var c2 = char.ToUpperInvariant(window[i + 2]);
                var c3 = char.ToUpperInvariant(window[i + 3]);
                if (IsKnownRankAbbrev4(c0, c1, c2, c3))
                {
                    return true;
                }
            }

            if (i + 3 <= window.Length)
            {
                var c0 = a;
                var c1 = char.ToUpperInvariant(b);
                var c2 = char.ToUpperInvariant(window[i + 2]);
                if (IsKnownRankAbbrev(c0, c1, c2))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts the same symbols as DodBase32.Alphabet: digits and a through v in either case.
    /// </summary>
    private static bool IsDodBase32Digit(char c)
    {
        if (c is >= '0' and <= '9')
        {
            return true;
        }

        var lower = char.ToLowerInvariant(c);
        return lower is >= 'a' and <= 'v';
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "S1067:Expressions should not be too complex",
        Justification = "All branches are factual rank-tag comparisons; not Base32 parsing.")]
    private static bool IsKnownRankAbbrev(char a, char b, char c)
    {
        if (a is 'S' && b is 'G' && c is 'T')
        {
            return true;
        }

        if (a is 'C' && b is 'P' && c is 'L')
        {
            return true;
        }

        if (a is 'P' && b is 'F' && c is 'C')
        {
            return true;
        }

        if (a is 'P' && b is 'V' && c is 'T')
        {
            return true;
        }

        if (a is 'M' && b is 'A' && c is 'J')
        {
            return true;
        }

        if (a is 'C' && b is 'P' && c is 'T')
        {
            return true;
        }

        if (a is 'L' && b is 'T' && c is 'C')
        {
            return true;
        }

        if (a is 'C' && b is 'O' && c is 'L')
        {
            return true;
        }

        if (a is 'C' && b is 'D' && c is 'R')
        {
            return true;
        }

        return false;
    }

    private static bool IsKnownRankAbbrev4(char a, char b, char c, char d)
    {
        if (a is 'S' && b is 'S' && c is 'G' && d is 'T')
        {
            return true;
        }

        return false;
    }
}
