namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Outcome of a capture. Captured is first, so it is the default value.
/// </summary>
public enum BelmezaCaptureStatus
{
    Captured,
    Failed,
    Cancelled,
    Timeout,
}
