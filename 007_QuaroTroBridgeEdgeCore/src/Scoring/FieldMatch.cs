namespace QuaroTro.Bridge.Edge.Core.Scoring;

/// <summary>
/// Result of comparing one printed field against the barcode.
/// </summary>
public sealed record FieldMatch(
    string FieldName,                  // e.g. "DateOfBirth"
    int    Tier,
    FieldMatchVerdict Verdict,
    string? Reason          = null,    // human-readable explanation
    string? BarcodeValue    = null,    // normalized barcode-side value
    string? OcrValue        = null,    // normalized printed-side value
    string? MrzValue        = null);   // normalized MRZ-side value
