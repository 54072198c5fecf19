namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Backends implement the four core members; a backend without status-aware waits, resets,
/// cancellation or scan lifecycle events implements those members with <see cref="ScannerDefaults"/>
/// or as no-ops.
/// </summary>
public interface IScanner : IDisposable
{
    ScannerFamily Family { get; }
    string DisplayName { get; }
    bool IsConnected { get; }
    Task<CapturedSession> WaitForScanAsync(CancellationToken ct);
    event EventHandler<ScannerStatusChangedEventArgs> StatusChanged;

    /// <summary>
    /// Whether this instance contributes to scanner-connectivity health
    /// aggregation. Defaults to true.
    /// </summary>
    bool CountsTowardConnectivityHealth { get; }

    /// <summary>
    /// Status-aware scan wait. The default implementation maps the result of
    /// <see cref="WaitForScanAsync"/>: a non-null capture maps to
    /// <see cref="ScanWaitOutcome.Capture"/> and a null capture maps to
    /// <see cref="ScanWaitOutcome.Failed"/>. Backends that can tell an idle
    /// reader apart from a genuine fault override this.
    /// </summary>
    Task<ScanWaitOutcome> WaitForScanWithStatusAsync(CancellationToken ct);

    /// <summary>
    /// Issue a transport-level reset to the scanner. Returns <c>true</c> on a
    /// successful reset and <c>false</c> otherwise. The default implementation
    /// returns <c>false</c> (no reset performed) for scanners that do not
    /// support a reset.
    /// </summary>
    Task<bool> ResetAsync(CancellationToken ct);

    /// <summary>
    /// Cancels an in-flight <see cref="WaitForScanAsync"/> or <see cref="WaitForScanWithStatusAsync"/>
    /// without disposing the scanner. The default implementation is a no-op.
    /// </summary>
    void CancelPendingWait();

    /// <summary>
    /// Raised when a scan starts. The default implementation never raises it.
    /// </summary>
    event EventHandler? ScanStarted;

    /// <summary>
    /// Raised when a started scan is abandoned. The default implementation never raises it.
    /// </summary>
    event EventHandler? ScanAbandoned;
}

/// <summary>
/// The behaviour of the optional <see cref="IScanner"/> members for backends that do not offer it.
/// </summary>
public static class ScannerDefaults
{
    /// <summary>
    /// Maps the result of <see cref="IScanner.WaitForScanAsync"/>: a capture to
    /// <see cref="ScanWaitOutcome.Capture"/>, null to <see cref="ScanWaitOutcome.Failed"/>.
    /// </summary>
    public static async Task<ScanWaitOutcome> WaitForScanWithStatusAsync(IScanner scanner, CancellationToken ct)
    {
        // Cancellation from the wait propagates out unchanged; only a completed null result is
        // mapped to Failed, so an idle reader is indistinguishable from a fault here.
        var legacy = await scanner.WaitForScanAsync(ct).ConfigureAwait(false);
        return legacy is null
            ? ScanWaitOutcome.Failed
            : ScanWaitOutcome.Capture(legacy);
    }
}

/// <summary>
/// Raised through StatusChanged; StatusMessage is required so listeners always have text to show
/// alongside the connected flag.
/// </summary>
public sealed class ScannerStatusChangedEventArgs : EventArgs
{
    public required ScannerFamily Family { get; init; }
    public required bool IsConnected { get; init; }
    public required string StatusMessage { get; init; }
}
