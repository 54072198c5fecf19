using System;
using System.Diagnostics.CodeAnalysis;

namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Converts vendor MRZ JSON (<see cref="MrzIdInfo"/>) into barcode-shaped <see cref="ExtractedBarcodeData"/>
/// for downstream validation, events, and OFFLINE decisions — placeholders are dropped.
/// </summary>
public static class VendorMrzToBarcodeProjector
{
    /// <summary>
    /// Projects the vendor's parsed MRZ into barcode shape. Null when there is no MRZ or it
    /// carries no name, document number or date of birth once placeholders are dropped.
    /// </summary>
    public static ExtractedBarcodeData? Project(QuaroTro.Bridge.Edge.Core.Scanning.VendorMrzFields? mrz)
    {
        if (mrz is null)
        {
            return null;
        }

        var lastName = NormalizeOrNull(mrz.Surname);
        var givenNames = NormalizeOrNull(mrz.GivenNames)?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var idNumber = NormalizeOrNull(mrz.DocNumber);
        if (lastName is null && givenNames is not { Length: > 0 } && idNumber is null && mrz.DateOfBirth is null)
        {
            return null;
        }

        return new ExtractedBarcodeData(
            FirstName: givenNames is { Length: > 0 } ? givenNames[0] : null,
            LastName: lastName,
            MiddleName: givenNames is { Length: > 1 } ? string.Join(" ", givenNames, 1, givenNames.Length - 1) : null,
            DateOfBirth: mrz.DateOfBirth,
            ExpirationDate: mrz.ExpiryDate,
            IdNumber: idNumber,
            JurisdictionCode: NormalizeOrNull(mrz.IssuingState),
            Address: null,
            City: null,
            State: null,
            PostalCode: null,
            RawData: mrz.Raw ?? string.Empty,
            Sex: NormalizeSex(mrz.Sex),
            DocumentType: NormalizeOrNull(mrz.DocType),
            Nationality: NormalizeOrNull(mrz.Nationality));
    }

    /// <summary>
    /// The input's case is kept as it is. Only placeholder tokens are turned into null.
    /// </summary>
    [SuppressMessage("Minor Code Smell", "S4040:Strings should be normalized to uppercase",
        Justification = "Initial-style segments; callers normalize name case as needed.")]
    private static string? NormalizeOrNull(string? value)
    {
        return PlaceholderIdentityTokens.NullIfPlaceholder(value);
    }

    /// <summary>
    /// Accepts only M, F or X, in any case, and returns them upper-cased. Placeholders and anything
    /// else become null.
    /// </summary>
    private static string? NormalizeSex(string? value)
    {
        var t = NormalizeOrNull(value);
        if (t is null)
        {
            return null;
        }

        var u = t.ToUpperInvariant();
        return u is "M" or "F" or "X" ? u : null;
    }

}
