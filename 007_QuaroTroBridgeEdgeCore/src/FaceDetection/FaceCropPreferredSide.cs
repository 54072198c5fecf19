namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// Front is the zero value and so the default side.
/// </summary>
public enum FaceCropPreferredSide
{
    Front,
    Back,
}
