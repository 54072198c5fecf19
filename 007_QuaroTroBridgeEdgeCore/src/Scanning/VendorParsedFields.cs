/*
 * Carries a reader's parsed barcode data and Mrz fields, either of which may be null.
 */
using QuaroTro.Bridge.Edge.Core.Identity;

namespace QuaroTro.Bridge.Edge.Core.Scanning
{
    public sealed record VendorParsedFields(
        ExtractedBarcodeData? Barcode,
        VendorMrzFields? Mrz);
}
