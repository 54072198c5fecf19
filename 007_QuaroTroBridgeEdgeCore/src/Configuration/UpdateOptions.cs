using System.ComponentModel.DataAnnotations;

namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class UpdateOptions
{
    /// <summary>
    /// Binding section for the forced-update worker.
    /// </summary>
    public const string SectionName = "Update";

    /// <summary>
    ///     Feature switch for the forced-update worker.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    ///     Path (relative to the configured API base) to the released-installer manifest.
    /// </summary>
    public string ManifestPath { get; set; } = "downloads/latest.json";

    /// <summary>
    ///     Interval between periodic update checks.
    /// </summary>
    public TimeSpan CheckInterval { get; set; } = TimeSpan.FromHours(4);

    /// <summary>
    ///     Delay after service start before the first check.
    /// </summary>
    public TimeSpan StartupDelay { get; set; } = TimeSpan.FromMinutes(3);

    /// <summary>Grace seconds shown to users before a forced installer proceeds.</summary>
    [Range(5, 120)]
    public int ForcedCountdownSeconds { get; set; } = 60;

    /// <summary>
    ///     Silent-install switches passed to the downloaded installer.
    /// </summary>
    public string ForcedInstallArguments { get; set; } = "/SILENT /SUPPRESSMSGBOXES /NORESTART";

    /// <summary>Installer switches for reinstalling the previous release.</summary>
    public string RollbackInstallArguments { get; set; } = "/SILENT /SUPPRESSMSGBOXES /NORESTART /ALLOWDOWNGRADE=1";

    /// <summary>
    /// Timeout, in minutes, for downloading an installer.
    /// </summary>
    [Range(1, 240)]
    public int InstallerDownloadTimeoutMinutes { get; set; } = 60;

    /// <summary>
    /// Days of continuous running after which a stale install is performed automatically.
    /// </summary>
    [Range(1, 60)]
    public int StaleAutoInstallAfterDays { get; set; } = 5;

    /// <summary>Countdown before a stale automatic install proceeds.</summary>
    [Range(5, 120)]
    public int StaleAutoInstallCountdownSeconds { get; set; } = 60;

    /// <summary>
    /// Switch for the stale automatic install path.
    /// </summary>
    public bool StaleAutoInstallEnabled { get; set; } = true;

    /// <summary>
    /// Start of the window within a day in which the stale automatic install may start (service-local clock).
    /// </summary>
    public TimeOnly AutoInstallWindowStart { get; set; } = new(6, 0);

    /// <summary>End of the stale-install window.</summary>
    public TimeOnly AutoInstallWindowEnd { get; set; } = new(8, 0);

    /// <summary>
    /// Verify the installer checksum before it is used.
    /// </summary>
    public bool RequireInstallerChecksum { get; set; } = true;

    /// <summary>
    /// Period to watch the service after an update.
    /// </summary>
    public TimeSpan PostUpdateHealthWindow { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>Abnormal exits within the health window that count as a failed update.</summary>
    [Range(1, 20)]
    public int PostUpdateMaxFailures { get; set; } = 3;

    /// <summary>
    ///     Requires the installer to be signed.
    /// </summary>
    public bool RequireSignedInstaller { get; set; }

    /// <summary>
    ///     Enables automatic rollback on post-update health failure.
    /// </summary>
    public bool AutoRollbackEnabled { get; set; }
}
