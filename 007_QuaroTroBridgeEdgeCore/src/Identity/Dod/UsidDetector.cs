/*
 * Rejects text through a chain of cheap tests before it counts characters. The trimmed text must
 * be 80 to 300 characters long, must not open like an M1 or BOF payload, and must contain no line
 * break, '<' or '@'. It must also be at least 90% letters or digits and must not carry ANSI, or
 * DCS and DAC together.
 */
namespace QuaroTro.Bridge.Edge.Core.Identity.Dod;

/// <summary>
/// Fingerprint for the US Military ID back-of-card PDF417 barcode: a mostly
/// alphanumeric payload of 80..300 characters that is neither an M1 Base-32
/// payload, a BOF payload nor an AAMVA driver's-license payload.
/// </summary>
public static class UsidDetector
{
    internal const int MinLength = 80;
    internal const int MaxLength = 300;
    internal const double MinAlphanumericRatio = 0.9;

    public static bool IsUsid(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        var len = trimmed.Length;
        if (len < MinLength || len > MaxLength)
        {
            return false;
        }

        if (trimmed.Length >= 2 && (trimmed[0] == 'M' || trimmed[0] == 'm') &&
            DodBase32.Alphabet.Contains(char.ToLowerInvariant(trimmed[1])))
        {
            return false;
        }
        if (trimmed.StartsWith("BOF", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var alphaNumericCount = 0;
        for (var i = 0; i < len; i++)
        {
            var ch = trimmed[i];
            if (char.IsLetterOrDigit(ch))
            {
                alphaNumericCount++;
                continue;
            }

            // These characters reject at once, whatever the ratio; other non-alphanumerics such as
            // spaces only lower the ratio.
            if (ch is '\n' or '\r' or '<' or '@')
            {
                return false;
            }
        }

        // Example: a 100-character payload needs at least 90 letters or digits.
        if (alphaNumericCount < len * MinAlphanumericRatio)
        {
            return false;
        }

        if (trimmed.IndexOf("ANSI", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return false;
        }
        if (trimmed.IndexOf("DCS", StringComparison.OrdinalIgnoreCase) >= 0 &&
            trimmed.IndexOf("DAC", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return false;
        }

        return true;
    }
}
