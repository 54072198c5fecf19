using QuaroTro.Bridge.Edge.Core.Pipeline;

namespace QuaroTro.Bridge.Edge.Core.Diagnostics;

/// <summary>
/// Immutable diagnostic view of what a decode attempt produced — which data
/// sources fired, which fields were populated, and the identified document /
/// jurisdiction. Exists so the CLI <c>ocr-test</c> diagnostic (and any future
/// consumer) can report decode state without reaching into
/// <see cref="DecodeResult"/>'s Sdk* sub-module classes.
///
/// Built by <see cref="DecodeResult.ToSnapshot"/>, and exposed publicly so
/// consumers can log / surface it without reaching into the internal sub-modules.
/// </summary>
public sealed record DecodeSnapshot
{
    /// <summary>
    /// This records which path supplied the decoded fields, which tells a reader whether the
    /// barcode or the MRZ set the flags that follow.
    /// </summary>
    public required BarcodeDataSource Source { get; init; }

    // ---- Data-vector presence ----
    public required bool HasBarcodeData { get; init; }
    /// <summary>
    /// The presence flags are independent, so a record can have both barcode and MRZ data, or
    /// neither.
    /// </summary>
    public required bool HasMrzData { get; init; }

    // ---- Populated-field flags ----
    public required bool HasFirstName { get; init; }
    public required bool HasLastName { get; init; }
    public required bool HasMiddleName { get; init; }
    /// <summary>
    /// Each Has flag only records that a field was filled, never its value, so the snapshot can be
    /// logged without personal data.
    /// </summary>
    public required bool HasDateOfBirth { get; init; }
    public required bool HasExpirationDate { get; init; }
    public required bool HasIssueDate { get; init; }
    public required bool HasIdNumber { get; init; }
    public required bool HasAddress { get; init; }
    public required bool HasCity { get; init; }
    public required bool HasState { get; init; }
    public required bool HasPostalCode { get; init; }

    // ---- Opaque scalars consumers might log ----
    public string? JurisdictionCode { get; init; }
    public string? Sex { get; init; }
    public string? DocumentType { get; init; }
    public string? Nationality { get; init; }

    // ---- Military ----
    public required bool IsMilitaryDocument { get; init; }
    public string? MilitaryCardFormat { get; init; }
    /// <summary>
    /// Rank and Branch may be null even when IsMilitaryDocument is true; an empty Rank is one of
    /// the broken-read cases this record exists to trace.
    /// </summary>
    public string? Rank { get; init; }
    public string? Branch { get; init; }
}
