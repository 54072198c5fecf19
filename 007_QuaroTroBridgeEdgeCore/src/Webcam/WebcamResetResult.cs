namespace QuaroTro.Bridge.Edge.Core.Webcam;

/// <summary>
/// Outcome of a webcam reset attempt: whether it succeeded, the tier
/// that was reached and a message.
/// </summary>
public sealed record WebcamResetResult(bool Success, int Tier, string Message);
