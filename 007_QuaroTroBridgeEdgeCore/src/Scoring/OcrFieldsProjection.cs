using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Ocr.Layout;
using QuaroTro.Bridge.Edge.Core.Scoring.OcrFieldSearch;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

/// <summary>
/// Cross-references barcode parsed strings against independent OCR text from the same
/// card. A mismatch (e.g., barcode name "Jane" but OCR on visible front reads "John") is a
/// classic template-swap tell.
/// </summary>
public sealed record OcrFieldsProjection(
    bool HasFirstName,
    bool HasLastName,
    bool HasDateOfBirth,
    bool HasExpirationDate,
    bool HasIdNumber)
{
    /// <summary>No OCR text or barcode data available; cross-check skipped.</summary>
    public static readonly OcrFieldsProjection Empty = new(false, false, false, false, false);

    /// <summary>How many barcode fields were found in the OCR text.</summary>
    public int FieldsFound =>
        (HasFirstName ? 1 : 0) +
        (HasLastName ? 1 : 0) +
        (HasDateOfBirth ? 1 : 0) +
        (HasExpirationDate ? 1 : 0) +
        (HasIdNumber ? 1 : 0);

    /// <summary>Build a projection by scanning the OCR text for barcode-parsed tokens.</summary>
    /// <remarks>
    /// Uses <see cref="OcrFieldSearch.OcrFieldSearch.FindName"/> / <see cref="OcrFieldSearch.OcrFieldSearch.FindDate"/>
    /// against a synthetic word list built from the flattened text, so the caller does not
    /// need to thread the concrete layout into this projection.
    /// </remarks>
    public static OcrFieldsProjection From(string? ocrText, ExtractedBarcodeData? barcode)
    {
        // Missing OCR text or barcode data yields the all-false Empty projection, so FieldsFound
        // is 0.
        if (string.IsNullOrWhiteSpace(ocrText) || barcode is null)
        {
            return Empty;
        }

        // Re-frame the OCR text as a synthetic word list so the search utility can run
        // against it the same way it does against real OCR words.
        var synthetic = BuildSyntheticWords(ocrText);
        // Names need a 0.65 match confidence and the ID number 0.85; the synthetic words all carry
        // confidence 100.
        var search = new OcrFieldSearch.OcrFieldSearch();

        return new OcrFieldsProjection(
            HasFirstName:
                search.FindName(barcode.FirstName, synthetic, 0, 0.65, AamvaLayout.Unknown, null, AamvaFieldCode.Unknown) is not null,
            HasLastName:
                search.FindName(barcode.LastName, synthetic, 0, 0.65, AamvaLayout.Unknown, null, AamvaFieldCode.Unknown) is not null,
            HasDateOfBirth:
                search.FindDate(barcode.DateOfBirth, synthetic, 0, AamvaLayout.Unknown, null, AamvaFieldCode.DateOfBirth) is not null,
            HasExpirationDate:
                search.FindDate(barcode.ExpirationDate, synthetic, 0, AamvaLayout.Unknown, null, AamvaFieldCode.DateOfBirth) is not null,
            HasIdNumber:
                search.FindIdNumber(barcode.IdNumber, synthetic, 0, similarityThreshold: 0.85, AamvaLayout.Unknown, null, AamvaFieldCode.IdNumber) is not null);
    }

    // Builds one OcrWord per whitespace-separated token with confidence 100. Each token is
    // placed at its character offset within its line, with lines stacked 10 units apart,
    // which preserves reading order.
    private static IReadOnlyList<OcrWord> BuildSyntheticWords(string ocrText)
    {
        var words = new List<OcrWord>();
        var lineNumber = 0;
        var lineX = 0;
        // CRLF is normalized before splitting, and blank lines are dropped, so they do not advance
        // the line counter.
        foreach (var rawLine in ocrText.Replace("\r\n", "\n", StringComparison.Ordinal).SplitTrimmed('\n'))
        {
            var fieldX = 0;
            foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(rawLine, @"\S+"))
            {
                words.Add(new OcrWord(
                    match.Value,
                    100f,
                    new OcrRect(fieldX, lineNumber * 10, match.Value.Length, 10),
                    lineNumber,
                    lineX));
                // The next token's x skips one unit for the separating space, whatever the actual
                // run of whitespace was.
                fieldX += match.Value.Length + 1;
            }
            lineNumber++;
        }
        return words;
    }
}
