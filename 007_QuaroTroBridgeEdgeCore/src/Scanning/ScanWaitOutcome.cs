namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Result of <see cref="IScanner.WaitForScanAsync"/>. <see cref="Captured"/> carries the resulting
/// session for <see cref="ScanWaitStatus.Captured"/>; the <see cref="Idle"/> and <see cref="Failed"/>
/// outcomes have a null capture.
/// </summary>
public readonly record struct ScanWaitOutcome(CapturedSession? Captured, ScanWaitStatus Status)
{
    /// <summary>
    /// Shared instances avoid allocating a new value for every idle or failed wait.
    /// </summary>
    public static readonly ScanWaitOutcome Idle = new(null, ScanWaitStatus.Idle);
    public static readonly ScanWaitOutcome Failed = new(null, ScanWaitStatus.Failed);
    public static ScanWaitOutcome Capture(CapturedSession session) => new(session, ScanWaitStatus.Captured);
}
