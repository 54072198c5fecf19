using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Pipeline;

namespace QuaroTro.Bridge.Edge.Core.Decision
{
    public static partial class IdentityLessScanPolicy
    {
        /// <summary>
        /// Whitespace-only MRZ text counts as absent, so it cannot block image shipping.
        /// </summary>
        public static bool HasMrz(string? mrzData)
            => !string.IsNullOrWhiteSpace(mrzData);

        /// <summary>
        /// Full images ship only for a non-handheld scan with no barcode source, no MRZ, and no
        /// resolvable identity in the barcode data. A null barcode source counts like None, and OCR
        /// success alone never blocks shipping.
        /// </summary>
        public static bool ShouldShipFullCardImages(
            bool isHandheld,
            BarcodeDataSource? barcodeSource,
            string? mrzData,
            ExtractedBarcodeData? barcodeData)
        {
            // Handheld frames stay small; desktop/tablet full-card frames remain available.
            if (isHandheld) return false;

            // AAMVA-grade barcode identity still goes through the normal identity path.
            if (barcodeSource.HasValue && barcodeSource != BarcodeDataSource.None) return false;

            // MRZ belongs to the passport/document identity path, not this path.
            if (HasMrz(mrzData)) return false;

            // Do not check HasOcrData here: OCR often succeeds on no-identity docs,
            // but it becomes the generic "manual review" fallback when no identity
            // could be resolved.
            return !HasResolvableIdentity(barcodeData);
        }
    }
}
