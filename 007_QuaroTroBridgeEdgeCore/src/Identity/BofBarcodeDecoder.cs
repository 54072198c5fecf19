using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Decodes the Mexican BOF barcode payload carried on the back of INE voter cards.
/// </summary>
/// <remarks>
/// Fields are separated by two-character runs of <c>!</c> or <c>1</c>. Keyboard-glyph
/// digits (<c>)→0 !→1 @→2 #→3 $→4 %→5 ^→6 &amp;→7 *→8 (→9</c>) are translated back
/// only in fields treated as numeric (DOB and CURP candidates), never in the whole payload.
/// </remarks>
public sealed class BofBarcodeDecoder : IBofBarcodeDecoder
{
    internal const int CurpMinLength = 16;
    internal const int MinDobYear = 1900;
    internal const int MaxDobYear = 2100;

    private static readonly Regex SeparatorRegex =
        new("[1!]{2}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex SlashDateRegex =
        new(@"(\d{1,2})/(\d{1,2})/(\d{4})", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex CurpLetterPrefixRegex =
        new("^[A-Za-z]{4}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex CurpDigitMidRegex =
        new(@"^\d{6}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex NameLikeRegex =
        new(@"^[A-Za-z\u00C0-\u024F\s'\-]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly ILogger<BofBarcodeDecoder> _logger;

    public BofBarcodeDecoder(ILogger<BofBarcodeDecoder> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Attempts to decode the supplied text as a Mexican BOF body. Returns null
    /// when the text is not BOF-shaped or cannot be decoded.
    /// </summary>
    /// <param name="rawBarcodeData">The text payload (ZXing-decoded string or a scanned body).</param>
    public ExtractedBarcodeData? DecodeBof(string rawBarcodeData)
    {
        if (!BofDetector.IsBof(rawBarcodeData))
        {
            return null;
        }

        try
        {
            // Leading whitespace is trimmed before the header check because the detector accepts a
            // payload once leading whitespace is skipped, so "  BOF!..." must lose the same prefix
            // here.
            var s = StripHeader(rawBarcodeData.TrimStart());
            s = NormalizeControlChars(s);

            // Split on the two-character separator; never denormalize the whole payload.
            var parts = SeparatorRegex.Split(s);

            // Clean each field individually.
            var cleanedParts = new string[parts.Length];
            for (var i = 0; i < parts.Length; i++)
            {
                cleanedParts[i] = CleanField(parts[i]);
            }

            // An empty leading field shifts the name block by one.
            var nameStart = cleanedParts.Length == 0 || !string.IsNullOrWhiteSpace(cleanedParts[0]) ? 0 : 1;

            var surname1Raw = Field(cleanedParts, nameStart, 0);
            var surname2Raw = Field(cleanedParts, nameStart, 1);
            var givenRaw = Field(cleanedParts, nameStart, 2);
            // The place field sits 11 fields after the start of the name block; any other field
            // count leaves this empty.
            var placeRaw = Field(cleanedParts, nameStart, 11);

            string? lastName = null;
            // Both surname fields are joined even when only one is name-like, so a stray non-name
            // token can end up in the last name.
            if (IsNameLike(surname1Raw) || IsNameLike(surname2Raw))
            {
                var joined = (surname1Raw + " " + surname2Raw).Trim();
                if (!string.IsNullOrWhiteSpace(joined))
                {
                    lastName = joined;
                }
            }

            string? firstName = null;
            // A given-name field with a space is kept even if it fails the name pattern, so
            // multi-word names with odd characters survive.
            if (IsNameLike(givenRaw) ||
                (givenRaw.Length >= 2 && givenRaw.Contains(' ', StringComparison.Ordinal)))
            {
                firstName = givenRaw;
            }

            // The date search runs on the whole normalized body, not on single fields, so a slash
            // date that spans no separator is found wherever it sits.
            var dateOfBirth = ExtractDob(s, cleanedParts);

            var curp = ExtractCurp(cleanedParts, nameStart);

            string? issuingState = null;
            // The state is set to IL when "CHICAGO" appears in the place field or anywhere else in
            // the body, case-insensitively.
            if ((!string.IsNullOrEmpty(placeRaw) && placeRaw.Contains("CHICAGO", StringComparison.OrdinalIgnoreCase)) ||
                s.Contains("CHICAGO", StringComparison.OrdinalIgnoreCase))
            {
                issuingState = "IL";
            }

            // Address field: only when a substantive token remains after cleaning.
            string? rawAddress = null;
            if (!string.IsNullOrWhiteSpace(placeRaw))
            {
                var length = placeRaw.Length;
                // Only 2 to 49 characters are kept; a longer place field is dropped entirely, not
                // truncated.
                if (length >= 2 && length < 50)
                {
                    rawAddress = placeRaw;
                }
            }

            _logger.LogInformation(
                "BofBarcodeDecoder: parsed Mexican BOF payload (length={Length}, parts={Parts}, hasFirst={HasFirst}, hasLast={HasLast}, hasDob={HasDob}, hasId={HasId}, hasCity={HasCity})",
                rawBarcodeData.Length, cleanedParts.Length,
                firstName != null, lastName != null, dateOfBirth.HasValue, curp != null, rawAddress != null);

            return new ExtractedBarcodeData(
                FirstName: firstName,
                LastName: lastName,
                MiddleName: null,
                DateOfBirth: dateOfBirth,
                ExpirationDate: null,
                IdNumber: curp,
                JurisdictionCode: "MX",
                Address: rawAddress,
                City: null,
                State: issuingState,
                PostalCode: null,
                RawData: rawBarcodeData,
                Sex: null,
                DocumentType: "ID_CARD",
                Nationality: "MEX");
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException)
        {
            _logger.LogWarning(ex,
                "BofBarcodeDecoder: failed to parse Mexican BOF barcode (length={Length})",
                rawBarcodeData?.Length ?? 0);
            return null;
        }
    }

    private static string StripHeader(string body)
    {
        // Accept a "BOF!" or "BOF" prefix.
        if (body.StartsWith("BOF!", StringComparison.OrdinalIgnoreCase))
        {
            return body.Substring(4);
        }
        if (body.StartsWith("BOF", StringComparison.OrdinalIgnoreCase))
        {
            return body.Substring(3);
        }
        return body;
    }

    /// <summary>
    /// Replaces control characters (NUL, CR, LF, GS, RS) embedded in the payload
    /// with a single space.
    /// </summary>
    private static string NormalizeControlChars(string body)
    {
        return body.Replace('\0', ' ').Replace('\r', ' ').Replace('\n', ' ').Replace((char)0x1D, ' ').Replace((char)0x1E, ' ');
    }

    /// <summary>
    /// Trims a field and strips any leading '!', CR or LF characters.
    /// </summary>
    private static string CleanField(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return string.Empty;
        }

        var t = raw.Trim();

        // A three-character run such as "!!!" leaves one '!' at the front of the next field after
        // splitting, which this loop removes.
        while (t.Length > 0 && (t[0] == '!' || t[0] == '\r' || t[0] == '\n'))
        {
            t = t.Substring(1).TrimStart();
        }

        return t.Trim();
    }

    private static string Field(string[] parts, int nameStart, int index)
    {
        var position = nameStart + index;
        if (position < 0 || position >= parts.Length)
        {
            return string.Empty;
        }

        return parts[position] ?? string.Empty;
    }

    private static bool IsNameLike(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return false;
        }

        if (s.Length < 2)
        {
            return false;
        }

        return NameLikeRegex.IsMatch(s);
    }

    /// <summary>
    /// Finds the date of birth: first a dd/MM/yyyy date anywhere in the body, then a
    /// CURP-shaped field (four letters followed by YYMMDD).
    /// </summary>
    private static DateOnly? ExtractDob(string body, string[] parts)
    {
        // The first dd/MM/yyyy match wins; day comes before month, so "07/12/1985" is 7 December
        // 1985. If that date is invalid, the CURP-shaped search still runs.
        var m = SlashDateRegex.Match(body);
        if (m.Success)
        {
            // Each group holds at most four digits, so these parses cannot overflow.
            var day = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            var month = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            var year = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            var a = TryMakeDate(year, month, day);
            if (a != null)
            {
                return a;
            }
        }

        foreach (var pi in parts)
        {
            if (!string.IsNullOrWhiteSpace(pi))
            {
                // Glyph digits are translated only inside this candidate, so "ABCD85)712" reads as
                // "ABCD850712".
                var core = DenormalizeKeyboardDigits(pi.Trim());
                // A single digit glued to the front, as in "3ABCD850712", is dropped before the
                // shape check.
                core = StripSingleLeadingDigit(core);
                // Ten characters cover the four-letter prefix plus YYMMDD; the rest of the field
                // is not inspected here.
                if (core.Length >= 10 && CurpLetterPrefixRegex.IsMatch(core.Substring(0, 4)) &&
                    CurpDigitMidRegex.IsMatch(core.AsSpan(4, 6)))
                {
                    int yy = int.Parse(core.AsSpan(4, 2), CultureInfo.InvariantCulture);
                    int mm = int.Parse(core.AsSpan(6, 2), CultureInfo.InvariantCulture);
                    int dd = int.Parse(core.AsSpan(8, 2), CultureInfo.InvariantCulture);
                    // Two-digit years up to 30 map to the 2000s and the rest to the 1900s: "05"
                    // gives 2005, "85" gives 1985.
                    int yearOfBirth = yy <= 30 ? 2000 + yy : MinDobYear + yy;
                    var a = TryMakeDate(yearOfBirth, mm, dd);
                    if (a != null)
                    {
                        return a;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first CURP-shaped field, or else the denormalized field at
    /// position 4 of the name block.
    /// </summary>
    private static string? ExtractCurp(string[] parts, int nameStart)
    {
        // The raw length is checked before translation; translation never changes length, so
        // fields shorter than 16 cannot qualify.
        foreach (var part in parts)
        {
            if (!string.IsNullOrWhiteSpace(part) && part.Length >= CurpMinLength)
            {
                var candidate = DenormalizeKeyboardDigits(part.Trim());
                candidate = StripSingleLeadingDigit(candidate);
                if (candidate.Length >= CurpMinLength && CurpLetterPrefixRegex.IsMatch(candidate.Substring(0, 4)) &&
                    candidate.Length >= 10 && CurpDigitMidRegex.IsMatch(candidate.AsSpan(4, 6)))
                {
                    // The returned key is the translated and prefix-stripped value, not the field
                    // as scanned.
                    return candidate;
                }
            }
        }

        // The fallback field is returned without any shape check, so any non-blank text at
        // position 4 becomes the document number.
        var fallback = Field(parts, nameStart, 4);
        if (string.IsNullOrWhiteSpace(fallback))
        {
            return null;
        }

        return DenormalizeKeyboardDigits(fallback.Trim());
    }

    /// <summary>
    /// Normalizes keyboard-glyph digit substitutions back to real digits.
    /// Only call on fields identified as numeric by context.
    /// </summary>
    internal static string DenormalizeKeyboardDigits(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return s;
        }

        // Each glyph maps to the digit sharing its key on a US keyboard row; '!' also becomes '1',
        // which matches the separator alphabet.
        return s.Replace(')', '0').Replace('!', '1').Replace('@', '2').Replace('#', '3').Replace('$', '4')
            .Replace('%', '5').Replace('^', '6').Replace('&', '7').Replace('*', '8').Replace('(', '9');
    }

    /// <summary>
    /// Removes a single leading digit when it is followed by a letter.
    /// </summary>
    private static string StripSingleLeadingDigit(string candidate)
    {
        // Only one digit is removed; "12ABCD..." is left as it is because its second character is
        // not a letter.
        return candidate.Length > 1 && char.IsDigit(candidate[0]) && char.IsLetter(candidate[1])
            ? candidate.Substring(1)
            : candidate;
    }

    private static DateOnly? TryMakeDate(int year, int month, int day)
    {
        if (month is < 1 or > 12)
        {
            return null;
        }

        // Day 1 to 31 is only a coarse filter; impossible dates such as 31/02 are rejected by the
        // DateOnly constructor below.
        if (day is < 1 or > 31)
        {
            return null;
        }

        // Years outside 1900 to 2100 are treated as noise rather than birth dates.
        if (year < MinDobYear || year > MaxDobYear)
        {
            return null;
        }

        try
        {
            return new DateOnly(year, month, day);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
