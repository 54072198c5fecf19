/*
 * Returns true only for a non-handheld scan with no barcode, no MRZ and no OCR text.
 */
namespace QuaroTro.Bridge.Edge.Core.Decision;

public static class UnrecognizableDocument
{
    public static bool Matches(bool hasBarcode, bool hasMrz, bool hasOcrText, bool isHandheld)
        => !isHandheld && !hasBarcode && !hasMrz && !hasOcrText;
}
