namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// Crash supervision limits; the window, uptime and cooldown are plain integers in minutes or
/// seconds, not TimeSpan.
/// </summary>
public sealed class CrashRecoveryOptions
{
    public const string SectionName = "CrashRecovery";

    /// <summary>
    /// Number of crashes inside <see cref="CrashWindowMinutes"/> that triggers
    /// the launcher's pre-launch spiral cooldown. Default 5.
    /// </summary>
    public int CrashThreshold { get; set; } = 5;

    /// <summary>
    /// Sliding-window length, in minutes, used both by the crash-spiral
    /// detector and the supervisor's clean-run reset. Default 10 minutes.
    /// </summary>
    public int CrashWindowMinutes { get; set; } = 10;

    /// <summary>
    /// Cumulative wall-clock seconds of continuous uptime that count as a
    /// "clean run" — the supervisor's consecutive-crash counter resets to
    /// zero once SUT has run that long without any crash event. Default
    /// 60 s.
    /// </summary>
    public int CleanUptimeSeconds { get; set; } = 60;

    /// <summary>
    /// Seconds the launcher sleeps when a crash spiral is detected on the
    /// previous run. Default 5 minutes.
    /// </summary>
    public int SpiralCooldownSeconds { get; set; } = 300;
}
