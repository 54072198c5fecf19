namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Where a session's identity data came from; MRZ-only OCR recovery sets OcrMrzDecoded.
/// </summary>
public enum BarcodeDataSource
{
    None,
    OcrMrzDecoded,
    VendorBarcode,
    VendorMrz,
    RawBarcodeDecoded,
    RawMrzDecoded,
    OcrLabelExtracted,
    ImageBarcodeDecoded,
}
