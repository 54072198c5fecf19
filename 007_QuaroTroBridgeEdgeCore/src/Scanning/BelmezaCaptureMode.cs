namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Whether a capture is of a new document or a flipped one.
/// </summary>
public enum BelmezaCaptureMode
{
    NewDocument,
    FlippedDocument,
}
