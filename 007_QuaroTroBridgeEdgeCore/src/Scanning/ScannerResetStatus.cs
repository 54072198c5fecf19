namespace QuaroTro.Bridge.Edge.Core.Scanning;

public enum ScannerResetStatus
{
    /// <summary>
    /// Succeeded is the zero value, so a default status reads as success.
    /// </summary>
    Succeeded,
    Failed,
    Faulted,
    TimedOut,
    NotSupported,
}
