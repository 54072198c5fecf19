/*
 * Builds the maintenance settings pane as a top-down list of rows: webcam preview, webcam capture
 * on scan, retention cleanup, scheduled restart time, restart now and software update. Each row's
 * button runs a handler that opens a modal overlay from a factory, flips a persisted switch, or
 * awaits a service, then reports the outcome in the row's status text. The capture row mirrors an
 * external toggle through EnabledChanged, subscribed in the constructor and removed in Dispose.
 * Restart is only requested through RestartNowRequested. Async handlers disable their button while
 * running and check IsDisposed after awaits.
 */
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Webcam;
using QuaroTro.Bridge.Edge.Forms;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Views.Settings.Panes;

/// <summary>
/// Maintenance category with six actions: Webcam Preview, Webcam Capture, Clean Retention,
/// Scheduled Restart, Restart Now and Software Update. Each is an <see cref="SettingRow"/>
/// whose action button opens an overlay or triggers a service.
///
/// <para>Sensitive.</para>
/// </summary>
public sealed class MaintenancePane : SettingsPane
{
    private readonly IThemeProvider _theme;
    /// <summary>
    /// Each factory is called once per click, so every preview or picker is a new overlay that the
    /// handler disposes after its modal dialog closes.
    /// </summary>
    private readonly Func<WebcamPreviewOverlay> _webcamFactory;
    private readonly Func<ScheduledRestartOverlay> _scheduledFactory;
    private readonly AutoUpdateService _updateService;
    private readonly IUpdateInstaller _updateInstaller;
    private readonly IWebcamCaptureToggle _webcamCaptureToggle;
    private readonly IUserSettingsStore _userSettings;
    private readonly ILogger<MaintenancePane> _logger;
    private readonly SettingRow _webcamRow;
    private readonly SettingRow _webcamCaptureRow;
    private readonly SettingRow _scheduledRow;
    private readonly SettingRow _restartRow;
    private readonly SettingRow _updateRow;
    private readonly SettingRow _cleanDataRow;
    /// <summary>
    /// Optional; when null the cleanup row reports the service as unavailable instead of running
    /// anything.
    /// </summary>
    private readonly RetentionService? _retentionService;

    /// <summary>Initializes a new instance of the <see cref="MaintenancePane"/> class.</summary>
    public MaintenancePane(
        IThemeProvider theme,
        Func<WebcamPreviewOverlay> webcamFactory,
        Func<ScheduledRestartOverlay> scheduledFactory,
        AutoUpdateService updateService,
        IUpdateInstaller updateInstaller,
        IWebcamCaptureToggle webcamCaptureToggle,
        IUserSettingsStore userSettings,
        ILogger<MaintenancePane> logger,
        RetentionService? retentionService = null)
    {
        _theme = theme;
        _webcamFactory = webcamFactory;
        _scheduledFactory = scheduledFactory;
        _updateService = updateService;
        _updateInstaller = updateInstaller;
        _webcamCaptureToggle = webcamCaptureToggle;
        _userSettings = userSettings;
        _logger = logger;
        _retentionService = retentionService;

        BackColor = theme.Colors.Background;
        Padding = new Padding(24);

        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = theme.Colors.Background,
        };

        flow.Controls.Add(BuildTitle("Maintenance"));

        // Webcam preview
        _webcamRow = new SettingRow(theme,
            labelText: "Webcam",
            helperText: "Open a live preview of the kiosk webcam. Use the Reset button inside the preview if " +
                        "the camera is frozen or mis-oriented.",
            actionText: "Open preview",
            sensitive: false);
        _webcamRow.SetValue("Ready");
        _webcamRow.ActionClicked += OnOpenWebcam;
        flow.Controls.Add(_webcamRow);

        // Webcam capture switch. Sits next to the one-shot preview control because both are
        // webcam controls, but is a persistent switch rather than an on-demand overlay.
        _webcamCaptureRow = new SettingRow(theme,
            labelText: "Webcam capture on scan",
            helperText: "When enabled, every scan records a live kiosk-camera photo (webcam.jpg) alongside the " +
                        "ID images for staff to visually verify the guest. Disable for handheld-only kiosks or " +
                        "sites that do not want a webcam photo stored.",
            actionText: _webcamCaptureToggle.IsEnabled ? "Disable" : "Enable",
            sensitive: false);
        // The initial text comes from the toggle's state at construction; later changes arrive
        // through OnWebcamCaptureChanged.
        _webcamCaptureRow.SetValue(_webcamCaptureToggle.IsEnabled ? "Enabled" : "Disabled");
        _webcamCaptureRow.ActionClicked += OnToggleWebcamCapture;
        _webcamCaptureToggle.EnabledChanged += OnWebcamCaptureChanged;
        flow.Controls.Add(_webcamCaptureRow);

        // Clean data now — runs the retention cleanup on demand with a 5-minute timeout.
        _cleanDataRow = new SettingRow(theme,
            labelText: "Clean retention now",
            helperText: "Runs the same retention cleanup the scheduler triggers on a timer: deletes uploaded " +
                        "sessions past the retention window, ages out staging folders, and trims the local " +
                        "profile cache.",
            actionText: "Run cleanup",
            sensitive: false);
        _cleanDataRow.ActionClicked += OnCleanDataNowClicked;
        flow.Controls.Add(_cleanDataRow);

        // Scheduled restart
        _scheduledRow = new SettingRow(theme,
            labelText: "Scheduled restart",
            helperText: "Time of day the kiosk restarts automatically to flush memory and apply pending updates.",
            actionText: "Change time...",
            sensitive: false);
        // A null stored time is shown as UserSettings.DefaultScheduledRestartTime, formatted as
        // HH:mm.
        _scheduledRow.SetValue(FormatScheduledRestart(_userSettings.Load().ScheduledRestartTime));
        _scheduledRow.ActionClicked += OnChangeScheduled;
        flow.Controls.Add(_scheduledRow);

        // Restart now
        _restartRow = new SettingRow(theme,
            labelText: "Restart kiosk now",
            helperText: "Triggers a 30-second countdown overlay. Operator or staff can cancel before the " +
                        "countdown completes.",
            actionText: "Restart...",
            sensitive: false);
        // With no subscriber, the null-conditional makes this click do nothing.
        _restartRow.ActionClicked += (_, _) => RestartNowRequested?.Invoke(this, EventArgs.Empty);
        flow.Controls.Add(_restartRow);

        // Check update
        _updateRow = new SettingRow(theme,
            labelText: "Software update",
            helperText: $"Current version: {AutoUpdateService.GetCurrentVersion()}. " +
                        "Check for updates to pull the newest Edge build from the update server.",
            actionText: "Check for update",
            sensitive: false);
        _updateRow.ActionClicked += OnCheckUpdate;
        flow.Controls.Add(_updateRow);

        Controls.Add(flow);
    }

    /// <inheritdoc />
    public override SettingsCategory Category => SettingsCategory.Maintenance;

    /// <inheritdoc />
    public override string Title => "Maintenance";

    /// <inheritdoc />
    public override string Icon => "⚙";

    /// <inheritdoc />
    public override bool IsSensitive => true;

    /// <summary>
    /// Raised when the operator clicks "Restart..." — the host
    /// must close the settings overlay and trigger the kiosk restart flow.
    /// </summary>
    public event EventHandler? RestartNowRequested;

    private Label BuildTitle(string text) => new()
    {
        Text = text,
        Font = new Font(_theme.FontFamily, _theme.FontSizeTitle, FontStyle.Bold),
        ForeColor = _theme.Colors.TextPrimary,
        AutoSize = true,
        Margin = new Padding(0, 0, 0, 16),
    };

    private void OnToggleWebcamCapture(object? sender, EventArgs e)
    {
        // The row's status text follows the value through the toggle's EnabledChanged event.
        try
        {
            // Only persists the inverted value; on success this method writes no row text and
            // relies on the EnabledChanged handler for that.
            _webcamCaptureToggle.SetEnabled(!_webcamCaptureToggle.IsEnabled);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Webcam capture toggle failed");
            _webcamCaptureRow.SetStatus("Failed to save", sensitive: true);
        }
    }

    private void OnWebcamCaptureChanged(object? sender, bool enabled)
    {
        // Unsubscribed in Dispose. Marshal to the UI thread in case the toggle fires elsewhere.
        if (IsDisposed) return;
        // If the toggle raises the event off the UI thread, the call is re-posted through
        // BeginInvoke and re-enters this method on the UI thread, where the IsDisposed check runs
        // again.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => OnWebcamCaptureChanged(sender, enabled)));
            return;
        }
        // Example: enabled true sets value "Enabled", status "Capture on every scan" and button
        // "Disable"; false sets "Disabled", "Capture disabled" and "Enable".
        _webcamCaptureRow.SetValue(enabled ? "Enabled" : "Disabled");
        _webcamCaptureRow.SetStatus(enabled ? "Capture on every scan" : "Capture disabled", sensitive: false);
        _webcamCaptureRow.SetActionText(enabled ? "Disable" : "Enable");
    }

    /// <summary>
    /// Exceptions from the cleanup are caught below because an async void handler has no caller to
    /// observe them.
    /// </summary>
    private async void OnCleanDataNowClicked(object? sender, EventArgs e)
    {
        // Falls through gracefully if the service is not available.
        if (_retentionService is null)
        {
            _logger.LogWarning("Clean Data Now clicked but RetentionService is not registered");
            _cleanDataRow.SetStatus("Retention service unavailable", sensitive: true);
            return;
        }

        // Disabled for the length of the run and re-enabled in the finally block whatever the
        // outcome.
        _cleanDataRow.SetActionEnabled(false);
        _cleanDataRow.SetStatus("Cleaning...", sensitive: false);
        try
        {
            // 5-minute CancellationToken: upper bound on how long the cleanup may run.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            // ConfigureAwait(true) resumes on the UI thread for the row updates. Example: 0
            // deleted shows "No expired records to delete", 3 shows "Deleted 3 expired record(s)".
            var deleted = await _retentionService.RunOnceAsync(cts.Token, true).ConfigureAwait(true);
            _cleanDataRow.SetStatus(
                deleted == 0 ? "No expired records to delete" : $"Deleted {deleted} expired record(s)",
                sensitive: false);
        }
        catch (OperationCanceledException)
        {
            // Reached when cancellation surfaces as OperationCanceledException, which also covers
            // TaskCanceledException, such as when the 5-minute token fires.
            _logger.LogWarning("Clean Data Now timed out after 5 minutes");
            _cleanDataRow.SetStatus("Cleanup timed out", sensitive: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Clean Data Now threw");
            _cleanDataRow.SetStatus("Cleanup failed — see diagnostics log", sensitive: true);
        }
        finally
        {
            // Runs after success, timeout or failure; the early unavailable return above never
            // disabled the button, so it skips this.
            _cleanDataRow.SetActionEnabled(true);
        }
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detaches so the toggle no longer calls into this pane once it is disposed.
            _webcamCaptureToggle.EnabledChanged -= OnWebcamCaptureChanged;
        }
        base.Dispose(disposing);
    }

    private void OnOpenWebcam(object? sender, EventArgs e)
    {
        try
        {
            // ShowDialog blocks this handler until the preview closes; the using declaration then
            // disposes the overlay.
            using var overlay = _webcamFactory();
            overlay.ShowDialog();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Webcam preview threw");
            _webcamRow.SetStatus("Failed to open preview", sensitive: true);
        }
    }

    private void OnChangeScheduled(object? sender, EventArgs e)
    {
        try
        {
            using var overlay = _scheduledFactory();
            // Cancel or any other non-OK result leaves the stored time unchanged.
            if (overlay.ShowDialog() != DialogResult.OK) return;

            // TimeOnly throws for an hour outside 0–23 or a minute outside 0–59; that, or a store
            // failure, is caught below and shown as "Failed to open picker".
            var newTime = new TimeOnly(overlay.SelectedHour, overlay.SelectedMinute);
            var settings = _userSettings.Load();
            // Copies the loaded record and replaces only ScheduledRestartTime, so other settings
            // are kept.
            _userSettings.Save(settings with { ScheduledRestartTime = newTime });
            _scheduledRow.SetValue(FormatScheduledRestart(newTime));
            _scheduledRow.SetStatus("Saved", sensitive: false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Scheduled restart picker threw");
            _scheduledRow.SetStatus("Failed to open picker", sensitive: true);
        }
    }

    /// <summary>
    /// Example: 7:05 formats as "07:05" and null shows the default time; invariant culture fixes
    /// the ':' time separator regardless of the machine locale.
    /// </summary>
    private static string FormatScheduledRestart(TimeOnly? time)
        => (time ?? UserSettings.DefaultScheduledRestartTime).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    private async void OnCheckUpdate(object? sender, EventArgs e)
    {
        // Re-enabled on a failed check, when already up to date, when the install returns false,
        // or on an exception; after a successful install it stays disabled.
        _updateRow.SetActionEnabled(false);
        _updateRow.SetStatus("Checking...", sensitive: false);
        try
        {
            // ConfigureAwait(true) keeps the continuations on the UI thread, which the row
            // updates below require.
            var result = await _updateService.CheckEdgeUpdateAsync(default).ConfigureAwait(true);
            // The pane may have been disposed while awaiting; in that case its rows are left
            // untouched.
            if (IsDisposed) return;
            if (!result.CheckSucceeded)
            {
                // Shows the service's error message when one is given, otherwise a generic text.
                _updateRow.SetStatus(result.ErrorMessage ?? "Check failed", sensitive: true);
                _updateRow.SetActionEnabled(true);
                return;
            }
            if (!result.UpdateAvailable)
            {
                _updateRow.SetStatus($"Up to date ({result.CurrentVersion})", sensitive: false);
                _updateRow.SetActionEnabled(true);
                return;
            }

            _updateRow.SetStatus($"Update available: v{result.LatestVersion}", sensitive: false);
            // InstallAsync receives the whole check result; a true return leaves the status at
            // "Update available" and the button disabled.
            var installed = await _updateInstaller.InstallAsync(result, result.Forced, default, false).ConfigureAwait(true);
            if (IsDisposed) return;

            // When install fails or is postponed, restore the button so the operator can
            // re-check later.
            if (!installed)
            {
                _updateRow.SetStatus("Update postponed — will re-offer on next check.", sensitive: false);
                _updateRow.SetActionEnabled(true);
            }
        }
        catch (Exception ex)
        {
            // Logged before the IsDisposed check so the failure is recorded even when the pane is
            // already gone.
            _logger.LogWarning(ex, "Update check threw");
            if (IsDisposed) return;
            _updateRow.SetStatus("Check failed", sensitive: true);
            _updateRow.SetActionEnabled(true);
        }
    }
}
