using QuaroTro.Bridge.Edge.Core.Sync;
using QuaroTro.Bridge.Edge.Notifications;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>Operator-facing texts of a manual upload sync, shared by the tray and the Sync &amp; Upload pane.</summary>
public static class ManualSyncOutcomeFormatter
{
    public readonly record struct Outcome(string Title, string Message, NotificationSeverity Severity);

    /// <summary>
    /// The outcome that ends the sync right after the rescan: a failed scan, or nothing pending.
    /// Null when sessions are pending and the drain wait should follow.
    /// </summary>
    public static Outcome? TryResolveUpToDate(BacklogRescanResult rescan, int pendingCount)
    {
        if (!rescan.ScanSucceeded)
        {
            return new Outcome("Upload sync failed", "Could not scan the local session backlog. Check the diagnostics log.", NotificationSeverity.Error);
        }

        return pendingCount <= 0 && rescan.PendingOnDisk <= 0
            ? new Outcome("Uploads up to date", "All scans are uploaded.", NotificationSeverity.Success)
            : null;
    }

    public static Outcome Started(int pendingCount)
        => new("Upload sync started", $"Uploading {pendingCount} pending scan{(pendingCount == 1 ? "" : "s")}…", NotificationSeverity.Info);

    public static Outcome Completed()
        => new("Upload sync complete", "All pending scans were uploaded.", NotificationSeverity.Success);

    public static Outcome Incomplete(int remaining)
        => new("Upload sync incomplete", $"{remaining} scan{(remaining == 1 ? " is" : "s are")} still waiting to upload. They will retry automatically.", NotificationSeverity.Warning);
}
