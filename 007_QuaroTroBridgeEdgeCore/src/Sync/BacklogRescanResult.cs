namespace QuaroTro.Bridge.Edge.Core.Sync;

/// <summary>
/// Outcome of a pending-upload rescan: how many items are still pending on disk, how many
/// the rescan queued to the channel, and whether the scan ran successfully at all.
/// </summary>
public readonly record struct BacklogRescanResult(int PendingOnDisk, int QueuedToChannel, bool ScanSucceeded = true);
