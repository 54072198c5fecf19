namespace QuaroTro.Bridge.Edge.Infrastructure;

using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Webcam;

/// <summary>
/// Bundles the dependencies the tray context menu needs at open time so the
/// caller (<see cref="TrayIconManager"/>) passes a single context object
/// instead of updating seven <c>SetXx</c> methods before every right-click.
/// Every property is optional - callers (tray diagnostics, etc.) that
/// only need a subset of the menu wiring leave the rest null.
/// </summary>
public sealed class TrayMenuRefreshContext
{
    /// <summary>
    /// Init-only, so a context is fixed once built. To change a dependency, build a new instance
    /// rather than mutating this one.
    /// </summary>
    public ServiceHealthMonitor? Health { get; init; }
    public IScannerManager? Scanners { get; init; }
    public IHandheldScannerController? Handheld { get; init; }
    /// <summary>
    /// Null means this context supplies no settings store. The IsFamilyDisabled delegate is wired
    /// separately, so a caller can supply one without the other.
    /// </summary>
    public IUserSettingsStore? UserSettings { get; init; }
    /// <summary>
    /// A delegate rather than a bool, so the value is read each time it is invoked at menu open,
    /// not captured when the context is built.
    /// </summary>
    public Func<bool>? IsDockHidden { get; init; }
    public SettingsSyncService? SettingsSync { get; init; }
    public IUploadQueueStatus? UploadQueue { get; init; }
    public IWebcamCaptureToggle? WebcamCapture { get; init; }
    /// <summary>
    /// Public-internet probe; fed from the <see cref="ICloudConnectivityMonitor"/>
    /// so the Doctor view + diagnostics drawer can surface unreachability
    /// without negatively affecting countdown/expired classification (which
    /// is already anchored on the registration token timestamp).
    /// </summary>
    public ICloudConnectivityMonitor? CloudConnectivity { get; init; }
    /// <summary>
    /// Whether the installation is currently activated. Optional - null
    /// when no activation source is wired.
    /// </summary>
    public Func<bool>? IsActivated { get; init; }
    /// <summary>
    /// Whether the current license is expired per the manager's countdown
    /// tick. Used by <see cref="TrayMenuComposer"/> to gate the Start/Stop
    /// Scanner items when no scanners are present (dev-mode default says
    /// expired=false, so dev boxes always render the buttons).
    /// </summary>
    public Func<bool>? IsExpired { get; init; }
    /// <summary>
    /// Per-family user disable check used by <see cref="TrayMenuComposer"/> to
    /// pin the menu's bulk Start/Stop label and the diagnostics-drawer
    /// row's switch position to what the click handlers will actually do.
    /// Backed by <see cref="IUserSettingsStore"/>'s
    /// <c>ScannerUserDisabled</c>. Null on diagnostic-only surfaces that
    /// don't need the per-family view.
    /// </summary>
    public Func<ScannerFamily, bool>? IsFamilyDisabled { get; init; }
}
