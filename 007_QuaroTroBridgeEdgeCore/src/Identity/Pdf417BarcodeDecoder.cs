using System.Globalization;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Civilian AAMVA DL/ID PDF417 decoder. The payload's data elements (three-letter IDs at the
/// start of each line: DAQ number, DCS/DAC/DAD names, DBB/DBA/DBD dates, DAG/DAI/DAJ/DAK
/// address, DBC sex, DCG country) are read into <see cref="ExtractedBarcodeData"/>. A payload that
/// is no AAMVA record but an ICAO MRZ is handed to the MRZ decoder.
/// </summary>
public sealed class Pdf417BarcodeDecoder : IBarcodeDecoder
{
    private static readonly string[] LineBreaks = { "\r\n", "\n", "\r", "\u001e" };

    private readonly ILogger<Pdf417BarcodeDecoder> _logger;
    private readonly IMrzDecoder? _mrzDecoder;

    public Pdf417BarcodeDecoder(ILogger<Pdf417BarcodeDecoder> logger, IMrzDecoder? mrzDecoder = null)
    {
        _logger = logger;
        _mrzDecoder = mrzDecoder;
    }

    public ExtractedBarcodeData? Decode(string rawBarcodeData)
    {
        if (string.IsNullOrWhiteSpace(rawBarcodeData))
            return null;

        var elements = ReadElements(rawBarcodeData);
        if (!elements.ContainsKey("DAQ") && !elements.ContainsKey("DCS") && !elements.ContainsKey("DAA"))
        {
            var mrz = DecodeMrz(rawBarcodeData);
            return mrz is null ? null : _mrzDecoder?.Parse(mrz);
        }

        var canadian = string.Equals(Get(elements, "DCG"), "CAN", StringComparison.OrdinalIgnoreCase);
        string? lastName = Get(elements, "DCS"), firstName = Get(elements, "DAC"), middleName = Get(elements, "DAD");
        if (lastName is null && Get(elements, "DAA") is { } fullName)
        {
            // AAMVA 2000: DAA holds "LAST,FIRST,MIDDLE".
            var parts = fullName.Split(',');
            lastName = parts[0].Trim();
            firstName ??= parts.Length > 1 ? parts[1].Trim() : null;
            middleName ??= parts.Length > 2 ? parts[2].Trim() : null;
        }
        else if (firstName is null && Get(elements, "DCT") is { } givenNames)
        {
            // AAMVA 2005-2009: DCT holds the given names, separated by a comma or space.
            var parts = givenNames.Split(new[] { ',', ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            firstName = parts.Length > 0 ? parts[0].Trim() : null;
            middleName ??= parts.Length > 1 ? parts[1].Trim() : null;
        }

        var dob = ParseDate(Get(elements, "DBB"), canadian);
        var state = Get(elements, "DAJ");
        var data = new ExtractedBarcodeData(
            FirstName: firstName,
            LastName: lastName,
            MiddleName: middleName,
            DateOfBirth: dob,
            ExpirationDate: IdentityDateNormalizer.NormalizeExpiry(dob, ParseDate(Get(elements, "DBA"), canadian)),
            IdNumber: Get(elements, "DAQ") ?? AamvaIdNumberExtractor.ExtractFromRawAamva(rawBarcodeData),
            JurisdictionCode: state,
            Address: Get(elements, "DAG"),
            City: Get(elements, "DAI"),
            State: state,
            PostalCode: Get(elements, "DAK"),
            RawData: rawBarcodeData,
            Sex: NormalizeSex(Get(elements, "DBC")),
            DocumentType: DocumentType(rawBarcodeData),
            Nationality: Get(elements, "DCG"),
            IssueDate: ParseDate(Get(elements, "DBD"), canadian));

        _logger.LogDebug("AAMVA barcode decoded: {Count} data elements", elements.Count);
        return data;
    }

    /// <summary>
    /// The MRZ lines of a raw MRZ read, upper-cased with spaces removed and joined by newlines, when
    /// they have a TD1 (3×30), TD2 (2×36) or TD3 (2×44) shape; otherwise null.
    /// </summary>
    public string? DecodeMrz(string rawMrzData)
    {
        if (string.IsNullOrWhiteSpace(rawMrzData))
            return null;

        var lines = rawMrzData.Split(LineBreaks, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Replace(" ", string.Empty).Trim().ToUpperInvariant())
            .Where(l => l.Length > 0)
            .ToArray();
        var shaped = lines switch
        {
            [{ Length: 44 }, { Length: 44 }] => true,
            [{ Length: 36 }, { Length: 36 }] => true,
            [{ Length: 30 }, { Length: 30 }, { Length: 30 }] => true,
            _ => false,
        };
        return shaped ? string.Join("\n", lines) : null;
    }

    /// <summary>
    /// AAMVA sex codes (1 male, 2 female, 9 not specified) and their letter forms to "M", "F" or
    /// "X"; anything else to null.
    /// </summary>
    public static string? NormalizeSex(string? value) => value?.Trim().ToUpperInvariant() switch
    {
        "1" or "M" or "MALE" => "M",
        "2" or "F" or "FEMALE" => "F",
        "9" or "X" => "X",
        _ => null,
    };

    private static Dictionary<string, string> ReadElements(string raw)
    {
        var elements = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in raw.Split(LineBreaks, StringSplitOptions.RemoveEmptyEntries))
        {
            // The first element of a subfile follows its "DL"/"ID" designator, on the header line
            // itself when the subfile starts there.
            var text = line.TrimStart();
            var subfile = Math.Max(text.IndexOf("DLDAQ", StringComparison.Ordinal), text.IndexOf("IDDAQ", StringComparison.Ordinal));
            var start = subfile >= 0 ? subfile + 2 : 0;
            if (text.Length < start + 4 || !IsElementId(text, start))
                continue;
            var id = text.Substring(start, 3);
            var value = text.Substring(start + 3).Trim();
            if (value.Length > 0 && !elements.ContainsKey(id))
                elements[id] = value;
        }

        return elements;
    }

    private static bool IsElementId(string text, int start)
        => text[start] == 'D' && char.IsUpper(text[start + 1]) && char.IsUpper(text[start + 2]);

    private static string? Get(Dictionary<string, string> elements, string id)
        => elements.TryGetValue(id, out var value) ? PlaceholderIdentityTokens.NullIfPlaceholder(value) : null;

    private static string? DocumentType(string raw)
    {
        var header = raw.IndexOf("ANSI", StringComparison.OrdinalIgnoreCase);
        if (header < 0)
            header = raw.IndexOf("AAMVA", StringComparison.OrdinalIgnoreCase);
        if (header >= 0)
        {
            // The first subfile designator after the header names the document.
            var dl = raw.IndexOf("DL", header, StringComparison.Ordinal);
            var id = raw.IndexOf("ID", header, StringComparison.Ordinal);
            if (dl >= 0 && (id < 0 || dl < id))
                return "DL";
            if (id >= 0)
                return "ID";
        }

        return null;
    }

    /// <summary>US cards write dates MMDDCCYY, Canadian cards CCYYMMDD.</summary>
    private static DateOnly? ParseDate(string? value, bool canadian)
    {
        if (value is null || value.Length != 8 || !value.All(char.IsDigit))
            return null;
        var formats = canadian ? new[] { "yyyyMMdd", "MMddyyyy" } : new[] { "MMddyyyy", "yyyyMMdd" };
        foreach (var format in formats)
        {
            if (DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                return DateOnly.FromDateTime(parsed);
        }

        return null;
    }
}
