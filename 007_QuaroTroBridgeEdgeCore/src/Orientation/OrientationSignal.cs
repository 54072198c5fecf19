namespace QuaroTro.Bridge.Edge.Core.Orientation;

/// <summary>
/// Kinds of evidence an orientation vote can rest on.
/// </summary>
public enum OrientationSignal
{
    FacePosition,
    Barcode,
    TextProjection,
    OcrFieldValidation,
}
