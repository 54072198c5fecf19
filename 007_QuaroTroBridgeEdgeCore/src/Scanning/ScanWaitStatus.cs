namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// State of a wait for a scan: nothing yet, captured, or failed.
/// </summary>
public enum ScanWaitStatus
{
    Idle,
    Captured,
    Failed,
}
