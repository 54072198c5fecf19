using QuaroTro.Bridge.Edge.Core.Decision;

namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Recognizes the staged demo ID (license number ID-ENFORCER). Used to surface
/// expected OCR mismatches (e.g. DL number matched via barcode) instead of opaque fail.
/// No biometrics — extracted text only.
/// </summary>
public static class DemoIdDetector
{
    public const string DemoLicenseNumber = "ID-ENFORCER";

    /// <summary>AAMVA raw marker when present in DL subfile line 1.</summary>
    public const string DemoRawDaqMarker = "DAQID-ENFORCER";

    /// <summary>Session note value when ID-ENFORCER identity matched (barcode-backed).</summary>
    public const string DemoSessionNote = "demo_id";

    /// <summary>Printed on the physical demo card face (per tabletop script).</summary>
    public const string PrintedFaceName = "JOHN DOE";

    /// <summary>
    /// DOB as printed on the demo card face (4/17/1994), distinct from the stored barcode DOB
    /// in <see cref="DemoConstants.DemoIdDateOfBirth"/> (8/15/1991).
    /// </summary>
    public static readonly DateOnly PrintedFaceDateOfBirth = new(1994, 4, 17);

    public static bool IsDemoId(ExtractedBarcodeData? extracted)
    {
        if (extracted is null) return false;
        var id = extracted.IdNumber;
        if (string.IsNullOrWhiteSpace(id)) return false;
        // The comparison trims and ignores case, so " id-enforcer " also counts as the demo card.
        return string.Equals(id.Trim(), DemoLicenseNumber, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsDemoIdRaw(string? barcodeRaw)
    {
        if (string.IsNullOrEmpty(barcodeRaw)) return false;
        // This matches anywhere in the raw payload, not only at the start of the DL subfile.
        return barcodeRaw.Contains(DemoRawDaqMarker, StringComparison.OrdinalIgnoreCase);
    }
}
