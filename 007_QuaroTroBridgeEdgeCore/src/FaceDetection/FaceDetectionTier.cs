namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// None is the zero value, so an unset tier reads as None.
/// </summary>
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
    BackChannel,
    DuplicatePhotoLocalization,
    InnerLargestLeftCenter,
    YunetFallback,
}
