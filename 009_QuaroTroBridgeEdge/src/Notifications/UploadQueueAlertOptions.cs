namespace QuaroTro.Bridge.Edge.Notifications;

/// <summary>
/// Thresholds governing when <see cref="UploadQueueBalloonMonitor"/> surfaces a tray alert for a
/// growing upload queue. Configurable so deployments can tune the spam envelope without rebuilding.
/// </summary>
public sealed class UploadQueueAlertOptions
{
    /// <summary>Pending-count threshold above which an alert is eligible to fire.</summary>
    public int Threshold { get; init; } = 20;

    /// <summary>Consecutive polling ticks above the threshold required before an alert fires.</summary>
    public int ConsecutiveTicks { get; init; } = 2;

    /// <summary>Polling interval (seconds) — bounds the minimum spam-free window between alerts.</summary>
    public int PollingIntervalSeconds { get; init; } = 30;
}
