namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// Per-document tuning knobs for the profile crop pipeline.
/// Each document type can carry its own profile so callers don't have hardcoded constants.
/// </summary>
public interface IFaceCropProfile
{
    /// <summary>
    /// Profiles supply every member.
    /// </summary>
    FaceCropPreferredSide PreferredSide { get; }
    /// <summary>
    /// Crop size limits in pixels.
    /// </summary>
    int MaxCropDim { get; }
    int JpegQuality { get; }
    int MinAcceptableDim { get; }
    string Name { get; }

    /// <summary>
    /// Whether detection should retry on rotated images. Defaults to false.
    /// </summary>
    bool RetryRotatedDetection { get; }
}
