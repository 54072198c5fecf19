using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Decision
{
    /// <summary>
    /// Transport-agnostic evidence profile distilled from a scan result.
    /// </summary>
    public sealed record EvidenceProfile(
        ScannerFamily ScannerFamily,
        bool HasBarcodeData,
        bool HasMrzData,
        bool HasOcrData,
        bool HasFraudScore,
        bool HasFaceCrop,
        bool HasIrImages,
        bool HasUvImages,
        bool HasWebcamPhoto,
        float OcrConfidence,
        float FraudScore,
        SyncFreshness BanListFreshness,
        SyncFreshness WatchListFreshness,
        float OrientationConfidence = 1.0f,
        bool IsNetworkOffline = false,
        bool RequiresWebcam = false,
        bool HasBackImage = false,
        bool IsMilitaryDocument = false,
        bool IsDemoCardSentinel = false,
        CloudVerdict? CloudVerdict = null,
        bool IsFraudFloorFromDegradedOcr = false,
        bool IsSparseOcrExpectedForJurisdiction = false,
        bool IsOpticalDeviceDegraded = false,
        bool IsOcrPrintedIdentity = false,
        bool UvChannelExpected = true);
}
