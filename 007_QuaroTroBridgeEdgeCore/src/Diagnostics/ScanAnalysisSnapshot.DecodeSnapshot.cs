using QuaroTro.Bridge.Edge.Core.Pipeline;

namespace QuaroTro.Bridge.Edge.Core.Diagnostics;

public sealed partial record ScanAnalysisSnapshot
{
    /// <summary>Which decode source fired and which identity fields it filled; no values.</summary>
    private static DecodeSnapshot BuildDecodeSnapshot(ScanSession session)
    {
        var data = session.BarcodeData;
        // Only presence flags are kept for names, dates, numbers and address parts;
        // whitespace-only text counts as absent. Short coded fields such as sex, document type,
        // nationality, rank and branch are copied as they are. A missing source is recorded as
        // BarcodeDataSource.None.
        return new DecodeSnapshot
        {
            Source = session.BarcodeSource ?? BarcodeDataSource.None,
            HasBarcodeData = data is not null,
            HasMrzData = !string.IsNullOrWhiteSpace(session.MrzData),
            HasFirstName = !string.IsNullOrWhiteSpace(data?.FirstName),
            HasLastName = !string.IsNullOrWhiteSpace(data?.LastName),
            HasMiddleName = !string.IsNullOrWhiteSpace(data?.MiddleName),
            HasDateOfBirth = data?.DateOfBirth is not null,
            HasExpirationDate = data?.ExpirationDate is not null,
            HasIssueDate = data?.IssueDate is not null,
            HasIdNumber = !string.IsNullOrWhiteSpace(data?.IdNumber),
            HasAddress = !string.IsNullOrWhiteSpace(data?.Address),
            HasCity = !string.IsNullOrWhiteSpace(data?.City),
            HasState = !string.IsNullOrWhiteSpace(data?.State),
            HasPostalCode = !string.IsNullOrWhiteSpace(data?.PostalCode),
            JurisdictionCode = data?.JurisdictionCode,
            Sex = data?.Sex,
            DocumentType = data?.DocumentType,
            Nationality = data?.Nationality,
            IsMilitaryDocument = data?.MilitaryCardFormat is not null,
            MilitaryCardFormat = data?.MilitaryCardFormat,
            Rank = data?.Rank,
            Branch = data?.Branch,
        };
    }
}
