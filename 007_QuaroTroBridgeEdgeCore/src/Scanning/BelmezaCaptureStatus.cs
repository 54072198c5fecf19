namespace QuaroTro.Bridge.Edge.Core.Scanning;

public enum BelmezaCaptureStatus
{
    Idle,
    Captured,
    Failed,
    Cancelled,
    Timeout,
}
