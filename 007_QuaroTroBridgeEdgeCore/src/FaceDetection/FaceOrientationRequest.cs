namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// The front/back artefacts whose mutual rotation the face-orientation probe
/// infers. Any of them may be null.
/// </summary>
public sealed record FaceOrientationRequest(
    byte[]? FrontVis,
    byte[]? FrontIr,
    byte[]? BackVis);
