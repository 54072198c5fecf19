/*
 * Turns the text of an M1 CAC PDF417 barcode into an ExtractedBarcodeData by reading fixed-width
 * fields at the offsets declared below. Decode first asks MilitaryIdDetector whether the payload
 * is M1. It then trims leading whitespace so the offsets count from the first visible character,
 * and runs each field helper over that same string. Each helper returns null for a field that the
 * text is too short for or that is blank, so a truncated payload still gives a partial record.
 * Base-32 fields go through DodBase32, and decoded dates are kept only inside a per-field year
 * window.
 */
using System.Globalization;
using QuaroTro.Bridge.Edge.Core.Identity.Dod;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Parses CAC/Common Access Card PDF417 body text into an
/// <see cref="ExtractedBarcodeData"/>. Pure: no I/O aside from the injected logger.
/// </summary>
public sealed class MilitaryBarcodeDecoder : IBarcodeDecoder
{
    private readonly ILogger<MilitaryBarcodeDecoder> _logger;

    /// <summary>
    /// Offsets and lengths index the string after TrimStart, not the raw input; changing one
    /// constant moves only that field.
    /// </summary>
    internal const int EdipiOffset = 1;             // base-32 EDIPI, offsets 1..7
    internal const int EdipiLength = 7;
    internal const int FirstNameOffset = 16;
    internal const int FirstNameLength = 20;
    internal const int MiddleInitialOffset = 36;
    internal const int LastNameOffset = 37;
    internal const int LastNameLength = 26;
    internal const int DobOffset = 63;              // base-32 YDDD date, offsets 63-65
    internal const int BranchOffset = 68;           // single-char Armed Service Code
    internal const int RankOffset = 71;
    internal const int RankLength = 6;
    internal const int ExpirationOffset = 89;       // base-32 YDDD date, offsets 89-91

    /// <summary>
    /// Inclusive year bounds handed to DecodeDate: a decoded birth year of 2021 or an expiry year
    /// of 1989 becomes null instead of failing the whole decode.
    /// </summary>
    internal const int MinDobYear = 1910;
    internal const int MaxDobYear = 2020;
    internal const int MinExpirationYear = 1990;
    internal const int MaxExpirationYear = 2060;

    public MilitaryBarcodeDecoder(ILogger<MilitaryBarcodeDecoder> logger)
    {
        _logger = logger;
    }

    /// <summary>Parses a CAC PDF417 payload; null when it is not an M1 payload.</summary>
    public ExtractedBarcodeData? Decode(string rawBarcodeData)
    {
        // The M1 check sees the untrimmed input; trimming happens only after it passes.
        if (!MilitaryIdDetector.IsM1(rawBarcodeData))
        {
            return null;
        }

        var text = rawBarcodeData.TrimStart();
        try
        {
            var firstName = TitleCase(Substring(text, FirstNameOffset, FirstNameLength));
            var lastName = TitleCase(Substring(text, LastNameOffset, LastNameLength));
            var middleInitial = SingleChar(text, MiddleInitialOffset);
            var edipi = DecodeEdipi(text);
            var dateOfBirth = DecodeDate(text, DobOffset, MinDobYear, MaxDobYear);
            var expirationDate = DecodeDate(text, ExpirationOffset, MinExpirationYear, MaxExpirationYear);
            var branch = BranchChar(text);
            var rank = DecodeRank(text);

            // Logs only the payload length, presence flags and the branch letter (or "-"), never
            // names, dates or the EDIPI value.
            _logger.LogInformation(
                "MilitaryBarcodeDecoder: parsed CAC payload (length={Length}, hasEdipi={HasEdipi}, hasDob={HasDob}, hasExpiry={HasExpiry}, hasRank={HasRank}, branch={Branch})",
                text.Length, edipi != null, dateOfBirth.HasValue, expirationDate.HasValue, rank != null, branch ?? "-");

            // Jurisdiction "US", nationality "USA", document type "MILITARY_ID" and format "M1"
            // are fixed, and the address fields are always null because no address is read from
            // this layout.
            return new ExtractedBarcodeData(
                FirstName: firstName,
                LastName: lastName,
                MiddleName: middleInitial,
                DateOfBirth: dateOfBirth,
                ExpirationDate: expirationDate,
                IdNumber: edipi,
                JurisdictionCode: "US",
                Address: null,
                City: null,
                State: null,
                PostalCode: null,
                RawData: text,
                DocumentType: "MILITARY_ID",
                Nationality: "USA",
                Rank: rank,
                Branch: branch,
                MilitaryCardFormat: "M1");
        }
        catch (Exception ex)
        {
            // Any exception from the helpers, including DodBase32, turns the whole result into
            // null rather than partial data.
            _logger.LogWarning(ex, "MilitaryBarcodeDecoder: failed to parse CAC barcode (length={Length})", text.Length);
            return null;
        }
    }

    /// <summary>
    /// Returns the raw MRZ for an M1 card; the decoder does not extract PII from
    /// the MRZ line — the barcode remains the primary source.
    /// </summary>
    public string? DecodeMrz(string rawMrzData)
    {
        // Null, empty or whitespace-only input gives null; anything else is returned trimmed at
        // both ends without being parsed.
        if (string.IsNullOrWhiteSpace(rawMrzData))
        {
            return null;
        }

        return rawMrzData.Trim();
    }

    private static string? Substring(string text, int offset, int length)
    {
        // The whole field window must be present: with offset 16 and length 20 the text needs at
        // least 36 characters, otherwise null.
        if (text.Length < offset + length)
        {
            return null;
        }

        // Fields are padded with trailing spaces, so trimming and then mapping empty to null makes
        // an all-blank field null.
        var value = text.Substring(offset, length).TrimEnd();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    private static string? SingleChar(string text, int offset)
    {
        if (text.Length <= offset)
        {
            return null;
        }

        var c = text[offset];
        // Whitespace marks an absent value; any other character comes back as an uppercase
        // one-character string.
        return char.IsWhiteSpace(c) ? null : c.ToString().ToUpperInvariant();
    }

    /// <summary>
    /// Normalises a surname/given name that the DoD barcode ships in
    /// all-uppercase. Capitalises the first character and lower-cases the rest,
    /// so "DOE" → "Doe" and "MCDONALD" → "Mcdonald".
    /// </summary>
    private static string? TitleCase(string? value)
    {
        // Null passes through, and a single character is only uppercased, so "j" becomes "J".
        if (string.IsNullOrEmpty(value) || value.Length < 2)
        {
            return value?.ToUpperInvariant();
        }

        return char.ToUpperInvariant(value[0]) + value.Substring(1).ToLowerInvariant();
    }

    private static string? DecodeEdipi(string text)
    {
        if (text.Length < EdipiOffset + EdipiLength)
        {
            return null;
        }

        var value = DodBase32.DecodeBase32(text, EdipiOffset, EdipiLength);
        // A decoded value of zero or less is treated as no EDIPI.
        return value > 0 ? value.ToString(CultureInfo.InvariantCulture) : null;
    }

    private static DateOnly? DecodeDate(string text, int offset, int minYear, int maxYear)
    {
        var date = DodBase32.DecodeBase32Date(text, offset);
        // A date is kept only when DodBase32 returns one whose year lies in [minYear, maxYear]
        // inclusive.
        if (date is null || date.Value.Year < minYear || date.Value.Year > maxYear)
        {
            return null;
        }

        return date;
    }

    private static string? BranchChar(string text)
    {
        if (text.Length <= BranchOffset)
        {
            return null;
        }

        var c = text[BranchOffset];
        // Same whitespace-means-absent rule as SingleChar, read at BranchOffset.
        return char.IsWhiteSpace(c) ? null : c.ToString().ToUpperInvariant();
    }

    private static string? DecodeRank(string text)
    {
        // Reuses Substring, so a blank or truncated rank window gives null; otherwise the trimmed
        // rank is uppercased.
        return Substring(text, RankOffset, RankLength)?.ToUpperInvariant();
    }
}
