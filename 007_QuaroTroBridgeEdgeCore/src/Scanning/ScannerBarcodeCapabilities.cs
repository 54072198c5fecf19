namespace QuaroTro.Bridge.Edge.Core.Scanning;

public static class ScannerBarcodeCapabilities
{
    /// <summary>
    /// Every family except Belmeza is treated as decoding barcodes itself.
    /// </summary>
    public static bool HasVendorBarcodeDecode(ScannerFamily family) => family != ScannerFamily.Belmeza;
}
