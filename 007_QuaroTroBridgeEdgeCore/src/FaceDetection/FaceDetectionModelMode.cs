namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

public enum FaceDetectionModelMode
{
    Unavailable,
    DnnSsd,
    YuNet,
    HaarOnly,
    YuNetOnly,
    Dnn,
    Haar,
}
