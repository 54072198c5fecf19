namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Outcome of a manual scanner reset. Aggregates one
/// <see cref="ScannerResetEntry"/> per scanner family, so the operator can
/// tell at a glance whether each backend was reset successfully.
/// </summary>
public sealed record ScannerResetOutcome(
    IReadOnlyList<ScannerResetEntry> PerScanner,
    TimeSpan Duration)
{
    /// <summary>
    /// True when at least one <see cref="ScannerResetStatus.Succeeded"/>
    /// entry is present.
    /// </summary>
    public bool AnySucceeded =>
        PerScanner.Any(e => e.Status == ScannerResetStatus.Succeeded);

    /// <summary>
    /// True when every reported entry is either
    /// <see cref="ScannerResetStatus.Succeeded"/> or
    /// <see cref="ScannerResetStatus.NotSupported"/>.
    /// </summary>
    public bool AllHealthy =>
        PerScanner.All(e =>
            e.Status is ScannerResetStatus.Succeeded
                or ScannerResetStatus.NotSupported);
}

/// <summary>
/// Per-scanner reset result. Identifies the family in
/// <see cref="Family"/>, the categorical outcome in
/// <see cref="Status"/>, and a human-readable diagnostic in
/// <see cref="Message"/>.
/// </summary>
public sealed record ScannerResetEntry(
    ScannerFamily Family,
    ScannerResetStatus Status,
    string Message);
