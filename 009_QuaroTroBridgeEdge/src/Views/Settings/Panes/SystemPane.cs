/*
 * Builds a scrolling, top-down pane of info rows and action rows, then keeps their values current
 * by polling. When the pane loads, it refreshes all values once and then starts a five-second
 * WinForms timer that refreshes them again on each tick. The timer is stopped and disposed along
 * with the pane. Station name and telemetry rows read the optional user settings store, and each
 * of those reads, the health check and the disk lookup catch their own failures, so one bad source
 * shows a fallback text without blocking the other rows. Action rows save settings, open folders
 * through the shell, or raise ExitRequested for the host to handle.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Overlays;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Options;
namespace QuaroTro.Bridge.Edge.Views.Settings.Panes;

/// <summary>
/// System pane — version, runtime, OS, machine detection, disk space, health,
/// station name, telemetry opt-in and the Exit action.
/// </summary>
public sealed class SystemPane : SettingsPane
{
private readonly IThemeProvider _theme;
private readonly ServiceHealthMonitor _healthMonitor;
private readonly IOptions<SessionStorageOptions> _storage;
private readonly IModalAlertService _modalAlerts;
private readonly ILogger<SystemPane> _logger;
/// <summary>
/// The value and the action label of this row both follow the stored flag: the label reads
/// "Disable" while telemetry is on and "Enable" while it is off.
/// </summary>
private readonly SettingRow _telemetryRow;

/// <summary>
/// Optional. When supplied, the station name and telemetry rows read and write
/// through it; without it those rows show "(unavailable)".
/// </summary>
private readonly IUserSettingsStore? _userSettings;

public override SettingsCategory Category => SettingsCategory.System;
public override string Title => "System";
public override string Icon => "ℹ";

/// <summary>
/// Raised when the operator clicks the Exit action in the pane.
/// </summary>
public event EventHandler? ExitRequested;

private readonly SettingRow _versionRow;
private readonly SettingRow _runtimeRow;
private readonly SettingRow _osRow;
private readonly SettingRow _machineRow;
private readonly SettingRow _stationRow;
private readonly SettingRow _diskRow;
private readonly SettingRow _healthRow;
private readonly SettingRow _dataFolderRow;
private readonly SettingRow _logsFolderRow;
private readonly SettingRow _exitRow;
/// <summary>
/// A WinForms timer raises Tick on the UI thread, so RefreshValues can update the rows directly
/// without marshalling.
/// </summary>
private readonly System.Windows.Forms.Timer _pollTimer;

public SystemPane(
IThemeProvider theme,
ServiceHealthMonitor healthMonitor,
IOptions<SessionStorageOptions> storage,
IModalAlertService modalAlerts,
ILogger<SystemPane> logger,
IUserSettingsStore? userSettings = null)
{
_theme = theme;
_healthMonitor = healthMonitor;
_storage = storage;
// Only the alert service is null-checked here; SafeOpenAsync relies on it to report folder-open
// failures.
_modalAlerts = modalAlerts ?? throw new ArgumentNullException(nameof(modalAlerts));
_userSettings = userSettings;
_logger = logger;
BackColor = theme.Colors.Background;
Padding = new System.Windows.Forms.Padding(24);

var rootFlow = new System.Windows.Forms.FlowLayoutPanel
{
Dock = System.Windows.Forms.DockStyle.Fill,
FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
WrapContents = false,
AutoScroll = true,
BackColor = theme.Colors.Background
};
// The flow panel lays controls out in the order they are added, so the title comes first and each
// row below follows this order.
rootFlow.Controls.Add(BuildTitle("System"));

_versionRow = new SettingRow(theme, "Version", "Currently running Edge build. Updates are automatic; this row reflects what shipped at last install/update.");
// Set once at construction rather than in RefreshValues, so the version shown stays fixed for the
// pane's lifetime.
_versionRow.SetValue(AutoUpdateService.GetCurrentVersion());
rootFlow.Controls.Add(_versionRow);

_runtimeRow = new SettingRow(theme, "Runtime", ".NET runtime + framework version backing the kiosk process.");
rootFlow.Controls.Add(_runtimeRow);

_osRow = new SettingRow(theme, "Operating system", "Windows version + build the kiosk is running on.");
rootFlow.Controls.Add(_osRow);

_machineRow = new SettingRow(theme, "Machine", "Hostname + 64-bit process detection. Send this when reporting an issue.");
rootFlow.Controls.Add(_machineRow);

_stationRow = new SettingRow(
theme,
"Station / Bridge name",
"Friendly name for this kiosk. Sent to the cloud with every scan and "
+ "used by the gallery and cross-bridge alerts to identify which station saw a guest. "
+ "Leave blank to fall back to the computer name.",
actionText: "Edit");
_stationRow.ActionClicked += OnEditStationName;
rootFlow.Controls.Add(_stationRow);

_diskRow = new SettingRow(theme, "Disk space", "Free / total bytes on the drive that hosts the session folder. Disk-space health check shifts decisions to ManualReview when this falls below the configured threshold.");
rootFlow.Controls.Add(_diskRow);

_healthRow = new SettingRow(theme, "Overall health", "Rollup of every registered IHealthCheck (scanner, webcam, cloud, audit, backlog, disk). Details: Settings > Maintenance > Health Dashboard.");
rootFlow.Controls.Add(_healthRow);

_dataFolderRow = new SettingRow(theme, "Session folder", "Local root folder where session images and meta.json are stored.", actionText: "Open folder");
_dataFolderRow.ActionClicked += OnOpenDataFolder;
rootFlow.Controls.Add(_dataFolderRow);

_logsFolderRow = new SettingRow(theme, "Log folder", "Serilog file sink. Send these to support when reporting an issue.", actionText: "Open folder");
_logsFolderRow.ActionClicked += OnOpenLogsFolder;
rootFlow.Controls.Add(_logsFolderRow);

_telemetryRow = new SettingRow(
theme,
"Diagnostics & telemetry",
"When enabled, anonymized scan-pipeline timings and stage success rates are "
+ "uploaded to the QuaroTro support team via telemetry.php. No identity fields "
+ "are ever transmitted. Disable to keep diagnostics local.",
actionText: "Toggle");
_telemetryRow.ActionClicked += OnToggleTelemetry;
rootFlow.Controls.Add(_telemetryRow);

_exitRow = new SettingRow(
theme,
"Exit application",
"Stops scanning, flushes the upload queue, and closes QuaroTro Bridge Edge. "
+ "Kiosk deployments should use this sparingly -- restart is usually preferable.",
actionText: "Exit",
isDanger: true);
_exitRow.ActionClicked += OnExitClicked;
rootFlow.Controls.Add(_exitRow);

Controls.Add(rootFlow);

// Refresh values every 5s.
_pollTimer = new System.Windows.Forms.Timer { Interval = 5_000 };
_pollTimer.Tick += (_, _) => RefreshValues();
// The first refresh waits for Load rather than running in the constructor. The timer starts after
// that refresh, so the next update comes five seconds later.
Load += (_, _) =>
{
RefreshValues();
_pollTimer.Start();
};
}

/// <summary>
/// Reads _theme, so it must only be called after the constructor has assigned that field.
/// </summary>
private System.Windows.Forms.Label BuildTitle(string text) => new()
{
Text = text,
Font = new System.Drawing.Font(_theme.FontFamily, _theme.FontSizeTitle, System.Drawing.FontStyle.Bold),
ForeColor = _theme.Colors.TextPrimary,
AutoSize = true,
Margin = new System.Windows.Forms.Padding(0, 0, 0, 16)
};

private void RefreshValues()
{
// _storage.Value is read on each refresh, so the session folder and disk rows follow whatever path
// it returns at that moment.
_dataFolderRow.SetValue(_storage.Value.BasePath);
_logsFolderRow.SetValue(GetLogFolder());

_runtimeRow.SetValue(BuildRuntimeDescription());
_osRow.SetValue(BuildOsDescription());
_machineRow.SetValue(BuildMachineDescription());
_diskRow.SetValue(BuildDiskDescription(_storage.Value.BasePath));
RefreshStationRow();
RefreshTelemetryRow();

try
{
// Runs every health check synchronously on the UI thread at each tick. Any exception is logged,
// and the row then shows "Unknown" instead of a stale state.
var report = _healthMonitor.CheckAll();
_healthRow.SetValue(report.OverallState.ToString());
}
catch (Exception ex)
{
_logger.LogWarning(ex, "System pane failed to refresh health state");
_healthRow.SetValue("Unknown");
}
}

private static string BuildRuntimeDescription()
{
var framework = RuntimeInformation.FrameworkDescription;
var arch = RuntimeInformation.ProcessArchitecture;
return $"{framework} ({arch})";
}

private static string BuildOsDescription()
{
var os = Environment.OSVersion.VersionString;
var arch = RuntimeInformation.OSArchitecture;
return $"{os} ({arch})";
}

private static string BuildMachineDescription()
{
var host = Environment.MachineName;
var procArch = Environment.Is64BitProcess ? "64-bit" : "32-bit";
return host + " (" + procArch + " process)";
}

/// <summary>
/// Reports the drive that holds the given path. A path with no root, such as a relative one, gives
/// "(unknown)", a drive that is not ready gives "&lt;root&gt; not ready", and any exception gives
/// "(unavailable)".
/// </summary>
private static string BuildDiskDescription(string path)
{
try
{
var root = System.IO.Path.GetPathRoot(path);
if (string.IsNullOrEmpty(root)) return "(unknown)";

var drive = new System.IO.DriveInfo(root);
if (!drive.IsReady) return $"{root} not ready";

// Dividing by 1,073,741,824 (2^30) converts bytes to gigabytes, so 53,687,091,200 free bytes shows
// as "50.0 GB".
var freeGb = drive.AvailableFreeSpace / 1_073_741_824.0;
var totalGb = drive.TotalSize / 1_073_741_824.0;
return string.Format(
System.Globalization.CultureInfo.InvariantCulture,
"{0} free / {1} total on {2}",
$"{freeGb:F1} GB",
$"{totalGb:F1} GB",
root);
}
catch (Exception)
{
return "(unavailable)";
}
}

/// <summary>
/// Resolved again on every call instead of cached, so the row and the open-folder action always use
/// the same current result.
/// </summary>
private static string GetLogFolder() => ErrorReportingOptions.ResolveDefaultSerilogDirectory();

private async void OnOpenDataFolder(object? sender, EventArgs e)
{
// ConfigureAwait(true) resumes on the UI thread. SafeOpenAsync catches failures of both the open
// and the alert, so nothing is thrown out of this async void handler.
await SafeOpenAsync(_storage.Value.BasePath).ConfigureAwait(true);
}

private async void OnOpenLogsFolder(object? sender, EventArgs e)
{
await SafeOpenAsync(GetLogFolder()).ConfigureAwait(true);
}

private void OnExitClicked(object? sender, EventArgs e)
{
// The pane does nothing else on exit; stopping and closing are left to whoever subscribes.
ExitRequested?.Invoke(this, EventArgs.Empty);
}

private void OnToggleTelemetry(object? sender, EventArgs e)
{
if (_userSettings is null)
{
_telemetryRow.SetStatus("UserSettingsStore unavailable", isError: true);
return;
}
try
{
// Loads the stored settings, inverts the flag, and saves a with-expression copy so the other
// settings fields keep their values. The row is then refreshed, which updates both its value and
// its action label.
var current = _userSettings.Load();
var next = !current.TelemetryEnabled;
_userSettings.Save(current with { TelemetryEnabled = next });
RefreshTelemetryRow();
_telemetryRow.SetStatus(next ? "Telemetry enabled" : "Telemetry disabled", isError: false);
}
catch (Exception ex)
{
_logger.LogWarning(ex, "Failed to toggle telemetry opt-in");
_telemetryRow.SetStatus("Save failed — see diagnostics log", isError: true);
}
}

private void OnEditStationName(object? sender, EventArgs e)
{
if (_userSettings is null)
{
_stationRow.SetStatus("UserSettingsStore unavailable", isError: true);
return;
}
try
{
var current = _userSettings.Load();
// Blank input is saved as an empty name, and so is Cancel, since InputBox returns an empty string
// then; the row then falls back to the computer name.
var newName = Microsoft.VisualBasic.Interaction.InputBox(
Prompt: "Friendly name for this bridge / station. Leave blank to use the computer name (" + Environment.MachineName + ").",
Title: "Station / Bridge name",
DefaultResponse: current.StationName);
var trimmed = newName?.Trim() ?? string.Empty;
// Caps the saved name at 100 characters; a 130-character entry keeps only its first 100.
if (trimmed.Length > 100) trimmed = trimmed.Substring(0, 100);
_userSettings.Save(current with { StationName = trimmed });
RefreshStationRow();
_stationRow.SetStatus(
string.IsNullOrEmpty(trimmed) ? "Using computer name (" + Environment.MachineName + ")" : "Saved",
isError: false);
}
catch (Exception ex)
{
_logger.LogWarning(ex, "Failed to update station name");
_stationRow.SetStatus("Save failed — see diagnostics log", isError: true);
}
}

private void RefreshStationRow()
{
if (_userSettings is null) { _stationRow.SetValue("(unavailable)"); return; }
try
{
var current = _userSettings.Load();
// A whitespace-only name counts as blank here, so it is displayed as the computer name.
if (string.IsNullOrWhiteSpace(current.StationName))
{
_stationRow.SetValue(Environment.MachineName + " (using computer name)");
}
else
{
_stationRow.SetValue(current.StationName.Trim());
}
}
catch (Exception ex)
{
_logger.LogWarning(ex, "Failed to refresh station name row");
_stationRow.SetValue("Unknown");
}
}

private void RefreshTelemetryRow()
{
// Without a store, the row reads "(unavailable)" and its action label is left unchanged.
if (_userSettings is null) { _telemetryRow.SetValue("(unavailable)"); return; }
try
{
var current = _userSettings.Load();
_telemetryRow.SetValue(current.TelemetryEnabled ? "Enabled" : "Disabled");
_telemetryRow.SetActionText(current.TelemetryEnabled ? "Disable" : "Enable");
}
catch (Exception ex)
{
_logger.LogWarning(ex, "Failed to refresh telemetry opt-in state");
_telemetryRow.SetValue("Unknown");
}
}

private async System.Threading.Tasks.Task SafeOpenAsync(string path)
{
try
{
// Creates the folder first, so the shell always opens an existing directory even before anything
// has been written there.
if (!System.IO.Directory.Exists(path))
{
System.IO.Directory.CreateDirectory(path);
}
// UseShellExecute must be true for a folder path to open in the shell's file browser; without it,
// the folder would be treated as a program to execute and the start would fail.
System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
{
FileName = path,
UseShellExecute = true
});
}
catch (Exception ex)
{
_logger.LogWarning(ex, "Failed to open folder {Path}", path);
// Operator-facing path: show a modal alert.
try
{
// The operator sees the path and the exception message. If showing the alert fails too, that
// failure is only logged.
await _modalAlerts.ShowAsync(
"Open folder",
"Could not open the folder:\n" + path + "\n\n" + ex.Message,
AlertOverlay.AlertIcon.Warning).ConfigureAwait(true);
}
catch (Exception alertEx)
{
_logger.LogWarning(alertEx, "SystemPane open-folder modal alert threw");
}
}
}

protected override void Dispose(bool disposing)
{
if (disposing)
{
// The timer is stopped before it is disposed so that no further tick calls RefreshValues on rows
// the base Dispose is about to release.
_pollTimer.Stop();
_pollTimer.Dispose();
}
base.Dispose(disposing);
}
}
