namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// Bundle of card images from which to extract a face portrait.
///
/// Callers with a single surface leave the back slots null; callers with both sides populate them.
/// </summary>
public sealed record FaceCropRequest(
    byte[]? VisFrontImage,
    byte[]? IrFrontImage,
    byte[]? VisBackImage = null,
    byte[]? IrBackImage = null,
    IFaceCropProfile? Profile = null,
    byte[]? VendorPhotoCrop = null)
{
    /// <summary>
    /// Default profile when none is supplied by the caller: <see cref="DefaultFaceCropProfile"/>.
    /// </summary>
    public IFaceCropProfile EffectiveProfile => Profile ?? DefaultFaceCropProfile.Instance;
}
