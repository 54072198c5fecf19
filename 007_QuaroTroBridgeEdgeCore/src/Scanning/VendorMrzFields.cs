/*
 * Immutable record of the Mrz fields a vendor reader reports, all nullable, with ChecksumStatus
 * defaulting to Unknown when the caller does not give it.
 */
using QuaroTro.Bridge.Edge.Core.Identity;

namespace QuaroTro.Bridge.Edge.Core.Scanning
{
    public sealed record VendorMrzFields(
        string? Surname,
        string? GivenNames,
        string? DocType,
        string? DocNumber,
        DateOnly? DateOfBirth,
        DateOnly? ExpiryDate,
        string? IssuingState,
        string? Nationality,
        string? Sex,
        string? Raw,
        MrzChecksumStatus ChecksumStatus = MrzChecksumStatus.Unknown);
}
