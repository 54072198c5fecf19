using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Pipeline;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

/// <summary>
/// Compares the barcode-derived address with the vendor-parsed address when both are
/// present and reports each component that disagrees.
/// </summary>
public static partial class AddressStateCrossChecker
{
    /// <summary>
    /// Returns an empty list when either source is absent, so no findings does not prove the two
    /// sources were compared.
    /// </summary>
    public static IReadOnlyList<AddressStateFinding> Evaluate(ScanSession session)
    {
        var barcode = session?.BarcodeData;
        if (barcode is null)
            return [];

        var vendor = session!.Captured?.VendorParsed?.Barcode;
        if (vendor is null)
            return [];

        var findings = new List<AddressStateFinding>(4);

        // Field names here are the labels carried in each finding.
        Compare(findings, "Street",      barcode.Address,    vendor.Address);
        Compare(findings, "City",        barcode.City,       vendor.City);
        Compare(findings, "State",       barcode.State,      vendor.State);
        Compare(findings, "Postal code", barcode.PostalCode, vendor.PostalCode);

        return findings;
    }

    private static void Compare(List<AddressStateFinding> findings, string field, string? primary, string? vendor)
    {
        var a = Normalize(primary);
        var b = Normalize(vendor);

        // Comparison is on normalized values, but the finding keeps each side trimmed and
        // otherwise as captured.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            return;   // one side capture missed that field — nothing to cross-check

        if (a == b)
            return;

        findings.Add(new AddressStateFinding(field, primary!.Trim(), vendor!.Trim()));
    }
}

/// <summary>One disagreeing address component between the barcode and the printed card.</summary>
public sealed record AddressStateFinding(string Field, string BarcodeValue, string VendorValue);
