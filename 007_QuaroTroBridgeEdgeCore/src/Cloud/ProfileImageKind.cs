namespace QuaroTro.Bridge.Edge.Core.Cloud;

public enum ProfileImageKind
{
    FaceCrop,
    Webcam,
}
