/*
 * Turns machine-readable-zone text into an ExtractedBarcodeData record. The text is split into
 * trimmed, non-empty lines and a layout is picked by line count and line length: two lines of 44,
 * two of 36 or three of 30 characters. Fields are then sliced at fixed positions, and each failed
 * check digit adds to a failure count. Parse allows no failures, while ParseTolerant allows one
 * and also tries two single-line fallbacks. If that gives nothing, or gives a result that carried
 * a failure, ParseTolerant runs the checksum-guided candidates, which must parse with no failures
 * and agree with each other. The only state is the logger, and referenceUtc is passed down only
 * for expanding two-digit years.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Decodes ICAO 9303 Machine Readable Zone data from passports (TD3), travel documents (TD2) and
/// identity cards (TD1).
/// </summary>
/// <remarks>
/// Check digits follow ICAO Doc 9303: a repeating weighted sum of character values
/// (7, 3, 1, 7, 3, 1, ...) modulo 10, where uppercase letters A–Z encode to 10–35,
/// '0'–'9' encode to their literal value, and '&lt;' encodes to 0.
/// </remarks>
public sealed partial class IcaoMrzDecoder : IMrzDecoder
{
    private readonly ILogger<IcaoMrzDecoder> _logger;

    public IcaoMrzDecoder(ILogger<IcaoMrzDecoder> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Uses the current UTC time as the reference for expanding two-digit years. Any single failed
    /// check digit makes the result null.
    /// </summary>
    public ExtractedBarcodeData? Parse(string? rawMrzData)
    {
        return Parse(rawMrzData, DateTime.UtcNow);
    }

    /// <summary>
    /// Lets a caller fix the reference time, so the same input always expands its years the same
    /// way.
    /// </summary>
    internal ExtractedBarcodeData? Parse(string? rawMrzData, DateTime referenceUtc)
    {
        return ParseCore(rawMrzData, referenceUtc, maxAllowedFailures: 0).Data;
    }

    public MrzDecodeResult ParseTolerant(string? rawMrzData)
    {
        return ParseTolerant(rawMrzData, DateTime.UtcNow);
    }

    internal MrzDecodeResult ParseTolerant(string? rawMrzData, DateTime referenceUtc)
    {
        // Allows one check-digit failure, and turns on the partial-TD1 and name-only fallbacks
        // when no layout matches.
        var primary = ParseCore(rawMrzData, referenceUtc, maxAllowedFailures: 1);
        // A result that decoded with zero failures is returned at once. A null or tolerant result
        // still gets a chance to be replaced by a fully validated correction.
        if (primary.Data is not null && !primary.Tolerant)
            return primary;

        var corrected = TryChecksumGuidedCorrection(rawMrzData, referenceUtc);
        // The primary result, even a tolerant one or null data, is kept when correction finds no
        // single fully valid answer.
        return corrected ?? primary;
    }

    private MrzDecodeResult? TryChecksumGuidedCorrection(string? rawMrzData, DateTime referenceUtc)
    {
        var candidates = MrzChecksumGuidedCorrector.GenerateCandidates(rawMrzData);
        // With no candidates there is nothing to improve on, so the caller falls back to the
        // primary result.
        if (candidates.Count == 0)
            return null;

        ExtractedBarcodeData? firstValid = null;
        int? winningDistance = null;

        // Candidates are scanned in the order the corrector returns them. The scan stops at the
        // first candidate whose distance exceeds that of the first valid candidate, so only
        // equally close candidates can compete.
        foreach (var candidate in candidates)
        {
            var distance = CountSubstitutions(rawMrzData!, candidate);
            if (winningDistance.HasValue && distance > winningDistance.Value)
                break;

            // Each candidate is parsed strictly with logging off, so rejected candidates add no
            // warnings.
            var result = ParseCore(candidate, referenceUtc, maxAllowedFailures: 0, logCheckDigitFailures: false);
            if (result.Data is null)
                continue;

            if (firstValid is null)
            {
                firstValid = result.Data;
                winningDistance = distance;
                continue;
            }

            // A later valid candidate is compared only on ID number, date of birth and expiry. If
            // any of them differ, no candidate can be preferred and the whole correction is
            // dropped.
            if (!IdentityFieldsAgree(firstValid, result.Data))
            {
                _logger.LogInformation("MRZ checksum-guided correction rejected: competing valid candidates");
                return null;
            }
        }

        if (firstValid is null)
            return null;

        _logger.LogInformation("MRZ checksum-guided correction recovered a fully validated payload");
        // Marked as corrected but not tolerant, because every check digit in the chosen candidate
        // passed.
        return new MrzDecodeResult(firstValid, false, true);
    }

    /// <summary>
    /// Counts positions that differ after both strings are compacted, and adds any length
    /// difference. Example: "ABC" against "ABXD" gives 1 for the length gap plus 1 for C against X,
    /// so 2.
    /// </summary>
    private static int CountSubstitutions(string original, string candidate)
    {
        var a = CompactUppercase(original);
        var b = CompactUppercase(candidate);
        var n = Math.Min(a.Length, b.Length);
        var d = Math.Abs(a.Length - b.Length);
        for (var i = 0; i < n; i++)
        {
            if (a[i] != b[i])
                d++;
        }
        return d;
    }

    /// <summary>
    /// Names, sex and issuer are not compared, so candidates that differ only there still count as
    /// agreeing.
    /// </summary>
    private static bool IdentityFieldsAgree(ExtractedBarcodeData a, ExtractedBarcodeData b)
    {
        if (!string.Equals(a.IdNumber, b.IdNumber, StringComparison.Ordinal))
            return false;
        if (a.DateOfBirth != b.DateOfBirth)
            return false;
        if (a.ExpirationDate != b.ExpirationDate)
            return false;
        return true;
    }

    private MrzDecodeResult ParseCore(string? rawMrzData, DateTime referenceUtc, int maxAllowedFailures, bool logCheckDigitFailures = true)
    {
        // Null, empty or whitespace-only input yields a result with no data and no flags, without
        // logging.
        if (string.IsNullOrWhiteSpace(rawMrzData))
        {
            return new MrzDecodeResult(null, Tolerant: false, WasCorrected: false);
        }

        string[] lines;
        try
        {
            // A failure while splitting lines is logged and turned into an empty result instead of
            // being thrown to the caller.
            lines = NormaliseLines(rawMrzData);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MRZ line normalisation failed");
            return new MrzDecodeResult(null, Tolerant: false, WasCorrected: false);
        }

        // The patterns need exact line counts and equal lengths, so a 44-character line paired
        // with a 36-character line matches nothing and gives (null, 0). Each layout parser is only
        // reached with lines long enough for its fixed slices.
        var (strict, strictFailures) = lines switch
        {
            [{ Length: IcaoMrzTd3Length } line1, { Length: IcaoMrzTd3Length } line2] => ParseTd3(lines, referenceUtc, rawMrzData, maxAllowedFailures, logCheckDigitFailures),
            [{ Length: IcaoMrzTd2LineLength } line1, { Length: IcaoMrzTd2LineLength } line2] => ParseTd2(lines, referenceUtc, rawMrzData, maxAllowedFailures, logCheckDigitFailures),
            [{ Length: IcaoMrzTd1LineLength } line1, { Length: IcaoMrzTd1LineLength } line2, { Length: IcaoMrzTd1LineLength } line3] => ParseTd1(lines, referenceUtc, rawMrzData, maxAllowedFailures, logCheckDigitFailures),
            _ => (null, 0)
        };

        // Tolerant is set only when a layout was accepted with failures, which can happen only
        // when maxAllowedFailures is above zero.
        if (strict is not null)
            return new MrzDecodeResult(strict, Tolerant: strictFailures > 0, WasCorrected: false);

        // Both fallbacks accept only a single line and run only in tolerant mode. Partial TD1 is
        // tried first because it can verify a check digit, whereas the name-only path has none.
        if (maxAllowedFailures > 0)
        {
            var partial = TryParsePartialTd1(lines, rawMrzData, logCheckDigitFailures);
            if (partial is not null)
                return new MrzDecodeResult(partial, Tolerant: true, WasCorrected: false);

            var nameOnly = TryParseNameOnly(lines, rawMrzData);
            if (nameOnly is not null)
                return new MrzDecodeResult(nameOnly, Tolerant: true, WasCorrected: false);
        }

        if (logCheckDigitFailures)
        {
            // Logs the line count and each line's length, not the line content.
            LogAndNull($"unrecognised MRZ shape (lines={lines.Length}, " +
                $"lengths=[{string.Join(',', lines.Select(l => l.Length))}])");
        }

        return new MrzDecodeResult(null, Tolerant: false, WasCorrected: false);
    }

    /// <summary>
    /// Line lengths for the three layouts. These must match the slice offsets used in ParseTd3,
    /// ParseTd2 and ParseTd1.
    /// </summary>
    private const int IcaoMrzTd3Length = 44;
    private const int IcaoMrzTd2LineLength = 36;
    private const int IcaoMrzTd1LineLength = 30;

    private const char MrzFillerCharacter = '<';
    /// <summary>
    /// A double filler ends the surname and starts the given names.
    /// </summary>
    private const string MrzNameSubFieldSeparator = "<<";

    /// <summary>
    /// Name-only fallback for degraded single-line MRZ captures. When nothing but a name field
    /// survived, the name is surfaced alone: no DOB, no ID number, no issuer.
    /// </summary>
    private ExtractedBarcodeData? TryParseNameOnly(string[] lines, string raw)
    {
        // Only run the name-only path on a single line.
        if (lines.Length != 1)
            return null;

        var candidate = lines[0].TrimEnd('\r', '\n').Trim();
        if (candidate.Length < 20)
            return null; // too short to contain SURNAME<<GIVEN<NAMES<MIDDLE with any substance

        // Require the name/name-sep shape in the content: at least one double-filler
        // between a surname and given names. Without that, any low-diversity alpha
        // string would accidentally pass.
        if (candidate.IndexOf("<<", StringComparison.Ordinal) <= 0)
            return null;

        // After mapping OCR confusables to letters, any remaining digit means this is not
        // a bare name field (e.g. a TD1 line-1 with document number and check digit).
        var maybeNameField = MapNameOcrConfusables(candidate);
        // Example: "SM1TH<<J0HN<<<<<<<<<" maps to "SMITH<<JOHN<<<<<<<<<", which has no digits and
        // passes. A line that still holds a 7 or a 3 after mapping is rejected.
        if (maybeNameField.Any(char.IsDigit))
            return null;

        var (lastName, firstName, middleName) = ParseMrzNameField(MapNameOcrConfusables(candidate));
        if (string.IsNullOrWhiteSpace(lastName))
            return null;

        // Only the name lengths are logged, not the names themselves.
        _logger.LogInformation(
            "ID-16 name-only MRZ recovery: lastLen={LastLen} firstLen={FirstLen} middleLen={MiddleLen}",
            lastName?.Length ?? 0,
            firstName?.Length ?? 0,
            middleName?.Length ?? 0);

        return new ExtractedBarcodeData(
            FirstName: firstName,
            LastName: lastName,
            MiddleName: middleName,
            DateOfBirth: null,
            ExpirationDate: null,
            IdNumber: null,
            JurisdictionCode: null,
            Address: null,
            City: null,
            State: null,
            PostalCode: null,
            RawData: raw,
            Sex: null,
            DocumentType: "MRZ_NAME_ONLY");
    }

    /// <summary>
    /// Partial TD1 recovery. A TD1 line still carries the document type, issuer,
    /// document-number core and its check digit, which is enough to surface a result instead
    /// of an unexplained failure, even when the DOB/name region is smudged. Like
    /// <see cref="TryParseNameOnly"/>, it surfaces what verified and reports nothing that did not.
    /// </summary>
    private ExtractedBarcodeData? TryParsePartialTd1(string[] lines, string raw, bool logCheckDigitFailures)
    {
        // A line of 24 to 30 characters that matched no full layout ends up here.
        if (lines.Length != 1)
            return null;

        var line = lines[0];
        // Accept the TD1 region as long as enough of it survived to cover the document
        // number field, i.e. at least a full type+issuer+number+check-digit prefix.
        if (line.Length < 24 || line.Length > IcaoMrzTd1LineLength)
            return null;
        // The document-type field is expected to start with a letter.
        if (!char.IsLetter(line[0]))
            return null;
        // Issuer is three alpha chars (or filler). Require the shape before trusting it.
        for (var i = 2; i < 5; i++)
        {
            if (!char.IsLetter(line[i]) && line[i] != '<')
                return null;
        }

        // The layout is two characters of type, three of issuer, nine of document number and then
        // the check digit at index 14. The length of at least 24 keeps all of these in range.
        var docType = Slice(line, 0, 2);
        var issuer = Slice(line, 2, 3);
        var docNumberRegion = Slice(line, 5, 9);
        var docNumberCheck = line[14];

        // The document-number check digit is the only verification, so it alone decides whether
        // anything is returned.
        if (!ValidateCheckDigit(docNumberRegion, docNumberCheck, "partial TD1 document number", logCheckDigitFailures))
            return null;

        _logger.LogInformation(
            "ID-12 partial TD1 MRZ recovery: issuer={Issuer} docNumber={DocNumber} (no DOB/expiry/name)",
            CleanAlphaNumeric(issuer),
            CleanAlphaNumeric(docNumberRegion));

        return new ExtractedBarcodeData(
            FirstName: null,
            LastName: null,
            MiddleName: null,
            DateOfBirth: null,
            ExpirationDate: null,
            IdNumber: CleanAlphaNumeric(docNumberRegion),
            JurisdictionCode: CleanAlphaNumeric(issuer),
            Address: null,
            City: null,
            State: null,
            PostalCode: null,
            RawData: raw,
            Sex: null,
            DocumentType: CleanDocType(docType));
    }

    private (ExtractedBarcodeData? Data, int checkDigitFailures) ParseTd3(string[] lines, DateTime referenceUtc, string raw, int maxAllowedFailures, bool logCheckDigitFailures)
    {
        var line1 = lines[0];
        var line2 = lines[1];

        var documentType = Slice(line1, 0, 2);
        var issuer = Slice(line1, 2, 3);
        var name = line1.Substring(5, 39);

        var passportNumberRaw = Slice(line2, 0, 9);
        var passportNumberCheck = line2[9];
        var nationality = Slice(line2, 10, 3);
        var birthDateRaw = Slice(line2, 13, 6);
        var birthDateCheck = line2[19];
        var sex = line2[20];
        var expiryRaw = Slice(line2, 21, 6);
        var expiryCheck = line2[27];
        var personalNumber = Slice(line2, 28, 14);
        var personalNumberCheck = line2[42];
        var compositeCheck = line2[43];

        var failures = 0;

        if (!ValidateCheckDigit(passportNumberRaw, passportNumberCheck, "TD3 document number", logCheckDigitFailures)) failures++;
        if (!ValidateCheckDigit(birthDateRaw, birthDateCheck, "TD3 date of birth", logCheckDigitFailures)) failures++;
        if (!ValidateCheckDigit(expiryRaw, expiryCheck, "TD3 date of expiry", logCheckDigitFailures)) failures++;

        // An all-filler personal number with a filler check character is not checked and not
        // counted as a failure. Any content, or a digit in the check position, makes the check
        // count.
        if (personalNumber.Any(c => c != MrzFillerCharacter) || char.IsDigit(personalNumberCheck))
        {
            if (!ValidateCheckDigit(personalNumber, personalNumberCheck, "TD3 personal number", logCheckDigitFailures)) failures++;
        }

        var composite = (line2[0..10] + line2[13..20] + line2[21..28] + line2[28..43]);
        if (!ValidateCheckDigit(composite, compositeCheck, "TD3 composite", logCheckDigitFailures)) failures++;

        // The failure count is returned even on rejection, so ParseCore can tell how many checks
        // failed.
        if (failures > maxAllowedFailures)
            return (null, failures);

        var birthDate = DecodeYyMmDd(birthDateRaw, referenceUtc, isExpiry: false);
        // Expiry is decoded with the expiry year rule and then moved forward a century if it would
        // fall before the date of birth.
        var expirationDate = IdentityDateNormalizer.NormalizeExpiry(birthDate, DecodeYyMmDd(expiryRaw, referenceUtc, isExpiry: true));

        // A date of birth that will not decode rejects the record even when its check digit
        // passed. An expiry that will not decode just becomes null.
        if (birthDate is null)
        {
            if (logCheckDigitFailures)
                _logger.LogWarning("TD3 MRZ: DOB '{Raw}' could not be decoded", birthDateRaw);
            return (null, failures);
        }

        var nameParts = ParseMrzNameField(name);

        // JurisdictionCode uses the issuer, or the nationality when the issuer is all filler.
        var data = new ExtractedBarcodeData(
            FirstName: nameParts.FirstName,
            LastName: nameParts.LastName,
            MiddleName: nameParts.MiddleName,
            DateOfBirth: birthDate,
            ExpirationDate: expirationDate,
            IdNumber: CleanAlphaNumeric(passportNumberRaw),
            JurisdictionCode: CleanAlphaNumeric(issuer) ?? CleanAlphaNumeric(nationality),
            Address: null,
            City: null,
            State: null,
            PostalCode: null,
            RawData: raw,
            Sex: NormalizeSex(sex),
            DocumentType: CleanDocType(documentType),
            Nationality: CleanAlphaNumeric(nationality));

        return (data, failures);
    }

    private (ExtractedBarcodeData? Data, int checkDigitFailures) ParseTd2(string[] lines, DateTime referenceUtc, string raw, int maxAllowedFailures, bool logCheckDigitFailures)
    {
        var line1 = lines[0];
        var line2 = lines[1];

        var documentType = Slice(line1, 0, 2);
        var issuer = Slice(line1, 2, 3);
        var name = line1.Substring(5, 31);

        var documentNumberRaw = Slice(line2, 0, 9);
        var documentNumberCheck = line2[9];
        var nationality = Slice(line2, 10, 3);
        var birthDateRaw = Slice(line2, 13, 6);
        var birthDateCheck = line2[19];
        var sex = line2[20];
        var expiryRaw = Slice(line2, 21, 6);
        var expiryCheck = line2[27];
        var compositeCheck = line2[35];

        var failures = 0;
        if (!ValidateCheckDigit(documentNumberRaw, documentNumberCheck, "TD2 document number", logCheckDigitFailures)) failures++;
        if (!ValidateCheckDigit(birthDateRaw, birthDateCheck, "TD2 date of birth", logCheckDigitFailures)) failures++;
        if (!ValidateCheckDigit(expiryRaw, expiryCheck, "TD2 date of expiry", logCheckDigitFailures)) failures++;

        // The composite covers number and check, date of birth and check, and expiry, its check
        // and the optional data. Nationality and sex are skipped.
        var composite = line2[0..10] + line2[13..20] + line2[21..35];
        if (!ValidateCheckDigit(composite, compositeCheck, "TD2 composite", logCheckDigitFailures)) failures++;

        if (failures > maxAllowedFailures)
            return (null, failures);

        var birthDate = DecodeYyMmDd(birthDateRaw, referenceUtc, isExpiry: false);
        var expirationDate = IdentityDateNormalizer.NormalizeExpiry(birthDate, DecodeYyMmDd(expiryRaw, referenceUtc, isExpiry: true));

        if (birthDate is null)
        {
            if (logCheckDigitFailures)
                _logger.LogWarning("TD2 MRZ: DOB '{Raw}' could not be decoded", birthDateRaw);
            return (null, failures);
        }

        var nameParts = ParseMrzNameField(name);

        var data = new ExtractedBarcodeData(
            FirstName: nameParts.FirstName,
            LastName: nameParts.LastName,
            MiddleName: nameParts.MiddleName,
            DateOfBirth: birthDate,
            ExpirationDate: expirationDate,
            IdNumber: CleanAlphaNumeric(documentNumberRaw),
            JurisdictionCode: CleanAlphaNumeric(issuer) ?? CleanAlphaNumeric(nationality),
            Address: null,
            City: null,
            State: null,
            PostalCode: null,
            RawData: raw,
            Sex: NormalizeSex(sex),
            DocumentType: CleanDocType(documentType),
            Nationality: CleanAlphaNumeric(nationality));

        return (data, failures);
    }

    private (ExtractedBarcodeData? Data, int checkDigitFailures) ParseTd1(string[] lines, DateTime referenceUtc, string raw, int maxAllowedFailures, bool logCheckDigitFailures)
    {
        var line1 = lines[0];
        var line2 = lines[1];
        var line3 = lines[2];

        var documentType = Slice(line1, 0, 2);
        var issuer = Slice(line1, 2, 3);
        var documentNumberRaw = Slice(line1, 5, 9);
        var documentNumberCheck = line1[14];

        var birthDateRaw = Slice(line2, 0, 6);
        var birthDateCheck = line2[6];
        var sex = line2[7];
        var expiryRaw = Slice(line2, 8, 6);
        var expiryCheck = line2[14];
        var nationality = Slice(line2, 15, 3);
        var compositeCheck = line2[29];

        var failures = 0;
        if (!ValidateCheckDigit(documentNumberRaw, documentNumberCheck, "TD1 document number", logCheckDigitFailures))
            failures++;
        if (!ValidateCheckDigit(birthDateRaw, birthDateCheck, "TD1 date of birth", logCheckDigitFailures))
            failures++;
        if (!ValidateCheckDigit(expiryRaw, expiryCheck, "TD1 date of expiry", logCheckDigitFailures))
            failures++;

        var composite = line1[5..30] + line2[0..7] + line2[8..15] + line2[18..29];
        if (!ValidateCheckDigit(composite, compositeCheck, "TD1 composite", logCheckDigitFailures))
            failures++;

        if (failures > maxAllowedFailures)
            return (null, failures);

        var birthDate = DecodeYyMmDd(birthDateRaw, referenceUtc, isExpiry: false);
        var expirationDate = IdentityDateNormalizer.NormalizeExpiry(birthDate, DecodeYyMmDd(expiryRaw, referenceUtc, isExpiry: true));

        if (birthDate is null)
        {
            if (logCheckDigitFailures)
                _logger.LogWarning("TD1 MRZ: DOB '{Raw}' could not be decoded", birthDateRaw);
            return (null, failures);
        }

        var nameParts = ParseMrzNameField(line3);

        var data = new ExtractedBarcodeData(
            FirstName: nameParts.FirstName,
            LastName: nameParts.LastName,
            MiddleName: nameParts.MiddleName,
            DateOfBirth: birthDate,
            ExpirationDate: expirationDate,
            IdNumber: CleanAlphaNumeric(documentNumberRaw),
            JurisdictionCode: CleanAlphaNumeric(issuer) ?? CleanAlphaNumeric(nationality),
            Address: null,
            City: null,
            State: null,
            PostalCode: null,
            RawData: raw,
            Sex: NormalizeSex(sex),
            DocumentType: CleanDocType(documentType),
            Nationality: CleanAlphaNumeric(nationality));

        return (data, failures);
    }

    /// <summary>
    /// Splits on any newline style, trims each line and drops blank ones, while spaces inside a
    /// line are kept. Example: "  ABC  \r\n\r\nDEF" becomes ["ABC", "DEF"].
    /// </summary>
    private static string[] NormaliseLines(string raw)
    {
        var lines = raw
            .Split(["\r\n", "\n", "\r"], StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();
        return lines.ToArray();
    }

    /// <summary>
    /// Substring throws when the range overruns the string, so callers check lengths before
    /// slicing.
    /// </summary>
    private static string Slice(string source, int start, int length)
    {
        return source.Substring(start, length);
    }

    /// <summary>
    /// Returns false for any of three reasons: the check character is not a digit, the field holds
    /// a character the checksum cannot encode, or the computed and expected digits differ. Each
    /// reason is logged separately when logging is on.
    /// </summary>
    private bool ValidateCheckDigit(string input, char expected, string fieldLabel, bool logFailures = true)
    {
        if (!char.IsDigit(expected))
        {
            if (logFailures) _logger.LogWarning("MRZ check digit for {Field} is non-numeric ('{Expected}')", fieldLabel, expected);
            return false;
        }
        var expectedDigit = expected - '0';
        var computed = ComputeCheckDigit(input);
        if (computed == -1)
        {
            if (logFailures) _logger.LogWarning("MRZ check digit for {Field} could not be computed (invalid characters in '{Input}')", fieldLabel, input);
            return false;
        }
        if (computed != expectedDigit)
        {
            if (logFailures) _logger.LogWarning("MRZ check digit mismatch for {Field}: expected {Expected}, computed {Computed}", fieldLabel, expectedDigit, computed);
            return false;
        }
        return true;
    }

    private static readonly int[] Weights = [7, 3, 1];

    /// <summary>
    /// Returns -1 for any character outside 0–9, A–Z and '&lt;', lowercase letters included. An
    /// empty input gives 0. Example: "ABC" is 10×7 + 11×3 + 12×1 = 115, so the digit is 5.
    /// </summary>
    internal static int ComputeCheckDigit(string input)
    {
        var sum = 0;
        for (var i = 0; i < input.Length; i++)
        {
            var c = input[i];
            int value;
            if (c is >= '0' and <= '9')
                value = c - '0';
            else if (c is >= 'A' and <= 'Z')
                value = 10 + (c - 'A');
            else if (c == '<')
                value = 0;
            else
                return -1;

            sum += value * Weights[i % 3];
        }

        return sum % 10;
    }

    private static DateOnly? DecodeYyMmDd(string raw, DateTime referenceUtc, bool isExpiry)
    {
        // Any non-digit, including a filler, means the date is unknown rather than guessed.
        if (raw.Length != 6 || raw.Any(c => !char.IsDigit(c)))
            return null;
        var yy = int.Parse(raw[0..2], CultureInfo.InvariantCulture);
        var mm = int.Parse(raw.AsSpan(2, 2), CultureInfo.InvariantCulture);
        var dd = int.Parse(raw.AsSpan(4, 2), CultureInfo.InvariantCulture);
        // This only checks the ranges. A day that does not exist in its month, such as 310230, is
        // caught when the DateOnly is built.
        if (mm is < 1 or > 12 || dd is < 1 or > 31)
            return null;
        var fullYear = ExpandYear(yy, referenceUtc.Year, isExpiry);
        try
        {
            return new DateOnly(fullYear, mm, dd);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Passes isExpiry through so that birth dates and expiry dates can choose a different century
    /// for the same two digits.
    /// </summary>
    internal static int ExpandYear(int yy, int referenceYear, bool isExpiry)
    {
        return TwoDigitYearExpander.Expand(yy, referenceYear, isExpiry);
    }

    /// <summary>
    /// The default value has all three parts null, and it is used for an empty name field.
    /// </summary>
    private readonly record struct MrzNameParts(string? LastName, string? FirstName, string? MiddleName);

    /// <summary>
    /// The surname is the text before the first "&lt;&lt;" and the given names are the text after
    /// it. With no "&lt;&lt;", the whole trimmed field is the surname.
    /// </summary>
    private static MrzNameParts ParseMrzNameField(string nameField)
    {
        // Trailing filler is removed first, so a field of nothing but '<' returns all nulls.
        var trimmed = nameField.TrimEnd(MrzFillerCharacter);
        if (trimmed.Length == 0)
            return default;

        var subFieldSeparator = trimmed.IndexOf(MrzNameSubFieldSeparator, StringComparison.Ordinal);
        string surnameRaw;
        string? givenNamesRaw = null;
        if (subFieldSeparator >= 0)
        {
            surnameRaw = trimmed[..subFieldSeparator];
            givenNamesRaw = trimmed[(subFieldSeparator + 2)..];
        }
        else
        {
            surnameRaw = trimmed;
        }

        var lastName = CleanName(surnameRaw);
        SplitGivenNames(givenNamesRaw, out var firstName, out var middleName);

        return new MrzNameParts(lastName, firstName, middleName);
    }

    /// <summary>
    /// The first whitespace-separated token becomes the first name. Any further tokens are joined
    /// with single spaces into the middle name.
    /// </summary>
    private static void SplitGivenNames(string? secondaryRaw, out string? firstName, out string? middleName)
    {
        firstName = null;
        middleName = null;
        var cleaned = CleanName(secondaryRaw);
        if (cleaned is null)
            return;

        var parts = cleaned.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return;

        firstName = parts[0];
        if (parts.Length > 1)
            middleName = string.Join(' ', parts.Skip(1));
    }

    private static string MapNameOcrConfusables(string source)
    {
        // Strings of up to 128 characters use a stack buffer to avoid a heap allocation, and
        // longer ones use an array.
        Span<char> buffer = source.Length <= 128 ? stackalloc char[source.Length] : new char[source.Length];
        for (var i = 0; i < source.Length; i++)
        {
            buffer[i] = MapNameOcrConfusableChar(source[i]);
        }
        return buffer.ToString();
    }

    /// <summary>
    /// Only the digits 0, 1 and 5 are mapped to letters. Every other character passes through
    /// unchanged.
    /// </summary>
    private static char MapNameOcrConfusableChar(char c) => c switch
    {
        '0' => 'O',
        '1' => 'I',
        '5' => 'S',
        _ => c
    };

    /// <summary>
    /// Removes every '&lt;' and trims. Example: "AB&lt;12&lt;&lt;" becomes "AB12", and an
    /// all-filler field becomes null.
    /// </summary>
    private static string? CleanAlphaNumeric(string? source)
    {
        if (string.IsNullOrEmpty(source))
            return null;
        var cleaned = source.Replace(MrzFillerCharacter.ToString(), string.Empty).Trim();
        return string.IsNullOrEmpty(cleaned) ? null : cleaned;
    }

    private static string? CleanDocType(string? source) => CleanAlphaNumeric(source);

    /// <summary>
    /// Only M, F and X are kept. A filler or any other character gives null rather than a guess.
    /// </summary>
    private static string? NormalizeSex(char sexChar) => sexChar switch
    {
        'M' => "M",
        'F' => "F",
        'X' => "X",
        _ => null
    };

    /// <summary>
    /// Always returns null after logging, so it can be used directly as a rejection value.
    /// </summary>
    private ExtractedBarcodeData? LogAndNull(string reason)
    {
        _logger.LogWarning("ICAO MRZ decode rejected: {Reason}", reason);
        return null;
    }

    /// <summary>
    /// Uppercases and joins the lines without separators so that distances ignore line breaks and
    /// case. Example: "ab&lt;\n cd " becomes "AB&lt;CD".
    /// </summary>
    internal static string CompactUppercase(string s)
    {
        if (string.IsNullOrEmpty(s))
            return string.Empty;
        return string.Concat(s.Split(["\r\n", "\n", "\r"], StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim().ToUpperInvariant()));
    }
}
