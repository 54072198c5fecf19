namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// Fallback profile used when a scanner does not declare a capability profile:
/// front-primary, 450px cap, rotate-retry enabled. New scanners
/// should declare a profile rather than relying on this.
/// </summary>
public sealed class DefaultFaceCropProfile : IFaceCropProfile
{
    /// <summary>Singleton - the profile has no state.</summary>
    public static readonly DefaultFaceCropProfile Instance = new();

    /// <summary>
    /// The private constructor forces callers to use Instance.
    /// </summary>
    private DefaultFaceCropProfile() { }

    public FaceCropPreferredSide PreferredSide => FaceCropPreferredSide.Front;
    /// <summary>
    /// The value is a pixel cap; its axis handling and how MinAcceptableDim is applied are up to
    /// the consumer.
    /// </summary>
    public int MaxCropDim => 450;
    public int JpegQuality => 85;
    public int MinAcceptableDim => 64;
    public string Name => "Default";

    /// <summary>
    /// Unknown scanners opt INTO the rotated-detection retry.
    /// </summary>
    public bool RetryRotatedDetection => true;
}
