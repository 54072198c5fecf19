namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// Unavailable is the zero value, so an unset mode reads as unavailable.
/// </summary>
public enum FaceDetectionModelMode
{
    Unavailable,
    YuNetOnly,
    Dnn,
    Haar,
}
