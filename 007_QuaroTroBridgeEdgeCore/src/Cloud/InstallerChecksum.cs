/*
 * Checks a file against an expected SHA-256 digest. MatchesFile rejects blank arguments, missing
 * files and expected values that do not normalize to 64 hex characters, then hashes the file and
 * compares lowercase hex ordinally. NormalizeHex trims and lowercases, and returns empty on any
 * non-hex character, which then fails the length check.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

public static class InstallerChecksum
{
    public static bool MatchesFile(string filePath, string expectedHex)
    {
        if (string.IsNullOrWhiteSpace(expectedHex) || string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        if (!File.Exists(filePath))
        {
            return false;
        }

        var normalizedExpected = NormalizeHex(expectedHex);
        // A SHA-256 digest is 32 bytes, which is 64 hex characters.
        if (normalizedExpected.Length != 64)
        {
            return false;
        }

        var actual = ComputeFileSha256Hex(filePath);
        return string.Equals(actual, normalizedExpected, StringComparison.Ordinal);
    }

    public static string ComputeFileSha256Hex(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        var hash = SHA256.HashData(stream);
        // Lowercased so it matches NormalizeHex output under ordinal comparison.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static string NormalizeHex(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return string.Empty;
        }

        var trimmed = hex.Trim();
        foreach (var c in trimmed)
        {
            if (!Uri.IsHexDigit(c))
            {
                return string.Empty;
            }
        }

        return trimmed.ToLower(CultureInfo.InvariantCulture);
    }
}
