namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// Crop profile for military ID cards: prefers the back side, produces crops
/// up to 600 px and retries detection on rotated images.
/// </summary>
public sealed class MilitaryFaceCropProfile : IFaceCropProfile
{
    /// <summary>
    /// Single shared instance; the private constructor prevents others.
    /// </summary>
    public static readonly MilitaryFaceCropProfile Instance = new();

    private MilitaryFaceCropProfile() { }

    public FaceCropPreferredSide PreferredSide => FaceCropPreferredSide.Back;
    /// <summary>
    /// Crops are at most 600 px, and anything under 64 px is unacceptable.
    /// </summary>
    public int MaxCropDim => 600;
    public int JpegQuality => 92;
    public int MinAcceptableDim => 64;
    public string Name => "Military";

    /// <summary>
    /// Overrides the interface default of false.
    /// </summary>
    public bool RetryRotatedDetection => true;
}
