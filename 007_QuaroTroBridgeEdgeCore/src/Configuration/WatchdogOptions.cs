using System;

namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// Options for the embedded watchdog. Configure via Configuration section "Watchdog".
/// </summary>
public sealed class WatchdogOptions
{
    /// <summary>
    /// Binding section name; renaming it drops any configured values back to the defaults below.
    /// </summary>
    public const string SectionName = "Watchdog";

    /// <summary>
    /// When true (default), the host may perform a self-restart if the UI thread is persistently unresponsive.
    /// </summary>
    public bool FreezeRestartEnabled { get; set; } = true;

    /// <summary>
    /// Number of consecutive delayed freeze checks required before restart.
    /// </summary>
    public int ConsecutiveFreezeChecksBeforeRestart { get; set; } = 3;

    /// <summary>
    /// Minimum time between automatic freeze-restarts (prevents a tight restart loop).
    /// </summary>
    public TimeSpan FreezeRestartCooldown { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Grace period after startup.
    /// </summary>
    public TimeSpan StartupGracePeriod { get; set; } = TimeSpan.FromSeconds(120);

    /// <summary>
    /// When true, the watchdog may restart if no scan has completed for too long while recent attempts exist.
    /// </summary>
    public bool ScannerStallRestartEnabled { get; set; } = true;

    /// <summary>
    /// Window without a completed scan after which a scanner stall is assumed.
    /// </summary>
    public TimeSpan ScannerStaleThreshold { get; set; } = TimeSpan.FromSeconds(120);

    /// <summary>
    /// A scan attempt must be this recent for a scanner-stall restart.
    /// </summary>
    public TimeSpan RecentScanAttemptWindow { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// When true, cancels pipeline sessions stuck for longer than <see cref="StuckSessionThreshold"/>.
    /// </summary>
    public bool StuckSessionCancellationEnabled { get; set; } = true;

    /// <summary>
    /// A session that has not transitioned for longer than this duration is considered stuck.
    /// </summary>
    public TimeSpan StuckSessionThreshold { get; set; } = TimeSpan.FromSeconds(60);
}
