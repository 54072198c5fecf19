/*
 * Shows one settings pane in a resizable dialog and connects the pane's request events (reveal
 * password, change PIN, change serial, restart, exit) to handlers that audit the request, gate it
 * behind an admin PIN where needed, and then call the cloud opener, activation service, restart
 * path or shell navigator. If the pane is marked sensitive, OnDialogLoad adds it only after the
 * PIN gate passes, and closes the dialog otherwise. Each PIN prompt, alert and confirm runs in its
 * own modal host Form from CreateThemedModalHost, and TaskCompletionSource turns the result into a
 * task. Pane events are wired in the constructor and unwired in Dispose. Missing optional
 * dependencies fall back to simpler paths.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Security;
using QuaroTro.Bridge.Edge.Forms;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Navigation;
using QuaroTro.Bridge.Edge.Overlays;
using QuaroTro.Bridge.Edge.Theme;
using QuaroTro.Bridge.Edge.Views.Settings.Panes;

namespace QuaroTro.Bridge.Edge.Views.Settings;

public sealed class SettingsPaneDialog : Form
{
    /// <summary>
    /// Attribute id that ApplyDarkTitleBar passes to DwmSetWindowAttribute.
    /// </summary>
    private const uint DwmwaUseImmersiveDarkMode = 20u;

    /// <summary>
    /// Native DWM call. The value is passed by reference together with its size in bytes, and the
    /// HRESULT comes back as an int.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute", SetLastError = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, uint attr, ref int attrValue, int attrSize);

    /// <summary>
    /// Events on this pane are wired from construction, but the pane is not added to Controls until
    /// OnDialogLoad has passed the PIN gate.
    /// </summary>
    private readonly SettingsPane _pane;
    private readonly IThemeProvider _theme;
    private readonly IAdminPinService _adminPin;
    private readonly IUserSettingsStore _settingsStore;
    private readonly AuditService _auditService;
    private readonly IShellNavigator _navigator;
    private readonly ILogger<SettingsPaneDialog> _logger;
    /// <summary>
    /// Each nullable dependency is optional. Every handler that uses one checks it for null and
    /// takes a fallback path instead.
    /// </summary>
    private readonly Func<RestartCountdownOverlay>? _restartOverlayFactory;
    private readonly ActivationService? _activationService;
    private readonly IAdminPinBypass? _pinBypass;
    private readonly Func<ITrayMenuActions>? _trayActionsFactory;
    private readonly IUiScale? _uiScale;
    private readonly CloudSettingsOpener? _cloudSettingsOpener;

    /// <summary>
    /// The first seven arguments are required and throw ArgumentNullException when null. The last
    /// six default to null and only change which fallback paths run.
    /// </summary>
    public SettingsPaneDialog(
        SettingsPane pane,
        IThemeProvider theme,
        IAdminPinService adminPin,
        IUserSettingsStore settingsStore,
        AuditService auditService,
        IShellNavigator navigator,
        ILogger<SettingsPaneDialog> logger,
        Func<RestartCountdownOverlay>? restartOverlayFactory = null,
        ActivationService? activationService = null,
        IAdminPinBypass? pinBypass = null,
        Func<ITrayMenuActions>? trayActionsFactory = null,
        IUiScale? uiScale = null,
        CloudSettingsOpener? cloudSettingsOpener = null)
    {
        _pane = pane ?? throw new ArgumentNullException(nameof(pane));
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        _adminPin = adminPin ?? throw new ArgumentNullException(nameof(adminPin));
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        _auditService = auditService ?? throw new ArgumentNullException(nameof(auditService));
        _navigator = navigator ?? throw new ArgumentNullException(nameof(navigator));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _restartOverlayFactory = restartOverlayFactory;
        _activationService = activationService;
        _pinBypass = pinBypass;
        _trayActionsFactory = trayActionsFactory;
        _uiScale = uiScale;
        _cloudSettingsOpener = cloudSettingsOpener;

        Text = pane.Title;
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = true;
        ShowInTaskbar = false;
        // Sizes are given in base units and scaled only when an IUiScale is supplied. Without one,
        // the client area is 820x640 and the minimum size is 520x380.
        ClientSize = uiScale?.Scale(new Size(820, 640)) ?? new Size(820, 640);
        MinimumSize = uiScale?.Scale(new Size(520, 380)) ?? new Size(520, 380);
        BackColor = theme.Colors.Background;
        Font = new Font(theme.FontFamily, theme.FontSizeNormal);
        // KeyPreview lets the form's KeyDown handler see Escape even when a control inside the
        // pane has focus.
        KeyPreview = true;

        // The title label is docked to the top. UseMnemonic is off so an ampersand in a pane title
        // is drawn literally and not taken as an access key.
        var header = new Label
        {
            Text = pane.Title,
            Font = new Font(theme.FontFamily, theme.FontSizeTitle, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            Dock = DockStyle.Top,
            Height = 56,
            Padding = new Padding(24, 16, 0, 8),
            BackColor = theme.Colors.Background,
            UseMnemonic = false
        };
        Controls.Add(header);

        // Wiring here means the handlers exist before the pane can raise anything. Dispose removes
        // the same subscriptions.
        WireUpPaneEvents();

        Load += OnDialogLoad;
        // Escape closes the dialog from any focused child, because KeyPreview is on. Marking the
        // key handled stops it reaching that child.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                Close();
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// An async void event handler: every exception is caught so none reaches the message loop, and
    /// any failure closes the dialog. ConfigureAwait(true) keeps the code after the PIN await on
    /// the UI thread, where Controls.Add must run.
    /// </summary>
    private async void OnDialogLoad(object? sender, EventArgs e)
    {
        try
        {
            // The gate applies only when the pane is marked sensitive and the stored flag asks for
            // it. A failed read of the flag also counts as asking for it.
            if (_pane.IsSensitive && RequiresPinGate())
            {
                var verified = await PromptForAdminPinAsync($"Open {_pane.Title}").ConfigureAwait(true);
                if (!verified)
                {
                    // Both outcomes of the gate are audited with the pane category as detail. On a
                    // refusal the dialog closes before the pane is ever added.
                    _logger.LogInformation("PIN gate refused for settings pane {Category}", _pane.Category);
                    _auditService.Log(new AuditEntry(
                        EventType: "settings_pin_gate_denied",
                        SessionId: null,
                        Detail: _pane.Category.ToString(),
                        UserContext: null,
                        TimestampUtc: DateTime.UtcNow));
                    Close();
                    return;
                }

                _auditService.Log(new AuditEntry(
                    EventType: "settings_pin_gate_granted",
                    SessionId: null,
                    Detail: _pane.Category.ToString(),
                    UserContext: null,
                    TimestampUtc: DateTime.UtcNow));
            }

            // The dialog can be disposed while the PIN prompt was awaited. In that case the pane
            // is not added.
            if (!IsDisposed)
            {
                _pane.Dock = DockStyle.Fill;
                Controls.Add(_pane);
                // Scaling is applied after the pane has a parent. BringToFront then moves the pane
                // to index 0, so it docks last and fills the space left under the top-docked
                // header.
                _uiScale?.ApplyTo(_pane);
                _pane.BringToFront();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SettingsPaneDialog Load handler threw");
            Close();
        }
    }

    /// <summary>
    /// Reads the gate flag from the settings store on every call. If the read throws, it returns
    /// true, so a failing store still gates sensitive panes.
    /// </summary>
    private bool RequiresPinGate()
    {
        try
        {
            return _settingsStore.Load().PinGateSensitiveSettings;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read PIN-gate flag; defaulting to ON");
            return true;
        }
    }

    /// <summary>
    /// Matches on the pane's runtime type and takes only the first matching case. Any other pane
    /// type gets no handlers.
    /// </summary>
    private void WireUpPaneEvents()
    {
        switch (_pane)
        {
            case NetworkPane network:
                network.RevealPasswordRequested += OnRevealPasswordRequested;
                break;

            case SecurityPane security:
                security.ChangePinRequested += OnChangePinRequested;
                security.ChangeSerialKeyRequested += OnChangeSerialKeyRequested;
                break;

            case MaintenancePane maintenance:
                maintenance.RestartNowRequested += OnRestartNowRequested;
                break;

            case SystemPane system:
                system.ExitRequested += OnSystemExitRequested;
                break;
        }
    }

    /// <summary>
    /// Must mirror WireUpPaneEvents exactly, so that every subscription made there is removed here.
    /// </summary>
    private void UnwirePaneEvents()
    {
        switch (_pane)
        {
            case NetworkPane network:
                network.RevealPasswordRequested -= OnRevealPasswordRequested;
                break;

            case SecurityPane security:
                security.ChangePinRequested -= OnChangePinRequested;
                security.ChangeSerialKeyRequested -= OnChangeSerialKeyRequested;
                break;

            case MaintenancePane maintenance:
                maintenance.RestartNowRequested -= OnRestartNowRequested;
                break;

            case SystemPane system:
                system.ExitRequested -= OnSystemExitRequested;
                break;
        }
    }

    /// <summary>
    /// The operator's System &gt; Quit control. Hands the request straight to
    /// the shell navigator's exit path. No PIN gate, no countdown.
    /// </summary>
    private void OnSystemExitRequested(object? sender, EventArgs e)
    {
        _logger.LogInformation("Operator-initiated exit requested from Settings dialog (System pane)");
        // The string is the reason tag handed to the navigator's exit path.
        _navigator.RequestExit("settings_system");
    }

    /// <summary>
    /// The pane waits for Grant or Deny on the event args. Every path ends in one of the two, and
    /// an exception during the prompt or verification leads to Deny.
    /// </summary>
    private async void OnRevealPasswordRequested(object? sender, RevealPasswordEventArgs e)
    {
        try
        {
            var verified = await PromptForAdminPinAsync("Reveal cloud portal password").ConfigureAwait(true);
            if (verified)
            {
                e.Grant();
            }
            else
            {
                e.Deny();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reveal-password gate threw");
            e.Deny();
        }
    }

    /// <summary>
    /// Change-PIN flow: opens the cloud portal's settings through
    /// <see cref="CloudSettingsOpener"/>, asking for the current supervisor PIN
    /// on the device when the opener needs it, then reports the outcome back
    /// to the Security pane.
    /// </summary>
    private async void OnChangePinRequested(object? sender, EventArgs e)
    {
        // Without an opener, the Security pane is told the change did not happen, with no status
        // message, and nothing is prompted.
        if (_cloudSettingsOpener is null)
        {
            _logger.LogWarning("Change-PIN requested but CloudSettingsOpener is not registered");
            if (_pane is SecurityPane noOpenerPane)
            {
                noOpenerPane.NotifyPinChanged(false, null);
            }
            return;
        }

        var opened = false;
        string? statusMessage = null;
        try
        {
            // OpenAsync receives two callbacks: one to prompt for the PIN and one to show alerts.
            // The prompt ignores its token and returns the entered text, which is null when
            // cancelled, and never asks to remember it for the session.
            var result = await _cloudSettingsOpener
                .OpenAsync(
                    pinPromptAsync: async ct =>
                    {
                        var entered = await PromptForPinTextAsync("Enter supervisor PIN").ConfigureAwait(true);
                        return new PortalPinPromptResult(entered, RememberForSession: false);
                    },
                    showAlertAsync: async (title, body) =>
                    {
                        // Yielding makes the callback hand an unfinished task back to OpenAsync
                        // first. The blocking modal alert then runs later as a continuation on the
                        // UI thread.
                        await Task.Yield();
                        // The alert title chooses the icon: "Access Denied" gives Error,
                        // "Cancelled" gives Info, and any other title gives Warning.
                        var icon = title switch
                        {
                            "Access Denied" => AlertOverlay.AlertIcon.Error,
                            "Cancelled" => AlertOverlay.AlertIcon.Info,
                            _ => AlertOverlay.AlertIcon.Warning,
                        };
                        ShowPinAlert(title, body, icon);
                    },
                    CancellationToken.None)
                .ConfigureAwait(true);

            // OpenedAutoLogin, OpenedDashboardFallback and OpenedTenantRootFallback all report success to the pane. A status message
            // is set only for Aborted; other outcomes report false with no message.
            opened = result.Outcome is PortalOpenOutcome.OpenedAutoLogin or PortalOpenOutcome.OpenedDashboardFallback or PortalOpenOutcome.OpenedTenantRootFallback;
            // An Aborted outcome is the only one that gets a status message. Other failed outcomes
            // report false with no message.
            if (!opened && result.Outcome == PortalOpenOutcome.Aborted)
            {
                statusMessage = "Couldn't open cloud settings";
            }

            _logger.LogInformation("Change-PIN cloud settings flow completed: outcome={Outcome}", result.Outcome);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Change-PIN cloud settings flow threw");
            statusMessage = "Couldn't open cloud settings";
        }
        finally
        {
            // Runs in finally so the Security pane is notified once even after an exception. In
            // that case opened is still false and the status message has been set.
            if (_pane is SecurityPane security)
            {
                security.NotifyPinChanged(opened, statusMessage);
            }
        }
    }

    /// <summary>
    /// The request is audited before any branch, so every path records it.
    /// </summary>
    private void OnRestartNowRequested(object? sender, EventArgs e)
    {
        _logger.LogInformation("Operator-initiated restart requested from Settings dialog");
        _auditService.Log(new AuditEntry(
            EventType: "operator_restart_requested",
            SessionId: null,
            Detail: "from Settings > Maintenance",
            UserContext: null,
            TimestampUtc: DateTime.UtcNow));

        // Without an overlay factory there is no countdown, and the restart starts at once.
        if (_restartOverlayFactory is null)
        {
            _logger.LogWarning("RestartCountdownOverlay factory not registered; restarting immediately");
            TryRestartApplication();
            return;
        }

        try
        {
            var overlay = _restartOverlayFactory();
            overlay.Configure("QuaroTro Bridge will restart in:", "Cancel");

            // Both the Restart-now button and the end of the countdown can fire. This flag,
            // captured by FireRestart, lets only the first one close the overlay and restart.
            var restartFired = false;
            void FireRestart()
            {
                if (restartFired) return;
                restartFired = true;
                // Close the overlay first so the operator sees the countdown finish
                // before the screen tears down.
                try
                {
                    overlay.CloseFromAnyThread();
                }
                catch (Exception closeEx)
                {
                    _logger.LogWarning(closeEx, "RestartCountdownOverlay close threw");
                }
                TryRestartApplication();
            }

            overlay.RestartNowRequested += (_, _) => FireRestart();
            overlay.CountdownElapsed += (_, _) => FireRestart();
            // Delay closes the overlay without restarting, so restartFired stays false and no
            // restart happens.
            overlay.DelayRequested += (_, _) =>
            {
                _logger.LogInformation("Operator cancelled restart countdown from Settings");
                overlay.CloseFromAnyThread();
            };

            // Show is modeless, so this handler returns while the countdown runs. The restart then
            // happens from the overlay's events.
            overlay.Show();
        }
        catch (Exception ex)
        {
            // If creating, configuring or showing the overlay throws, the restart starts
            // immediately with no countdown.
            _logger.LogError(ex, "Failed to show RestartCountdownOverlay");
            TryRestartApplication();
        }
    }

    /// <summary>
    /// Relaunches the host after an operator-initiated restart. Prefers the shared
    /// <see cref="ITrayMenuActions.RestartApplication"/> path so the operator drives
    /// the same relaunch as the tray menu's Restart; falls back to
    /// <c>Application.Restart()</c> when no tray actions are registered.
    /// </summary>
    private void TryRestartApplication()
    {
        // The factory is resolved again on each restart rather than cached. Each branch writes its
        // audit entry before starting the relaunch.
        var trayActions = TryResolveTrayActions();
        if (trayActions is not null)
        {
            _auditService.Log(new AuditEntry(
                EventType: "operator_restart_firing",
                SessionId: null,
                Detail: "RestartCountdownOverlay resolved; invoking relay restart",
                UserContext: null,
                TimestampUtc: DateTime.UtcNow));
            trayActions.RestartApplication();
            return;
        }

        try
        {
            _logger.LogWarning("ITrayMenuActions not available — falling back to Application.Restart()");
            _auditService.Log(new AuditEntry(
                EventType: "operator_restart_firing",
                SessionId: null,
                Detail: "RestartCountdownOverlay resolved; invoking Application.Restart (fallback)",
                UserContext: null,
                TimestampUtc: DateTime.UtcNow));
            // The WinForms Application.Restart shuts the application down and starts a new
            // instance. Any exception is only logged.
            System.Windows.Forms.Application.Restart();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Application.Restart threw");
        }
    }

    /// <summary>
    /// Resolves <see cref="ITrayMenuActions"/> through the factory passed at
    /// construction time. Returns null when none was wired or the factory threw.
    /// </summary>
    private ITrayMenuActions? TryResolveTrayActions()
    {
        // A null factory means no tray actions were wired, which sends the caller to the
        // Application.Restart fallback.
        if (_trayActionsFactory is null)
        {
            return null;
        }

        try
        {
            return _trayActionsFactory();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ITrayMenuActions factory threw during operator restart — falling back to Application.Restart");
            return null;
        }
    }

    /// <summary>
    /// Change-serial flow: gate behind the admin PIN, confirm intent, then
    /// clear the activation state and restart so a new serial can be entered.
    /// </summary>
    private async void OnChangeSerialKeyRequested(object? sender, EventArgs e)
    {
        // The request is audited before the PIN prompt, so cancelled and denied attempts are
        // recorded too.
        _auditService.Log(new AuditEntry(
            EventType: "operator_change_serial_requested",
            SessionId: null,
            Detail: "Settings > Security > Change serial key",
            UserContext: null,
            TimestampUtc: DateTime.UtcNow));

        try
        {
            // PromptForAdminPinAsync already shows its own alert for a wrong PIN or an unreachable
            // server. A cancel shows no alert.
            var verified = await PromptForAdminPinAsync("Enter admin PIN to change the serial key").ConfigureAwait(true);
            if (!verified)
            {
                _logger.LogInformation("Change-serial aborted at PIN gate");
                _auditService.Log(new AuditEntry(
                    EventType: "operator_change_serial_denied",
                    SessionId: null,
                    Detail: "pin_rejected_or_cancelled",
                    UserContext: null,
                    TimestampUtc: DateTime.UtcNow));
                return;
            }

            // These are the result tags for the confirm buttons. Only the right-hand "yes"
            // continues; "no", or a dialog closed without a choice (null), returns silently.
            const string leftResult = "no";
            const string rightResult = "yes";

            var confirm = await ShowThemedConfirmAsync(
                title: "Change serial key",
                message: "Changing the serial key wipes the activated tenant credentials on this kiosk. The application will close so you can re-launch and enter a new serial. Continue?",
                icon: AlertOverlay.AlertIcon.Warning,
                leftLabel: "No",
                leftColor: _theme.Colors.Surface,
                leftResult: leftResult,
                rightLabel: "Yes",
                rightColor: _theme.Colors.AccentPrimary,
                rightResult: rightResult).ConfigureAwait(true);

            // Ordinal comparison: the tag has to match "yes" exactly.
            if (!string.Equals(confirm, rightResult, StringComparison.Ordinal))
            {
                return;
            }

            // With no activation service, the flow goes on to restart without clearing anything.
            if (_activationService is null)
            {
                _logger.LogWarning("ActivationService not registered; restarting without clearing credentials (legacy test harness path)");
            }
            else
            {
                // If clearing fails, the exception message is audited, an error alert is shown,
                // and the method returns without restarting.
                try
                {
                    _activationService.ClearState();
                    _auditService.Log(new AuditEntry(
                        EventType: "operator_change_serial_cleared",
                        SessionId: null,
                        Detail: "Activation state wiped; restart required",
                        UserContext: null,
                        TimestampUtc: DateTime.UtcNow));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "ActivationService.ClearState threw");
                    _auditService.Log(new AuditEntry(
                        EventType: "operator_change_serial_clear_failed",
                        SessionId: null,
                        Detail: ex.Message,
                        UserContext: null,
                        TimestampUtc: DateTime.UtcNow));
                    ShowPinAlert(
                        "Change serial key",
                        "Failed to clear activation state. See logs. The app will not restart.",
                        AlertOverlay.AlertIcon.Error);
                    return;
                }
            }

            _logger.LogInformation("Operator confirmed serial-key change; closing for relaunch");
            // Reached only after the PIN passed, the operator confirmed, and clearing either
            // succeeded or was skipped.
            TryRestartApplication();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Change-serial flow threw");
        }
    }

    /// <summary>
    /// Returns true only for a verified match or a tenant without a PIN. A null or empty entry
    /// returns false without contacting the service. A thrown exception is treated as Unreachable
    /// and shows a Server Unavailable warning. Any other verification result shows Access Denied.
    /// Both of those return false.
    /// </summary>
    private async Task<bool> PromptForAdminPinAsync(string reason)
    {
        var entered = await PromptForPinTextAsync(reason).ConfigureAwait(true);
        // A cancelled prompt gives null and an empty submission gives an empty string. Both stop
        // here with no alert.
        if (string.IsNullOrEmpty(entered))
        {
            return false;
        }

        // When the tenant has no PIN configured, the gate passes.
        PinVerificationResult result;
        try
        {
            // When no PIN is configured, any non-empty entry passes without being compared.
            if (!await _adminPin.HasPinAsync(CancellationToken.None).ConfigureAwait(true))
            {
                _logger.LogInformation("PIN gate bypassed: tenant has not configured a PIN");
                return true;
            }

            result = await _adminPin.VerifyPinAsync(entered, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PIN verification threw for reason={Reason}", reason);
            // Treating an exception as Unreachable means the operator sees the server-unavailable
            // message instead of Access Denied.
            result = PinVerificationResult.Unreachable;
        }

        if (result == PinVerificationResult.Match)
        {
            return true;
        }

        if (result == PinVerificationResult.Unreachable)
        {
            _logger.LogWarning("PIN verification unreachable for reason={Reason}", reason);
            ShowPinAlert(
                "Server Unavailable",
                "Could not reach the server to verify your PIN. Please check your internet connection and try again.",
                AlertOverlay.AlertIcon.Warning);
            return false;
        }

        // Reached for any result other than Match or Unreachable.
        _logger.LogInformation("PIN verification rejected for reason={Reason}", reason);
        ShowPinAlert(
            "Access Denied",
            "The PIN you entered is not correct. Please try again.",
            AlertOverlay.AlertIcon.Error);
        return false;
    }

    /// <summary>
    /// Off the UI thread, the alert is posted with BeginInvoke and this method returns before it
    /// appears. On the UI thread, the call blocks until the modal alert is closed. Exceptions on
    /// either path are logged and not rethrown.
    /// </summary>
    private void ShowPinAlert(string title, string body, AlertOverlay.AlertIcon icon)
    {
        try
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(ShowAlert));
            }
            else
            {
                ShowAlert();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Settings dialog alert outer threw title={Title}", title);
        }

        void ShowAlert()
        {
            try
            {
                var overlay = new AlertOverlay(_theme);
                overlay.ShowAlert(title, body, icon);

                // Host the overlay in its own pre-themed modal dialog so the
                // dark title bar is applied as soon as the host's handle is created.
                using var host = CreateThemedModalHost(title, overlay);
                // Making this dialog the owner centres the host over it and keeps it modal to it.
                // The using disposes the host once ShowDialog returns.
                host.ShowDialog(this);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Settings dialog alert threw title={Title}", title);
            }
        }
    }

    /// <summary>
    /// Two-button confirm modal that returns the <c>Result</c> tag of the
    /// button the operator clicked, or null if the dialog closed without one.
    /// </summary>
    private Task<string?> ShowThemedConfirmAsync(
        string title,
        string message,
        AlertOverlay.AlertIcon icon,
        string leftLabel,
        Color leftColor,
        string leftResult,
        string rightLabel,
        Color rightColor,
        string rightResult)
    {
        // RunContinuationsAsynchronously keeps code that awaits this task from running inline
        // inside TrySetResult.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Off the UI thread, the confirm is posted, and the returned task completes only after the
        // operator closes it. On the UI thread, RunConfirm blocks modally and the task is already
        // complete when it is returned.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => tcs.TrySetResult(RunConfirm())));
        }
        else
        {
            tcs.TrySetResult(RunConfirm());
        }

        return tcs.Task;

        string? RunConfirm()
        {
            try
            {
                var overlay = new AlertOverlay(_theme);
                // The action task is created before the host is shown. It completes when the
                // operator clicks one of the two buttons.
                var resultTask = overlay.ShowWithActionsAsync(
                    title, message,
                    icon,
                    leftLabel, leftColor, leftResult,
                    rightLabel, rightColor, rightResult,
                    false,
                    CancellationToken.None);

                using var host = CreateThemedModalHost(title, overlay);

                // Close the host once the operator has chosen, so ShowDialog returns.
                _ = resultTask.ContinueWith(_ =>
                {
                    // This continuation runs on the thread pool, so closing the host is marshalled
                    // to the host's thread. The close is skipped when the host has no handle.
                    if (host.IsHandleCreated)
                    {
                        host.BeginInvoke(new Action(() => host.Close()));
                    }
                }, TaskScheduler.Default);

                host.ShowDialog(this);
                // If the host was closed another way, such as the caption close button, the task
                // is still incomplete and the result is null.
                return resultTask.IsCompleted ? resultTask.Result : null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Themed confirm dialog threw title={Title}", title);
                return null;
            }
        }
    }

    /// <summary>
    /// Builds a modal <see cref="Form"/> host for a themed dialog UI control.
    /// The host subscribes to <see cref="HandleCreated"/> so the DWMWA_USE_IMMERSIVE_DARK_MODE
    /// attribute is applied as soon as the Form's native window exists. The host
    /// Form's BackColor is set to the active theme's Background so the client area
    /// blends with the themed control on first paint.
    /// </summary>
    private Form CreateThemedModalHost(string title, UserControl overlay)
    {
        // The host's client area starts at the overlay's MinimumSize, and the overlay is docked to
        // fill it.
        var host = new Form
        {
            Text = title,
            // FixedDialog so the host gets a real caption bar.
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = overlay.MinimumSize,
            BackColor = _theme.Colors.Background,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false
        };
        overlay.Dock = DockStyle.Fill;
        host.Controls.Add(overlay);

        // Only dark themes subscribe. Light themes keep the system title bar.
        if (_theme.IsDark)
        {
            host.HandleCreated += (_, _) => ApplyDarkTitleBar(host);
        }

        return host;
    }

    /// <summary>
    /// Does nothing when the form has no native handle yet. The HandleCreated hooks call it again
    /// once one exists.
    /// </summary>
    private static void ApplyDarkTitleBar(Form form)
    {
        if (!form.IsHandleCreated)
        {
            return;
        }

        try
        {
            // A BOOL-sized value of 1 turns the attribute on, and sizeof(int) tells DWM its size
            // in bytes.
            int dark = 1;
            // The returned HRESULT is ignored; builds without the attribute simply keep the light title bar.
            _ = DwmSetWindowAttribute(form.Handle, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int));
        }
        catch (Exception)
        {
            // Best-effort visual polish.
        }
    }

    /// <summary>
    /// Shows a themed PIN prompt hosting <see cref="PinOverlay"/> in its own
    /// pre-themed modal <see cref="Form"/>, so the dark title bar is applied at
    /// <c>HandleCreated</c>.
    /// </summary>
    private Task<string?> PromptForPinTextAsync(string prompt)
    {
        // Same UI-thread pattern as ShowThemedConfirmAsync. On the UI thread the prompt runs
        // modally and the task is returned already complete.
        var tcs = new TaskCompletionSource<string?>();

        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => tcs.TrySetResult(RunPrompt())));
        }
        else
        {
            tcs.TrySetResult(RunPrompt());
        }

        return tcs.Task;

        string? RunPrompt()
        {
            try
            {
                var overlay = new PinOverlay(_theme);
                overlay.ShowRememberCheckbox = false;
                // The subtitle is picked from the prompt text by SubtitleFor, and the remember
                // checkbox is hidden.
                overlay.ConfigureHeader(prompt, SubtitleFor(prompt));
                using var host = CreateThemedModalHost("Supervisor PIN", overlay);
                host.ClientSize = overlay.MinimumSize;

                var pinTask = overlay.GetPinAsync();

                // Close the host once the PIN task resolves so ShowDialog returns.
                _ = pinTask.ContinueWith(_ =>
                {
                    if (host.IsHandleCreated)
                    {
                        host.BeginInvoke(new Action(() => host.Close()));
                    }
                }, TaskScheduler.Default);

                host.ShowDialog(this);
                // Null when the host closed before a PIN was submitted, or when building the
                // prompt threw.
                return pinTask.IsCompleted ? pinTask.Result : null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "PIN prompt threw");
                return null;
            }
        }
    }

    /// <summary>
    /// Checks run in order and the first match wins. For example, "Confirm new PIN" hits the
    /// "Confirm" case even though it also contains "new", and "Enter supervisor PIN" matches none
    /// of them and gets the default text.
    /// </summary>
    private static string SubtitleFor(string prompt)
    {
        if (prompt.StartsWith("Confirm", StringComparison.OrdinalIgnoreCase))
        {
            return "Re-enter the new PIN to confirm.";
        }

        if (prompt.Contains("current", StringComparison.OrdinalIgnoreCase))
        {
            return "Enter the existing PIN to authorize this change.";
        }

        if (prompt.Contains("new", StringComparison.OrdinalIgnoreCase))
        {
            return "Enter the new PIN (4-20 digits).";
        }

        return "Enter the supervisor PIN to continue.";
    }

    /// <summary>
    /// Runs once the dialog is visible, after Load has had its chance to add the pane. Scaling is
    /// applied before the fit to the screen.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _uiScale?.ApplyTo(this);
        // Fit the dialog to 90% of the monitor.
        ScreenFit.Apply(this, 0.9f);
    }

    /// <summary>
    /// The main dialog gets the same dark title bar as the modal hosts, applied as soon as its
    /// handle exists.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);

        if (!_theme.IsDark)
        {
            return;
        }

        ApplyDarkTitleBar(this);
    }

    /// <summary>
    /// Removes the Load handler and the pane subscriptions so the pane holds no references back to
    /// this dialog. A pane that was never added to Controls, because the gate refused, is not
    /// disposed by base.Dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Load -= OnDialogLoad;
            UnwirePaneEvents();
        }

        base.Dispose(disposing);
    }
}
