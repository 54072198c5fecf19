using QuaroTro.Bridge.Edge.Core.Decision;

namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Presentation-only mismatch details for the demo card (OCR vs barcode labels).
/// No policy or backend changes.
/// </summary>
public static class DemoCardMismatchPresenter
{
    /// <summary>Two evidence lines: printed demo identity (JOHN DOE / 4/17/1994) vs barcode data.</summary>
    public static IReadOnlyList<string> FormatEvidenceRows(ExtractedBarcodeData? barcode)
    {
        // A missing barcode still yields two rows; the name falls back to "—".
        var barcodeName = DisplayFormatters.FormatName(
            barcode?.FirstName,
            barcode?.MiddleName,
            barcode?.LastName);
        if (string.IsNullOrEmpty(barcodeName))
            barcodeName = "—";

        var barcodeDob = DisplayFormatters.FormatDateOfBirthValue(barcode?.DateOfBirth);
        var printedDob = DisplayFormatters.FormatDateOfBirthValue(DemoIdDetector.PrintedFaceDateOfBirth);

        return
        [
            $"Name: printed {DemoIdDetector.PrintedFaceName} ≠ barcode {barcodeName}",
            $"DOB: printed {printedDob} ≠ barcode {barcodeDob}",
        ];
    }

    /// <summary>Bullet-prefixed lines for the verification failure dialog.</summary>
    public static string FormatAlertBullets(ExtractedBarcodeData? barcode)
    {
        var rows = FormatEvidenceRows(barcode);
        // Both rows always exist, so indexing 0 and 1 is fixed. CRLF line breaks are used for the
        // dialog text.
        return "  • " + rows[0] + "\r\n  • " + rows[1];
    }
}
