namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

public enum FaceDetectionTier
{
    None,
    YuNetPortrait,
    VendorPhotoCrop,
    DnnIrChannel,
    DnnVisChannel,
    DnnContrastEnhanced,
    DnnIrLocalizedVisCrop,
    HaarFallback,
    VendorPhotoShortCircuit,
    IrChannel,
    BackChannel,
    VisChannel,
    DuplicatePhotoLocalization,
    InnerLargestLeftCenter,
    YunetFallback,
}
