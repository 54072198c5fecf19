namespace QuaroTro.Bridge.Edge.Core.Decision;

/// <summary>
/// None is the zero value, so an unset tier reads as None.
/// </summary>
public enum IdentityResolutionTier
{
    None,
    Barcode,
    Mrz,
    RawBarcode,
    OcrMrz,
    Ocr,
}
