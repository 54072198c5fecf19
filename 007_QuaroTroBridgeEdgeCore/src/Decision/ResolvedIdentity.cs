/*
 * Scan results are reduced to a flat identity record with a trust tier. IdentityResolver.Resolve
 * reads a ScanSession's BarcodeData, copies its fields with blank strings normalised to null, and
 * derives the tier from the session's BarcodeSource through MapTier. A missing session or missing
 * barcode data yields the shared ResolvedIdentity.Empty instance. Callers can then use HasData to
 * see whether any core identifying field came through and IsLowTrust to see whether the source
 * tier is among the weaker ones.
 */
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Pipeline;

namespace QuaroTro.Bridge.Edge.Core.Decision;

public sealed record ResolvedIdentity(
    IdentityResolutionTier Tier,
    string? FirstName,
    string? LastName,
    string? MiddleName,
    DateOnly? DateOfBirth,
    string? IdNumber,
    string? IssuingState,
    string? Sex,
    string? DocumentType,
    string? Nationality,
    DateOnly? ExpirationDate,
    string? Rank,
    string? Branch,
    string? MilitaryCardFormat)
{
    /// <summary>
    /// Shared instance returned for missing input; every field is null and the tier is None.
    /// </summary>
    public static readonly ResolvedIdentity Empty = new(
        Tier: IdentityResolutionTier.None,
        FirstName: null,
        LastName: null,
        MiddleName: null,
        DateOfBirth: null,
        IdNumber: null,
        IssuingState: null,
        Sex: null,
        DocumentType: null,
        Nationality: null,
        ExpirationDate: null,
        Rank: null,
        Branch: null,
        MilitaryCardFormat: null);

    /// <summary>
    /// Only the seven core fields count: a record whose sole value is Sex, MiddleName,
    /// ExpirationDate, Rank, Branch or MilitaryCardFormat reports false.
    /// </summary>
    public bool HasData =>
        !(string.IsNullOrWhiteSpace(FirstName) && string.IsNullOrWhiteSpace(LastName) && DateOfBirth is null
            && string.IsNullOrWhiteSpace(IdNumber) && string.IsNullOrWhiteSpace(IssuingState)
            && string.IsNullOrWhiteSpace(DocumentType) && string.IsNullOrWhiteSpace(Nationality));

    /// <summary>
    /// Barcode and Mrz tiers fall outside this set, so vendor-read barcode or MRZ data is not
    /// treated as low trust.
    /// </summary>
    public bool IsLowTrust => Tier is IdentityResolutionTier.None
        or IdentityResolutionTier.Ocr
        or IdentityResolutionTier.RawBarcode
        or IdentityResolutionTier.OcrMrz;
}

public static class IdentityResolver
{
    /// <summary>
    /// Either guard returns the same Empty instance, so no record is built when the session or its
    /// BarcodeData is absent.
    /// </summary>
    public static ResolvedIdentity Resolve(ScanSession? session)
    {
        if (session is null)
        {
            return ResolvedIdentity.Empty;
        }

        var data = session.BarcodeData;
        if (data is null)
        {
            return ResolvedIdentity.Empty;
        }

        var tier = MapTier(session.BarcodeSource);

        return new ResolvedIdentity(
            Tier: tier,
            FirstName: NullIfWhitespace(data.FirstName),
            LastName: NullIfWhitespace(data.LastName),
            MiddleName: NullIfWhitespace(data.MiddleName),
            DateOfBirth: data.DateOfBirth,
            IdNumber: NullIfWhitespace(data.IdNumber),
            IssuingState: NullIfWhitespace(data.JurisdictionCode),
            Sex: NullIfWhitespace(data.Sex),
            DocumentType: NullIfWhitespace(data.DocumentType),
            Nationality: NullIfWhitespace(data.Nationality),
            ExpirationDate: data.ExpirationDate,
            Rank: NullIfWhitespace(data.Rank),
            Branch: NullIfWhitespace(data.Branch),
            MilitaryCardFormat: NullIfWhitespace(data.MilitaryCardFormat));
    }

    /// <summary>
    /// Two decode paths share each of two tiers: raw and image barcode decodes both become
    /// RawBarcode, and vendor and raw MRZ both become Mrz; a null source or any unlisted value
    /// falls to None.
    /// </summary>
    internal static IdentityResolutionTier MapTier(BarcodeDataSource? source)
    {
        return source switch
        {
            BarcodeDataSource.VendorBarcode => IdentityResolutionTier.Barcode,
            BarcodeDataSource.VendorMrz => IdentityResolutionTier.Mrz,
            BarcodeDataSource.RawBarcodeDecoded => IdentityResolutionTier.RawBarcode,
            BarcodeDataSource.ImageBarcodeDecoded => IdentityResolutionTier.RawBarcode,
            BarcodeDataSource.RawMrzDecoded => IdentityResolutionTier.Mrz,
            BarcodeDataSource.OcrMrzDecoded => IdentityResolutionTier.OcrMrz,
            BarcodeDataSource.OcrLabelExtracted => IdentityResolutionTier.Ocr,
            BarcodeDataSource.None => IdentityResolutionTier.None,
            _ => IdentityResolutionTier.None
        };
    }

    /// <summary>
    /// Turns empty or whitespace-only strings into null, so later checks see a single "absent"
    /// form.
    /// </summary>
    private static string? NullIfWhitespace(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;
}
