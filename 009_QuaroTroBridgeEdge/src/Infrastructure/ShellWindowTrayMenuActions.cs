using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Sync;
using QuaroTro.Bridge.Edge.Core.Webcam;
using QuaroTro.Bridge.Edge.Forms;
using QuaroTro.Bridge.Edge.Notifications;
using QuaroTro.Bridge.Edge.Overlays;
using QuaroTro.Bridge.Edge.Theme;
using QuaroTro.Bridge.Edge.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Views.Settings;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms; // .NET 10: MessageBox, Application.Exit, Form, Label, TextBox, etc.

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Production <see cref="ITrayMenuActions"/> that drives the WinForms
/// <see cref="Forms.ShellWindow"/>.
///
/// <para>
/// Tray-menu callbacks may arrive off the UI thread; shell navigation must run on
/// the UI thread, so every action marshals through <c>_shell.BeginInvoke</c> when
/// the caller isn't already on it.
/// </para>
///
/// <para>
/// Items whose backend is not registered log a warning so the binding stays
/// visible in diagnostics rather than vanishing.
/// </para>
/// </summary>
public sealed class ShellWindowTrayMenuActions : ITrayMenuActions
{
    private readonly ShellWindow _shell;
    private readonly Microsoft.Extensions.Logging.ILogger<ShellWindowTrayMenuActions> _logger;

    // Optional: registration is gated on cloud/auth config.
    private readonly BacklogUploader? _backlog;

    // Optional: supplies the drain timeout StartManualSyncAsync waits for after a rescan.
    private readonly IOptionsMonitor<BacklogUploaderOptions>? _backlogOptions;

    // Optional handheld scanner controller.
    private readonly IHandheldScannerController? _handheld;

    private readonly AutoUpdateService? _updater;
    private readonly IUpdateInstaller? _updateInstaller;

    private readonly IUserSettingsStore? _userSettings;

    // The QuickAccessDock factory. The dock is created lazily by the shell, so it is
    // resolved at use-time rather than at construction.
    private readonly Func<QuickAccessDock?>? _dockFactory;

    // Supplies CloudClientOptions for the portal preflight and fallback URL.
    private readonly IOptionsMonitor<CloudClientOptions>? _cloudOptions;

    // Tray icon state (balloons, dock-hidden visual).
    private readonly TrayPresence? _trayPresence;
    // In-app toast hook for sync/update outcomes.
    private readonly Func<INotificationService>? _notifications;

    // Webcam preview overlay factory.
    private readonly Func<WebcamPreviewOverlay>? _webcamPreviewFactory;

    // Chargeback capture overlay factory + the coordinator that owns the
    // arm/disarm lifecycle (the overlay only renders; the coordinator dispatches scans).
    private readonly Func<ChargebackCaptureOverlay>? _chargebackCaptureFactory;
    private readonly IChargebackCaptureCoordinator? _chargebackCoordinator;
    private readonly IScannerManager? _scannerManager; // M500 readiness check for chargeback

    // Phone-login QR overlay factory.
    private readonly Func<PhoneLoginQrOverlay>? _phoneLoginQrFactory;

    // Remote scanner QR overlay factory.
    private readonly Func<RemoteScannerQrOverlay>? _remoteScannerQrFactory;

    private readonly Func<EulaOverlayMode, EulaAcceptanceOverlay>? _eulaOverlayFactory;
    private readonly IWebcamCaptureToggle? _webcamCaptureToggle;
    private readonly TenantPortalOpener? _portalOpener;

    // Theme provider for the in-shell overlays. When missing, prompts and alerts
    // fall back to plain WinForms dialogs.
    private readonly IThemeProvider? _theme;

    // Relay-exit-and-relaunch path for the Restart Application tray item.
    // Null falls back to Application.Restart.
    private readonly IRelayRestarter? _relayRestarter;

    // The activation pipe is stopped before relaunching so the new instance can
    // open its own pipe server.
    private readonly SingleInstance? _singleInstance;

    // Settings pane dialog factory. Pulls every DI-registered SettingsPane, picks
    // the one matching the requested category, and shows a modal SettingsPaneDialog
    // over the shell.
    private readonly IServiceProvider? _services;
    private readonly Func<SettingsPane, SettingsPaneDialog>? _settingsDialogFactory;

    // Held so the restart path can mark a clean restart and delete the session
    // sentinel before Application.Exit.
    private readonly CrashRecovery? _crashRecovery;
    private readonly SessionSentinel? _sessionSentinel;

    // In-flight gate for the tenant portal flow, guarded by _portalOpenLock.
    private Task? _portalOpenInFlight;
    private readonly object _portalOpenLock = new();

    // The dock instance we've already subscribed to, so HiddenStateChanged is hooked
    // exactly once per dock.
    private QuickAccessDock? _subscribedDock;

    public ShellWindowTrayMenuActions(
        ShellWindow shell,
        Microsoft.Extensions.Logging.ILogger<ShellWindowTrayMenuActions> logger,
        BacklogUploader? backlog = null,
        IOptionsMonitor<BacklogUploaderOptions>? backlogOptions = null,
        IHandheldScannerController? handheld = null,
        AutoUpdateService? updater = null,
        IUserSettingsStore? userSettings = null,
        Func<QuickAccessDock?>? dockFactory = null,
        IOptionsMonitor<CloudClientOptions>? cloudOptions = null,
        TrayPresence? trayPresence = null,
        Func<INotificationService>? notifications = null,
        Func<WebcamPreviewOverlay>? webcamPreviewFactory = null,
        Func<ChargebackCaptureOverlay>? chargebackCaptureFactory = null,
        Func<PhoneLoginQrOverlay>? phoneLoginQrFactory = null,
        Func<RemoteScannerQrOverlay>? remoteScannerQrFactory = null,
        Func<EulaOverlayMode, EulaAcceptanceOverlay>? eulaOverlayFactory = null,
        IWebcamCaptureToggle? webcamCaptureToggle = null,
        TenantPortalOpener? portalOpener = null,
        IThemeProvider? theme = null,
        IRelayRestarter? relayRestarter = null,
        SingleInstance? singleInstance = null,
        IServiceProvider? services = null,
        Func<SettingsPane, SettingsPaneDialog>? settingsDialogFactory = null,
        CrashRecovery? crashRecovery = null,
        SessionSentinel? sessionSentinel = null,
        IUpdateInstaller? updateInstaller = null,
        IChargebackCaptureCoordinator? chargebackCoordinator = null,
        IScannerManager? scannerManager = null)
    {
        // Fail fast at DI construction so a missing shell registration is caught
        // at host startup.
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _logger = logger!; // DI will never inject null
        _backlog = backlog;
        _backlogOptions = backlogOptions;
        _handheld = handheld;
        _updater = updater;
        _updateInstaller = updateInstaller;
        _userSettings = userSettings;
        _dockFactory = dockFactory;
        _cloudOptions = cloudOptions;
        _trayPresence = trayPresence;
        _notifications = notifications;
        _webcamPreviewFactory = webcamPreviewFactory;
        _chargebackCaptureFactory = chargebackCaptureFactory;
        _phoneLoginQrFactory = phoneLoginQrFactory;
        _remoteScannerQrFactory = remoteScannerQrFactory;
        _eulaOverlayFactory = eulaOverlayFactory;
        _webcamCaptureToggle = webcamCaptureToggle;
        _portalOpener = portalOpener;
        _theme       = theme;
        _relayRestarter = relayRestarter;
        _singleInstance = singleInstance;
        _services    = services;
        _settingsDialogFactory = settingsDialogFactory;
        _crashRecovery = crashRecovery;
        _sessionSentinel = sessionSentinel;
        _chargebackCoordinator = chargebackCoordinator;
        _scannerManager = scannerManager;
    }

    /// <summary>
    /// Try to resolve the dock and subscribe to
    /// <see cref="QuickAccessDock.HiddenStateChanged"/> exactly once. Returns the current
    /// dock instance (or null if not yet created) so action handlers can early-return.
    /// </summary>
    private QuickAccessDock? TryGetDock()
    {
        try
        {
            var dock = _dockFactory?.Invoke();
            // ReferenceEquals lets a recreated dock be hooked once as well; the handler on a
            // previous dock is not removed here. The dock is recorded even with no tray presence,
            // and in that case no handler is added.
            if (dock is not null && !ReferenceEquals(dock, _subscribedDock))
            {
                _subscribedDock = dock;
                if (_trayPresence is not null)
                    dock.HiddenStateChanged += OnDockHiddenStateChanged;
            }
            return dock;
        }
        catch (Exception ex)
        {
            // A throwing factory is treated as no dock, so callers take their no-dock path.
            _logger.LogWarning(ex, "QuickAccessDock factory threw during tray action");
            return null;
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Public so the host can force the dock subscription without waiting for the
    /// first tray click.
    /// </remarks>
    public void EnsureDockVisibilitySubscribed() => TryGetDock();

    private void OnDockHiddenStateChanged(object? sender, bool hidden)
    {
        try
        {
            _trayPresence?.ApplyDockHiddenVisual(hidden);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "ST-17: ApplyDockHiddenVisual from HiddenStateChanged failed (hidden={Hidden})", hidden);
        }
    }

    /// <inheritdoc />
    public void ShowShellAt(NavigationTarget target)
    {
        try
        {
            // BeginInvoke on a disposed form throws. Checking first avoids queueing work for a
            // closed shell, and the catch below covers a disposal that races this check. That
            // catch covers only the dispatch, not the work BeginInvoke queues.
            if (_shell.IsDisposed) return;
            if (_shell.InvokeRequired)
            {
                _ = _shell.BeginInvoke(new Action(() => ShowAtMain(target)));
                return;
            }
            ShowAtMain(target);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ShowShellAt failed for target {Target}", target);
        }
    }

    /// <inheritdoc />
    public void BringKioskToForeground()
    {
        void Surface()
        {
            // Re-checked here because the shell can be disposed between queueing and running.
            if (_shell.IsDisposed) return;
            // A visible shell is restored from minimized to maximized; other window states are
            // left as they are.
            if (_shell.Visible)
            {
                // A minimized shell is restored maximized.
                if (_shell.WindowState == FormWindowState.Minimized)
                    _shell.WindowState = FormWindowState.Maximized;
                _shell.Activate();
                _shell.BringToFront();
                return;
            }

            // Shell form hidden (tray-parked): the kiosk's visible surface is the
            // Quick Access dock, so restore that instead.
            QuickAccessDock? dock = TryGetDock();
            // Reaching here means the shell form is hidden.
            if (dock is not null)
            {
                dock.RestoreFromTray();
                return;
            }

            _logger.LogDebug("BringKioskToForeground: shell hidden and no dock available — nothing to surface");
        }

        try
        {
            if (_shell.IsDisposed) return;
            if (_shell.InvokeRequired)
            {
                _ = _shell.BeginInvoke(new Action(Surface));
                return;
            }
            Surface();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "BringKioskToForeground failed");
        }
    }

    /// <inheritdoc />
    public void ShowAdminTab(AdminTab tab)
    {
        try
        {
            if (_shell.IsDisposed) return;
            if (_shell.InvokeRequired)
            {
                _ = _shell.BeginInvoke(new Action(() => ShowAdminTabMain(tab)));
                return;
            }
            ShowAdminTabMain(tab);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ShowAdminTab failed for tab {Tab}", tab);
        }
    }

    /// <inheritdoc />
    public void ShowSettingsAt(SettingsCategory category)
    {
        try
        {
            if (_shell.IsDisposed) return;

            if (_services is null || _settingsDialogFactory is null)
            {
                _logger.LogWarning("ShowSettingsAt({Category}) skipped: settings dialog factory not registered", category);
                return;
            }

            if (_shell.InvokeRequired)
            {
                _ = _shell.BeginInvoke(new Action(() => ShowSettingsAtMain(category)));
                return;
            }
            ShowSettingsAtMain(category);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ShowSettingsAt failed for category {Category}", category);
        }
    }

    /// <inheritdoc />
    public void OpenUrl(string url)
    {
        // Blank URLs are ignored without logging.
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            // UseShellExecute is needed to hand a URL to the default browser. With it false, .NET
            // would try to run the URL as an executable.
            _ = Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open URL {Url}", url);
        }
    }

    /// <inheritdoc />
    // The portal flow can show a PIN prompt and alerts before opening a browser.
    // A second tray click while that flow is still pending must not start a second
    // flow; once it completes, the next click starts a fresh one.
    public void OpenTenantPortal()
    {
        // Reading the previous task and storing the new one under one lock means two
        // near-simultaneous clicks cannot both find no flow in flight.
        lock (_portalOpenLock)
        {
            Task? existing = _portalOpenInFlight;
            if (existing is not null && !existing.IsCompleted)
            {
                _logger.LogInformation(
                    "OpenTenantPortal click ignored — previous open still in flight");
                return;
            }

            // The wrapper catches every exception, so the stored task never faults and the gate
            // above only needs IsCompleted. The task is stored inside the lock, so a click on
            // another thread sees it before it can start a second flow.
            _portalOpenInFlight = OpenTenantPortalSafeAsync();
        }
    }

    private async Task OpenTenantPortalSafeAsync()
    {
        try
        {
            // ConfigureAwait(true) keeps the rest of the flow on the captured context. When the
            // flow started on the UI thread, the alert and PIN calls below run there too.
            await OpenTenantPortalAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OpenTenantPortal failed unexpectedly — surfacing operator alert");
            try
            {
                await ShowPortalAlertAsync(
                    "Portal",
                    "Couldn't open the tenant portal. Please try again, or contact support if the problem persists.")
                    .ConfigureAwait(true);
            }
            catch (Exception overlayEx)
            {
                _logger.LogWarning(overlayEx, "OpenTenantPortal: failed to surface error alert to operator");
            }
        }
    }

    private async Task OpenTenantPortalAsync()
    {
        _logger.LogInformation("OpenTenantPortal click received; starting flow");

        if (_portalOpener is not null)
        {
            // Preflight before prompting for the PIN, so the operator isn't asked
            // for a PIN when the kiosk can't reach the portal anyway.
            string? preflightFailure = BuildPreflightFailureReason(_cloudOptions?.CurrentValue);
            // A failing preflight ends the flow before any PIN prompt.
            if (preflightFailure is not null)
            {
                _logger.LogWarning("OpenTenantPortal preflight failed: {Reason}", preflightFailure);
                await ShowPortalAlertAsync("Portal", preflightFailure).ConfigureAwait(true);
                return;
            }

            // The PIN callback ignores its argument.
            var result = await _portalOpener.OpenAsync(
                async _ => await PromptPortalPinAsync().ConfigureAwait(true),
                async (title, body) =>
                {
                    await ShowPortalAlertAsync(title, body).ConfigureAwait(true);
                },
                CancellationToken.None).ConfigureAwait(true);

            // Every non-success outcome already showed an alert via the callback
            // above; only log the outcome here.
            _logger.LogInformation(
                "Tenant portal open outcome {Outcome} (hasUrl={HasUrl})",
                result.Outcome,
                !string.IsNullOrWhiteSpace(result.OpenedUrl));
            return;
        }

        // Defensive fallback when no TenantPortalOpener is registered.
        _logger.LogError("OpenTenantPortal: TenantPortalOpener is not registered — falling back to raw tenant-root URL. This is a misconfiguration in production; verify ServiceRegistration.cs registers TenantPortalOpener.");
        // The fallback path has no PIN prompt; a resolved URL is opened directly.
        var fallbackUrl = ResolveTenantPortalUrl();
        if (string.IsNullOrWhiteSpace(fallbackUrl))
        {
            await ShowPortalAlertAsync(
                "Portal",
                "Portal is unavailable: no tenant URL could be resolved. Please check the kiosk activation in Settings.").ConfigureAwait(true);
            return;
        }
        OpenUrl(fallbackUrl);
    }

    // Pre-flight validation for the OpenTenantPortal flow. Returns a human-readable
    // reason string when the flow should be aborted; null when all required inputs
    // are ready.
    internal static string? BuildPreflightFailureReason(CloudClientOptions? opts)
    {
        if (opts is null)
        {
            return "Cloud configuration is not available. Please activate this kiosk in Settings.";
        }

        if (string.IsNullOrWhiteSpace(opts.ApiBase))
        {
            return "The cloud API base URL is not configured. Please activate this kiosk in Settings.";
        }

        // The checks run in order and only the first failure is reported. A null or empty
        // normalized serial means the kiosk is not activated.
        if (string.IsNullOrEmpty(opts.NormalizedSerial.Value))
        {
            return "This kiosk has not been activated yet. Please enter a serial key in Settings before opening the portal.";
        }

        return null;
    }

    // Shows the PinOverlay inside the shell on the UI thread and completes when
    // the overlay returns a PIN (or is cancelled).
    private Task<PortalPinPromptResult> PromptPortalPinAsync()
    {
        // Theme is required for the overlay. When unavailable, fall back to a
        // modal WinForms prompt so the operator can still enter the PIN.
        if (_shell.IsDisposed || _theme is null)
        {
            _logger.LogWarning(
                "Portal PIN overlay unavailable (shellDisposed={Disposed}, themeMissing={NoTheme}) — falling back to MessageBox prompt",
                _shell.IsDisposed, _theme is null);
            return Task.FromResult(PromptPortalPinWithMessageBox());
        }

        // Continuations run asynchronously so the awaiting portal flow does not resume inline
        // inside the overlay continuation that sets the result.
        var tcs = new TaskCompletionSource<PortalPinPromptResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        if (_shell.InvokeRequired)
        {
            _ = _shell.BeginInvoke(new Action(() => ShowPortalPinOverlay(tcs)));
        }
        else
        {
            ShowPortalPinOverlay(tcs);
        }

        return tcs.Task;
    }

    // UI-thread half of PromptPortalPinAsync. Surfaces the shell, shows the
    // PinOverlay and completes the TCS with the entered PIN; a hidden shell is
    // returned to the tray afterwards.
    private void ShowPortalPinOverlay(TaskCompletionSource<PortalPinPromptResult> tcs)
    {
        // Visibility is captured before Show so the shell goes back to the tray only if this
        // prompt was what surfaced it.
        bool shellWasHidden = !_shell.Visible;
        try
        {
            if (shellWasHidden)
            {
                _shell.Show();
            }
            if (_shell.WindowState == FormWindowState.Minimized)
            {
                _shell.WindowState = FormWindowState.Maximized;
            }
            _shell.Activate();
            _shell.BringToFront();

            var overlay = new PinOverlay(_theme!);
            overlay.ConfigureHeader("Online Portal", "Enter the supervisor PIN to open the tenant portal.");
            _shell.ShowOverlay(overlay);

            // This continuation runs on a thread-pool thread (TaskScheduler.Default), not the UI
            // thread. RememberPin is read before the overlay is hidden, and a read that throws
            // counts as not remembered.
            _ = overlay.GetPinAsync().ContinueWith(t =>
            {
                bool rememberPin;
                try
                {
                    rememberPin = overlay.RememberPin;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Portal PIN RememberPin read threw");
                    rememberPin = false;
                }

                try
                {
                    if (!_shell.IsDisposed)
                    {
                        _shell.HideOverlay();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Portal PIN overlay hide threw");
                }

                if (shellWasHidden && !_shell.IsDisposed)
                {
                    try
                    {
                        ((IShellPresenter)_shell).HideToTray();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Portal PIN shell hide-to-tray threw");
                    }
                }

                // A faulted or cancelled PIN task yields a null PIN, the same result the failure
                // path below produces.
                string? pin = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
                // TrySetResult rather than SetResult, so this continuation and the catch path
                // below cannot both throw on a second completion.
                tcs.TrySetResult(new PortalPinPromptResult(pin, rememberPin));
            }, TaskScheduler.Default);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Portal PIN prompt threw");
            if (shellWasHidden && !_shell.IsDisposed)
            {
                try
                {
                    ((IShellPresenter)_shell).HideToTray();
                }
                catch (Exception hideEx)
                {
                    _logger.LogWarning(hideEx, "Portal PIN shell hide-to-tray threw after prompt failure");
                }
            }
            // Completing with a null PIN on any failure keeps the awaiting opener from waiting
            // forever.
            tcs.TrySetResult(new PortalPinPromptResult(null, false));
        }
    }

    // Fallback PIN prompt as a plain modal WinForms dialog. Never throws — any
    // failure returns an empty/cancelled result.
    private PortalPinPromptResult PromptPortalPinWithMessageBox()
    {
        try
        {
            using var form = new Form
            {
                Text            = "Supervisor PIN",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition   = FormStartPosition.CenterParent,
                MinimizeBox     = false,
                MaximizeBox     = false,
                ClientSize      = new System.Drawing.Size(320, 130),
                ShowInTaskbar   = false,
            };
            var label = new Label
            {
                Text     = "Enter supervisor PIN:",
                Location = new System.Drawing.Point(12, 12),
                AutoSize = true,
            };
            var box = new TextBox
            {
                Location = new System.Drawing.Point(12, 38),
                Size     = new System.Drawing.Size(296, 24),
                UseSystemPasswordChar = true,
            };
            var ok = new Button
            {
                Text         = "OK",
                DialogResult = DialogResult.OK,
                Location     = new System.Drawing.Point(144, 86),
                Size         = new System.Drawing.Size(80, 28),
            };
            var cancel = new Button
            {
                Text         = "Cancel",
                DialogResult = DialogResult.Cancel,
                Location     = new System.Drawing.Point(228, 86),
                Size         = new System.Drawing.Size(80, 28),
            };
            form.Controls.AddRange(new Control[] { label, box, ok, cancel });
            form.AcceptButton = ok;
            form.CancelButton = cancel;

            // With the shell disposed the dialog is shown without an owner.
            IWin32Window? owner = _shell.IsDisposed ? null : _shell;
            var result = owner is null
                ? form.ShowDialog()
                : form.ShowDialog(owner);

            if (result != DialogResult.OK)
            {
                return new PortalPinPromptResult(null, false);
            }

            // Only OK returns the text, trimmed; an empty box gives an empty string, not null.
            // This prompt never offers to remember the PIN.
            return new PortalPinPromptResult(box.Text?.Trim(), false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Fallback MessageBox PIN prompt threw");
            return new PortalPinPromptResult(null, false);
        }
    }

    /// <inheritdoc />
    public void ShowAlert(string title, string body)
    {
        // Nothing is shown only when both strings are empty. The alert task is not awaited, so
        // this returns before the alert is dismissed.
        if (string.IsNullOrEmpty(title) && string.IsNullOrEmpty(body)) return;
        _ = ShowPortalAlertAsync(title, body);
    }

    /// <summary>
    /// Used for all alerts, not only the portal ones; ShowAlert routes here too.
    /// </summary>
    private Task ShowPortalAlertAsync(string title, string body)
    {
        // In-shell alert overlay. Falls back to MessageBox when the shell is gone
        // or no theme is available.
        if (_shell.IsDisposed || _theme is null)
        {
            // MessageBox.Show blocks until dismissed, so the completed task is returned only after
            // the operator closes the box.
            try { MessageBox.Show(body, title, MessageBoxButtons.OK, MessageBoxIcon.Warning); } // .NET 10: System.Windows.Forms
            catch (Exception ex) { _logger.LogWarning(ex, "MessageBox alert fallback threw"); }
            return Task.CompletedTask;
        }

        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        if (_shell.InvokeRequired)
        {
            _ = _shell.BeginInvoke(new Action(() => ShowPortalAlertOverlay(title, body, tcs)));
        }
        else
        {
            ShowPortalAlertOverlay(title, body, tcs);
        }

        return tcs.Task;
    }

    // UI-thread half of ShowPortalAlertAsync. Completes the TCS when the alert is
    // dismissed; a hidden shell is returned to the tray afterwards.
    private void ShowPortalAlertOverlay(string title, string body, TaskCompletionSource tcs)
    {
        bool shellWasHidden = !_shell.Visible;
        AlertOverlay? alert = null;
        EventHandler? dismissHandler = null;

        void Unsubscribe()
        {
            if (alert is not null && dismissHandler is not null)
            {
                try { alert.DismissRequested -= dismissHandler; }
                catch { }
            }
        }

        // TrySetResult makes a repeated completion harmless.
        void Complete()
        {
            if (shellWasHidden && !_shell.IsDisposed)
            {
                try
                {
                    ((IShellPresenter)_shell).HideToTray();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Portal alert shell hide-to-tray threw");
                }
            }
            tcs.TrySetResult();
        }

        try
        {
            if (shellWasHidden)
            {
                _shell.Show();
            }
            if (_shell.WindowState == FormWindowState.Minimized)
            {
                _shell.WindowState = FormWindowState.Maximized;
            }
            _shell.Activate();
            _shell.BringToFront();

            alert = new AlertOverlay(_theme!);
            dismissHandler = (_, _) =>
            {
                // Unsubscribing first means a second DismissRequested on the same overlay does not
                // run Complete again.
                Unsubscribe();
                Complete();
            };
            alert.DismissRequested += dismissHandler;
            alert.ShowAlert(title, body, AlertOverlay.AlertIcon.Error);
            _shell.ShowOverlay(alert);
        }
        catch (Exception ex)
        {
            // If the overlay path fails partway, the alert falls back to a MessageBox and the task
            // is still completed, so an awaiting portal flow never hangs. A hidden shell is still
            // returned to the tray.
            _logger.LogWarning(ex, "Portal alert overlay threw");
            Unsubscribe();
            try { MessageBox.Show(body, title, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            catch (Exception boxEx) { _logger.LogWarning(boxEx, "MessageBox alert fallback threw"); }
            Complete();
        }
    }

    // ---------- Helpers ----------

    private void ShowAtMain(NavigationTarget target)
    {
        // In the dock idle mode a Home request only navigates; the shell stays as it is.
        if (target == NavigationTarget.Home && _shell.CurrentIdleMode == IdlePresentationMode.DockOnly)
        {
            // In the dock idle mode the shell is not shown, restored or activated.
            _shell.NavigateTo(NavigationTarget.Home);
            return;
        }

        if (!_shell.Visible)
        {
            _shell.Show();
        }
        if (_shell.WindowState == FormWindowState.Minimized)
        {
            _shell.WindowState = FormWindowState.Maximized;
        }
        _shell.Activate();
        _shell.BringToFront();
        _shell.NavigateTo(target);
    }

    private void ShowAdminTabMain(AdminTab tab)
    {
        if (!_shell.Visible)
        {
            _shell.Show();
        }
        if (_shell.WindowState == FormWindowState.Minimized)
        {
            _shell.WindowState = FormWindowState.Maximized;
        }
        _shell.Activate();
        _shell.BringToFront();
        _shell.NavigateToAdminTab(tab);
    }

    private void ShowSettingsAtMain(SettingsCategory category)
    {
        SettingsPane? pane = null;
        // Captured before the dialog shows the shell. The finally below runs on every path,
        // including the no-pane return.
        bool shellWasHidden = !_shell.Visible;
        try
        {
            // When several panes share a category, the first one registered wins.
            pane = _services!.GetServices<SettingsPane>().FirstOrDefault(p => p.Category == category);
            if (pane is null)
            {
                _logger.LogWarning("ShowSettingsAt({Category}) found no matching pane registered", category);
                return;
            }

            using SettingsPaneDialog dialog = _settingsDialogFactory!(pane);
            // The dialog is disposed when this scope ends. This method disposes the pane itself
            // only on the exception path.
            if (shellWasHidden)
            {
                _shell.Show();
            }
            if (_shell.WindowState == FormWindowState.Minimized)
            {
                _shell.WindowState = FormWindowState.Maximized;
            }
            _shell.Activate();
            _shell.BringToFront();
            dialog.ShowDialog(_shell);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ShowSettingsAt({Category}) dialog threw", category);
            try
            {
                pane?.Dispose();
            }
            catch (Exception disposeEx)
            {
                _logger.LogWarning(disposeEx, "Orphaned pane dispose failed for {Category}", category);
            }
        }
        finally
        {
            if (shellWasHidden && !_shell.IsDisposed)
            {
                try
                {
                    ((IShellPresenter)_shell).HideToTray();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "ShowSettingsAt shell hide-to-tray restore threw");
                }
            }
        }
    }

    // Resolve the destination tenant URL from CloudClientOptions.ApiBase, with a
    // fixed default portal as the last resort.
    internal string ResolveTenantPortalUrl()
    {
        try
        {
            var opts = _cloudOptions?.CurrentValue;
            // Any exception while resolving falls back to the fixed default below.
            return TenantPortalUrlResolver.Resolve(opts?.ApiBase);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ResolveTenantPortalUrl failed — falling back to {Fallback}", "https://quarotro.example");
            return "https://quarotro.example";
        }
    }

    /// <inheritdoc />
    public void RestartApplication()
    {
        try
        {
            _logger.LogInformation("TrayMenu: user-triggered application restart");

            // Release the activation pipe before the new relay is launched so the
            // new instance isn't blocked by this process's pipe server.
            try
            {
                // A failed pipe stop is logged and the restart still proceeds.
                _singleInstance?.StopActivationPipe();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "SingleInstance activation-pipe stop during restart failed — relay may be blocked by stale pipe server");
            }

            // Graceful path: launch a fresh relay and exit. Falls back to
            // Application.Restart only when no IRelayRestarter is registered or the
            // launch fails.
            if (_relayRestarter?.LaunchRelay() == true)
            {
                // Mark the restart as clean and clear the session sentinel so the
                // next boot does not treat this exit as a crash.
                try { _crashRecovery?.MarkCleanRestart(); }
                catch (Exception ex) { _logger.LogWarning(ex, "MarkCleanRestart threw on restart path — next boot may apply wdapi drain sleep"); }
                // Both calls run only after the relay launched. Each is wrapped so a failure
                // cannot stop the exit below.
                try { _sessionSentinel?.Delete(); }
                catch (Exception ex) { _logger.LogWarning(ex, "SessionSentinel.Delete threw on restart path — next boot may misreport dirty shutdown"); }

                // Returning keeps Application.Restart from also running after a successful relay
                // launch.
                Application.Exit(); // .NET 10: System.Windows.Forms
                return;
            }

            // A null restarter makes the comparison above false, so both "none registered" and
            // "launch failed" land here. Crash-recovery marking and sentinel deletion are skipped
            // on this path.
            _logger.LogWarning("No relay restarter available — falling back to Application.Restart()");
            Application.Restart(); // .NET 10: System.Windows.Forms
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Application restart failed");
        }
    }

    /// <inheritdoc />
    public void ShutdownApplication()
    {
        try
        {
            _logger.LogInformation("TrayMenu: user-triggered application shutdown");

            // Arm the hard-exit watchdog before tearing down, so a stalled teardown
            // cannot wedge the process.
            try { ProcessLifecycle.ArmHardExitWatchdog(_logger, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(7)); }
            catch (Exception ex) { _logger.LogWarning(ex, "ArmHardExitWatchdog threw on shutdown path"); }

            // Shutdown deletes the sentinel but does not mark a clean restart.
            try { _sessionSentinel?.Delete(); }
            catch (Exception ex) { _logger.LogWarning(ex, "SessionSentinel.Delete threw on shutdown path — next boot may misreport dirty shutdown"); }

            Application.Exit(); // .NET 10: System.Windows.Forms
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Application shutdown failed");
        }
    }

    /// <inheritdoc />
    public void RequestRestartFromTray() => RequestExitFromTray(restart: true);

    /// <inheritdoc />
    public void RequestShutdownFromTray() => RequestExitFromTray(restart: false);

    // The confirmation runs on the shell's thread; without the workflow the action runs at once.
    private void RequestExitFromTray(bool restart)
    {
        var workflow = _services?.GetService<ExitWorkflow>();
        void Run()
        {
            if (workflow is not null)
            {
                workflow.Run("tray", restart, !_shell.IsDisposed && _shell.Visible ? _shell : null);
            }
            else if (restart)
            {
                RestartApplication();
            }
            else
            {
                ShutdownApplication();
            }
        }

        if (!_shell.IsDisposed && _shell.InvokeRequired)
        {
            _ = _shell.BeginInvoke(new Action(Run));
        }
        else
        {
            Run();
        }
    }

    /// <inheritdoc />
    public void ShowManualCheckIn()
    {
        void Run()
        {
            if (!_shell.Visible)
            {
                _shell.Show();
            }

            // A minimized shell is restored maximized (see BringKioskToForeground).
            if (_shell.WindowState == FormWindowState.Minimized)
            {
                _shell.WindowState = FormWindowState.Maximized;
            }
            _shell.Activate();
            _shell.BringToFront();
            _shell.ShowManualCheckInOverlayAsync();
        }

        try
        {
            if (_shell.IsDisposed) return;
            if (_shell.InvokeRequired)
            {
                _ = _shell.BeginInvoke(new Action(Run));
            }
            else
            {
                Run();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ShowManualCheckIn failed");
        }
    }

    /// <inheritdoc />
    public async Task StartManualSyncAsync(CancellationToken ct = default)
    {
        if (_backlog is null)
        {
            _logger.LogWarning("StartManualSyncAsync called but no BacklogUploader is registered");
            NotifySyncOutcome(
                "Upload sync unavailable",
                "Upload sync is not available — background uploader is not registered.",
                NotificationSeverity.Warning);
            return;
        }

        try
        {
            _logger.LogInformation("TrayMenu: operator triggered manual upload backlog sync");

            // Rescan, then either report "up to date" straight away or announce the
            // start and wait a bounded time for the queue to drain, so the final
            // toast tells the operator whether everything was uploaded.
            BacklogRescanResult rescanResult =
                await _backlog.RescanPendingAsync(ct).ConfigureAwait(false);

            // After the ConfigureAwait(false) above, the rest of this method, including the
            // toasts, may run off the UI thread. A non-null outcome here means no drain wait
            // follows.
            ManualSyncOutcomeFormatter.Outcome? upToDate =
                ManualSyncOutcomeFormatter.TryResolveUpToDate(rescanResult, _backlog.PendingCount);
            if (upToDate.HasValue)
            {
                // A failed scan still gets its outcome toast from the formatter; it is also
                // logged.
                if (!rescanResult.ScanSucceeded)
                {
                    _logger.LogWarning("Manual upload backlog sync scan failed");
                }

                NotifySyncOutcome(upToDate.Value.Title, upToDate.Value.Message, upToDate.Value.Severity);
                return;
            }

            ManualSyncOutcomeFormatter.Outcome starting =
                ManualSyncOutcomeFormatter.Started(_backlog.PendingCount);
            NotifySyncOutcome(starting.Title, starting.Message, starting.Severity);

            // The ten-minute default applies when no timeout comes from options.
            TimeSpan drainTimeout = _backlogOptions?.CurrentValue.ManualSyncDrainTimeout
                                 ?? TimeSpan.FromMinutes(10);
            bool drained = await _backlog
                .WaitForPendingDrainAsync(drainTimeout, ct)
                .ConfigureAwait(false);

            ManualSyncOutcomeFormatter.Outcome outcome;
            if (drained)
            {
                outcome = ManualSyncOutcomeFormatter.Completed();
                _logger.LogInformation("Manual upload backlog sync complete — queue drained");
            }
            else
            {
                // The count is read after the timeout, so it reflects what is still pending at
                // that moment.
                int remaining = _backlog.PendingCount;
                _logger.LogWarning(
                    "Manual upload backlog sync timed out with {Pending} session(s) still pending",
                    remaining);
                outcome = ManualSyncOutcomeFormatter.Incomplete(remaining);
            }

            NotifySyncOutcome(outcome.Title, outcome.Message, outcome.Severity);
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the sync quietly.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Manual upload backlog sync failed");
            NotifySyncOutcome(
                "Upload sync failed",
                "Upload sync failed. Check the diagnostics log for details.",
                NotificationSeverity.Error);
        }
    }

    // A manual sync always announces its outcome: tray balloon plus an in-app toast.
    private void NotifySyncOutcome(string title, string message, NotificationSeverity severity)
    {
        // Info and any other severity map to the info icon.
        ToolTipIcon balloonIcon = severity switch // .NET 10: System.Windows.Forms
        {
            NotificationSeverity.Warning => ToolTipIcon.Warning,
            NotificationSeverity.Error => ToolTipIcon.Error,
            _ => ToolTipIcon.Info
        };
        // The balloon shows only the message; the title goes to the in-app toast. The balloon call
        // sits outside the try, so only a toast failure is swallowed here.
        _trayPresence?.ShowBalloon("QuaroTro", message, balloonIcon);

        try
        {
            // Sync outcomes are transient — a normal-dismiss toast (3000ms).
            _notifications?.Invoke().ShowInApp(title, message, severity, 3000);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "In-app sync notification failed for {Title}", title);
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// The path must resolve to an existing file or directory under the application
    /// directory or the program-data folder; it is opened whole via the shell.
    /// </remarks>
    public void OpenLocalFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            _logger.LogWarning("OpenLocalFile called with empty path");
            return;
        }

        try
        {
            // Resolving to a full path first collapses ".." segments, so logs\..\..\x is judged by
            // where it lands, not by how it starts. A relative path resolves against the current
            // directory.
            string fullPath = Path.GetFullPath(path);
            if (!IsAllowedLocalOpenPath(fullPath))
            {
                // Only the file name is logged, never the full path.
                _logger.LogWarning("OpenLocalFile refused path outside allowed roots: {Path}", Path.GetFileName(path));
                return;
            }

            // Existence is probed only after the root check, so paths outside the roots are
            // refused without being touched.
            if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
            {
                _logger.LogWarning("OpenLocalFile target does not exist: {Path}", Path.GetFileName(fullPath));
                _trayPresence?.ShowBalloon("QuaroTro", "File not found: " + Path.GetFileName(fullPath), ToolTipIcon.Warning); // .NET 10: System.Windows.Forms
                return;
            }

            _ = Process.Start(new ProcessStartInfo
            {
                FileName = fullPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open local file {Path}", Path.GetFileName(path));
        }
    }

    internal static bool IsAllowedLocalOpenPath(string fullPath)
    {
        static string NormalizeRoot(string root)
        {
            // Trailing separators are trimmed so a root given as C:\App\ and one given as C:\App
            // compare the same. AppContext.BaseDirectory normally ends with a separator.
            return Path.GetFullPath(root)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        static bool IsUnderRoot(string candidate, string root)
        {
            string normalizedRoot = NormalizeRoot(root);
            // The root directory itself is allowed, not only paths below it.
            if (string.Equals(candidate, normalizedRoot, StringComparison.OrdinalIgnoreCase))
                return true;

            // Appending the separator keeps a sibling folder that shares the prefix out. With root
            // C:\App, C:\App\logs\a.txt passes but C:\AppData\a.txt does not. The comparison
            // ignores case, as Windows paths do.
            return candidate.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        string programDataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaroTro");

        // Only two roots are allowed: the application directory and the app's folder under the
        // common program-data location.
        return IsUnderRoot(fullPath, AppContext.BaseDirectory)
            || IsUnderRoot(fullPath, programDataRoot);
    }

    // Show the ChargebackCaptureOverlay and arm the coordinator. The overlay is
    // dismissed (and disarmed) by Cancel, its countdown, or the coordinator.
    /// <inheritdoc />
    public void ShowChargebackCapture()
    {
        _logger.LogInformation("TrayMenu: chargeback capture requested");
        if (_chargebackCaptureFactory is null || _chargebackCoordinator is null)
        {
            _logger.LogWarning("ShowChargebackCapture called but the chargeback overlay factory or coordinator is not registered");
            return;
        }

        // Readiness is checked before the armed state, so an unready scanner raises an alert even
        // while a capture is armed.
        if (!IsM500Ready())
        {
            _logger.LogWarning("ShowChargebackCapture aborted — M500 scanner not ready");
            ShowAlert("M500 Not Ready", "Chargeback documentation requires the M500 scanner. Please ensure it is connected and ready, then try again.");
            return;
        }

        if (_chargebackCoordinator.IsArmed)
        {
            _logger.LogInformation("ShowChargebackCapture ignored — a chargeback capture is already armed");
            return;
        }

        try
        {
            if (_shell.InvokeRequired)
                _ = _shell.BeginInvoke(new Action(OpenChargebackCaptureOverlay));
            else
                OpenChargebackCaptureOverlay();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ShowChargebackCapture failed");
            // A failed dispatch cancels through the coordinator so no armed state is left behind.
            _chargebackCoordinator.Cancel("show-failed");
        }
    }

    // Chargeback capture requires the M500 scanner. Returns true when the scanner
    // manager has at least one connected M500 scanner.
    private bool IsM500Ready()
    {
        var scanners = _scannerManager?.RegisteredScanners;
        // Without a scanner manager the check fails, so chargeback capture is always refused.
        if (scanners is null) return false;
        // One connected scanner of the required family is enough.
        foreach (var scanner in scanners)
        {
            if (scanner.Family == ScannerFamily.M500 && scanner.IsConnected)
                return true;
        }
        return false;
    }

    // Show the PhoneLoginQrOverlay. The overlay is disposed when it closes so the
    // next tray click spawns a fresh instance from the factory.
    /// <inheritdoc />
    public void ShowPhoneLoginQr()
    {
        _logger.LogInformation("TrayMenu: phone login QR requested");
        if (_phoneLoginQrFactory is null)
        {
            _logger.LogWarning("ShowPhoneLoginQr called but no PhoneLoginQrOverlay factory is registered");
            return;
        }

        try
        {
            if (_shell.InvokeRequired)
            {
                _ = _shell.BeginInvoke(new Action(OpenPhoneLoginQrOverlay));
            }
            else
            {
                OpenPhoneLoginQrOverlay();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ShowPhoneLoginQr failed");
        }
    }

    /// <inheritdoc />
    public void ShowRemoteScannerQr()
    {
        _logger.LogInformation("TrayMenu: remote scanner QR requested");
        if (_remoteScannerQrFactory is null)
        {
            _logger.LogWarning("ShowRemoteScannerQr called but no RemoteScannerQrOverlay factory is registered");
            return;
        }

        try
        {
            if (_shell.InvokeRequired)
            {
                _ = _shell.BeginInvoke(new Action(OpenRemoteScannerQrOverlay));
            }
            else
            {
                OpenRemoteScannerQrOverlay();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ShowRemoteScannerQr failed");
        }
    }

    /// <inheritdoc />
    public bool IsDockOperatorHidden()
    {
        // Live dock first — it tracks the operator-hide flag.
        try
        {
            var dock = TryGetDock();
            // A disposed dock falls through to the persisted flag.
            if (dock is not null && !dock.IsDisposed)
                return dock.IsOperatorHidden;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "IsDockOperatorHidden: live dock probe failed");
        }

        // Fallback to persisted state when the dock is not constructed yet.
        try
        {
            // No store reads as not hidden.
            return _userSettings?.Load().DockHidden ?? false;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "IsDockOperatorHidden: persisted settings read failed");
            return false;
        }
    }

    /// <inheritdoc />
    public void ToggleDockVisibility()
    {
        var dock = TryGetDock();
        // A null dock also covers a factory that returned null or threw.
        if (dock is null)
        {
            _logger.LogWarning("ToggleDockVisibility called but dock factory is not registered");
            return;
        }

        try
        {
            if (dock.IsDisposed) return;
            // Inverts the live flag. SetDockOperatorVisibility resolves the dock again.
            SetDockOperatorVisibility(!dock.IsOperatorHidden);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ToggleDockVisibility failed");
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Thin wrapper around the shared <see cref="SetDockOperatorVisibility"/> helper.
    /// </remarks>
    public void HideDock()
    {
        try { SetDockOperatorVisibility(hidden: true); }
        catch (Exception ex) { _logger.LogWarning(ex, "HideDock failed"); }
    }

    /// <inheritdoc />
    public void ShowDock()
    {
        try { SetDockOperatorVisibility(hidden: false); }
        catch (Exception ex) { _logger.LogWarning(ex, "ShowDock failed"); }
    }

    /// <summary>
    /// Shared body for <see cref="HideDock"/> and <see cref="ShowDock"/>.
    /// Hiding only calls <see cref="QuickAccessDock.SetHidden"/>; showing also calls
    /// <see cref="QuickAccessDock.RestoreFromTray"/> so the dock is usable again.
    /// The tray visual is refreshed afterwards.
    /// </summary>
    private void SetDockOperatorVisibility(bool hidden)
    {
        var dock = TryGetDock();
        if (dock is null)
        {
            _logger.LogWarning("SetDockOperatorVisibility called but dock factory is not registered");
            return;
        }
        if (dock.IsDisposed) return;

        // If SetHidden or RestoreFromTray throws, the tray visual is not updated and the exception
        // reaches the caller's catch.
        if (hidden)
        {
            dock.SetHidden(true);
        }
        else
        {
            dock.SetHidden(false);
            dock.RestoreFromTray();
        }

        // Refresh the visual here so the tray dot always matches the dock state.
        try { _trayPresence?.ApplyDockHiddenVisual(hidden); }
        catch (Exception ex) { _logger.LogDebug(ex, "ST-17: tray visual update after SetDockOperatorVisibility failed"); }
        _logger.LogInformation("TrayMenu: dock visibility set hidden={Hidden}", hidden);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Flips the dock's pinned flag and persists it to the user settings store.
    /// </remarks>
    public void ToggleDockPinned()
    {
        var dock = TryGetDock();
        if (dock is null || _userSettings is null)
        {
            _logger.LogWarning("ToggleDockPinned called but dock factory or user-settings store is not registered");
            return;
        }

        try
        {
            if (dock.IsDisposed) return;
            var next = !dock.IsPinned;
            // The in-memory flip happens first. If loading or saving settings then throws, the
            // dock keeps the new pin state while the store keeps the old one.
            dock.SetPinned(next);

            // Persist alongside the in-memory flip so the next launch
            // re-reads the operator's choice.
            var current = _userSettings.Load();
            // Saving is skipped when the store already holds the new value.
            if (current.DockPinned != next)
            {
                _userSettings.Save(current with { DockPinned = next });
            }
            _logger.LogInformation("TrayMenu: dock pinned toggled pinned={Pinned}", next);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ToggleDockPinned failed");
        }
    }

    /// <inheritdoc />
    public Task EnableHandheldScannerAsync(CancellationToken ct = default)
    {
        if (_handheld is null)
        {
            _logger.LogWarning("EnableHandheldScannerAsync called but IHandheldScannerController is not registered");
            return Task.CompletedTask;
        }

        return RunOnShellUiAsync(
            () => EnableHandheldScannerCore(ct),
            nameof(EnableHandheldScannerAsync));
    }

    /// <inheritdoc />
    public Task DisableHandheldScannerAsync(CancellationToken ct = default)
    {
        if (_handheld is null)
        {
            _logger.LogWarning("DisableHandheldScannerAsync called but IHandheldScannerController is not registered");
            return Task.CompletedTask;
        }

        return RunOnShellUiAsync(
            () => DisableHandheldScannerCore(ct),
            nameof(DisableHandheldScannerAsync));
    }

    private void EnableHandheldScannerCore(CancellationToken ct)
    {
        if (!_handheld!.IsEnabled)
        {
            // The async enable is waited on synchronously, on the UI thread, because
            // RunOnShellUiAsync takes a synchronous action.
            _handheld.EnableAsync(ct).GetAwaiter().GetResult();
        }

        // IsEnabled is read again because enabling may not take effect. The dock is synced only
        // when the controller reports enabled, including when it was already on.
        if (_handheld.IsEnabled)
        {
            // Keep the dock's handheld button in sync with the controller state.
            TryGetDock()?.SyncHandheldOverlayFromTray();
            _logger.LogInformation("TrayMenu: handheld scanner activated (overlay surfaced)");
        }
    }

    private void DisableHandheldScannerCore(CancellationToken ct)
    {
        _handheld!.DisableAsync(ct).GetAwaiter().GetResult();
        _logger.LogInformation("TrayMenu: handheld scanner disabled");
    }

    /// <summary>
    /// Runs a sync action on the shell's UI thread and exposes its completion as a
    /// task: cancellation cancels the task, other errors are logged and fault it.
    /// </summary>
    private Task RunOnShellUiAsync(Action action, string operation)
    {
        // Continuations run asynchronously so a caller awaiting the returned task is not resumed
        // inside the queued UI callback.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        void Run()
        {
            try
            {
                action();
                tcs.TrySetResult();
            }
            catch (OperationCanceledException) { tcs.TrySetCanceled(); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "{Operation} failed", operation);
                tcs.TrySetException(ex);
            }
        }

        try
        {
            if (_shell.InvokeRequired)
            {
                _ = _shell.BeginInvoke(new Action(Run));
            }
            else
            {
                // On the UI thread the action runs inline, so the task is already complete when
                // returned.
                Run();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Operation} failed to dispatch to UI thread", operation);
            tcs.TrySetException(ex);
        }
        return tcs.Task;
    }

    /// <inheritdoc />
    public async Task CheckForUpdatesAsync(CancellationToken ct = default)
    {
        if (_updater is null)
        {
            _logger.LogWarning("CheckForUpdatesAsync called but AutoUpdateService is not registered");
            NotifyUpdateOutcome(
                "Update check unavailable",
                "The update service is not configured on this build.",
                NotificationSeverity.Warning);
            return;
        }

        try
        {
            _logger.LogInformation("TrayMenu: operator triggered update check");

            // Announce immediately so the operator sees the click was received
            // before the network round-trip resolves.
            NotifyUpdateOutcome(
                "Checking for updates",
                "Contacting the update server…",
                NotificationSeverity.Info);

            // After ConfigureAwait(false), later toasts may run off the UI thread.
            EdgeUpdateResult result = await _updater.CheckEdgeUpdateAsync(ct).ConfigureAwait(false);
            // Every outcome is user-visible, including "up to date" with the
            // current version.
            if (!result.CheckSucceeded)
            {
                // An empty error message falls back to pointing at the log.
                string failMsg = string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? "Update check failed. See diagnostics log."
                    : "Update check failed: " + result.ErrorMessage;
                NotifyUpdateOutcome("Update check failed", failMsg, NotificationSeverity.Warning);
                return;
            }

            if (!result.UpdateAvailable)
            {
                NotifyUpdateOutcome(
                    "Up to date",
                    "Bridge Edge " + result.CurrentVersion + " is the latest build.",
                    NotificationSeverity.Info);
                return;
            }

            if (_updateInstaller is null)
            {
                // No installer registered — point the operator at the manual install.
                NotifyUpdateOutcome(
                    "Update available",
                    "Bridge Edge v" + (result.LatestVersion ?? "latest") + " is available. Open Settings → Maintenance to install.",
                    NotificationSeverity.Info);
                return;
            }

            NotifyUpdateOutcome(
                "Update available",
                "Bridge Edge v" + result.LatestVersion + " is ready. Preparing installer…",
                NotificationSeverity.Info);

            // result.Forced is passed through to the installer unchanged.
            bool installOk = await _updateInstaller.InstallAsync(result, result.Forced, ct, false).ConfigureAwait(false);
            if (!installOk)
            {
                // This method adds no toast for a non-success install.
                _logger.LogInformation("Update install did not complete (postponed, cancelled, or failed); operator was notified");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the check quietly.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "CheckForUpdatesAsync failed");
            NotifyUpdateOutcome(
                "Update check failed",
                "Update check failed. See diagnostics log.",
                NotificationSeverity.Warning);
        }
    }

    // Announces an update-check outcome through the tray balloon and an in-app toast.
    private void NotifyUpdateOutcome(
        string title,
        string message,
        NotificationSeverity severity)
    {
        ToolTipIcon balloonIcon = severity switch // .NET 10: System.Windows.Forms
        {
            NotificationSeverity.Warning => ToolTipIcon.Warning,
            NotificationSeverity.Error => ToolTipIcon.Error,
            _ => ToolTipIcon.Info
        };
        _trayPresence?.ShowBalloon("QuaroTro", message, balloonIcon);

        try
        {
            // Update outcomes are transient — a normal-dismiss toast (3000ms).
            _notifications?.Invoke().ShowInApp(title, message, severity, 3000);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update check in-app notification failed");
        }
    }

    // Shows the webcam preview overlay; each tray click spawns a fresh instance
    // from the factory.
    /// <inheritdoc />
    public void ShowWebcamPreview()
    {
        if (_webcamPreviewFactory is null)
        {
            _logger.LogWarning("ShowWebcamPreview called but no WebcamPreviewOverlay factory is registered");
            return;
        }

        try
        {
            if (_shell.InvokeRequired)
            {
                _ = _shell.BeginInvoke(new Action(OpenWebcamPreviewOverlay));
            }
            else
            {
                OpenWebcamPreviewOverlay();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ShowWebcamPreview failed");
        }
    }

    /// <inheritdoc />
    public void ShowEndUserAgreement()
    {
        void Show()
        {
            EulaAcceptanceOverlay overlay = _eulaOverlayFactory!(EulaOverlayMode.View);
            overlay.FormClosed += (_, _) => overlay.Dispose();
            // Unlike the QR overlays, the agreement stays modal with the shell hidden, just
            // without an owner.
            if (!_shell.IsDisposed && _shell.Visible)
                overlay.ShowDialog(_shell);
            else
                overlay.ShowDialog();
        }

        if (_eulaOverlayFactory is null)
        {
            _logger.LogWarning("ShowEndUserAgreement called but no EULA overlay factory is registered");
            return;
        }

        try
        {
            if (_shell.InvokeRequired)
                _ = _shell.BeginInvoke(new Action(Show));
            else
                Show();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ShowEndUserAgreement failed");
        }
    }

    /// <inheritdoc />
    public void ToggleWebcamCapture()
    {
        if (_webcamCaptureToggle is null)
        {
            _logger.LogWarning("ToggleWebcamCapture called but no IWebcamCaptureToggle is registered");
            return;
        }

        try
        {
            // Runs on the calling thread; nothing here marshals to the UI thread.
            var newValue = !_webcamCaptureToggle.IsEnabled;
            _webcamCaptureToggle.SetEnabled(newValue);
            _logger.LogInformation("TrayMenu: webcam capture toggled enabled={Enabled}", newValue);
            _trayPresence?.ShowBalloon(
                "QuaroTro",
                newValue ? "Webcam capture: ON" : "Webcam capture: OFF",
                ToolTipIcon.Info); // .NET 10: System.Windows.Forms
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ToggleWebcamCapture failed");
        }
    }

    /// <inheritdoc />
    public void ToggleHandheldAutoStart()
    {
        if (_userSettings is null)
        {
            _logger.LogWarning("TrayMenu: Handheld Auto-Start toggle invoked but no user settings store registered");
            return;
        }

        try
        {
            var next = ApplyUserSettingToggle(
                _userSettings,
                static current => current.HandheldAutoStartOnBoot,
                static (current, value) => current with { HandheldAutoStartOnBoot = value });

            _logger.LogInformation("TrayMenu: Handheld Auto-Start toggled enabled={Enabled}", next);
            _trayPresence?.ShowBalloon(
                "QuaroTro",
                "Handheld Auto-Start: " + (next ? "ON" : "OFF"),
                ToolTipIcon.Info); // .NET 10: System.Windows.Forms
            // The alert is shown for both values, because the change applies at the next load.
            ShowAlert(
                next ? "Handheld Auto-Start Enabled" : "Handheld Auto-Start Disabled",
                next
                    ? "Handheld scanner will automatically start when the application loads."
                    : "Handheld scanner will not automatically start when the application loads.\nYou can manually start it from Settings > Scanners > Handheld Scanner.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Toggle Handheld Auto-Start failed");
        }
    }

    /// <inheritdoc />
    // Scanner enable flags. Norvevo and M500 default to ON, Belmeza to OFF.
    // Changes take effect after a restart.
    public void ToggleNorvevoEnabled() => MutateUserSetting(
        label: "Norvevo Scanner",
        selector: static current => current.EnableNorvevo ?? true,
        applicator: static (current, next) => current with { EnableNorvevo = next },
        requiresRestart: true);

    /// <inheritdoc />
    public void ToggleM500Enabled() => MutateUserSetting(
        label: "E-Seek M500 Scanner",
        selector: static current => current.EnableM500 ?? true,
        applicator: static (current, next) => current with { EnableM500 = next },
        requiresRestart: true);

    /// <inheritdoc />
    public void ToggleBelmezaEnabled() => MutateUserSetting(
        label: "Belmeza (SecureScan) Scanner",
        selector: static current => current.EnableBelmeza ?? false,
        applicator: static (current, next) => current with { EnableBelmeza = next },
        requiresRestart: true);

    /// <inheritdoc />
    // Document Fraud Analysis master switch; takes effect without a restart.
    public void ToggleOcrVisual() => MutateUserSetting(
        "Document Fraud Analysis",
        static current => current.OcrVisualEnabled,
        static (current, next) => QuaroTro.Bridge.Edge.Core.Configuration.OcrFraudSettingMutations
            .SetOcrVisualEnabled(current, next),
        false);

    // Fraud feedback toggle; same restart-free pattern as ToggleOcrVisual.
    public void ToggleFraudFeedback()
    {
        // Fraud feedback is only meaningful when the Document Fraud Analysis
        // master switch is on.
        if (_userSettings is not null && !_userSettings.Load().OcrVisualEnabled)
        {
            // The master switch is read straight from the store. With no store the gate is
            // skipped, and MutateUserSetting logs the missing store.
            _logger.LogInformation("TrayMenu: Fraud Feedback toggle ignored because Document Fraud Analysis is off");
            return;
        }

        MutateUserSetting(
            "Fraud Feedback",
            static current => current.FraudFeedbackEnabled,
            static (current, next) => QuaroTro.Bridge.Edge.Core.Configuration.OcrFraudSettingMutations
                .SetFraudFeedbackEnabled(current, next),
            false);
    }

    /// <inheritdoc />
    public void ToggleProfileImage() => MutateUserSetting(
        "Profile Image",
        static current => current.ProfileImageEnabled,
        static (current, next) => current with { ProfileImageEnabled = next },
        false);

    // Shared load → flip → apply → save flow. Public static so it can be driven
    // without constructing the whole tray-actions graph.
    public static bool ApplyUserSettingToggle(
        IUserSettingsStore store,
        Func<UserSettings, bool> selector,
        Func<UserSettings, bool, UserSettings> applicator)
    {
        // Null arguments throw before anything is loaded.
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(selector);
        ArgumentNullException.ThrowIfNull(applicator);

        var current = store.Load();
        // Example: a scanner flag stored as null with a default of ON reads true through its
        // selector, so next is false and false is saved. The first toggle therefore turns it off.
        var next = !selector(current);
        var mutated = applicator(current, next);
        // The whole record is saved on every toggle. Load and Save are separate calls with no lock
        // here.
        store.Save(mutated);
        return next;
    }

    // `requiresRestart` selects whether the operator gets the "takes effect after
    // the next restart" alert.
    private void MutateUserSetting(
        string label,
        Func<UserSettings, bool> selector,
        Func<UserSettings, bool, UserSettings> applicator,
        bool requiresRestart)
    {
        if (_userSettings is null)
        {
            _logger.LogWarning("TrayMenu: {Label} toggle invoked but no user settings store registered", label);
            return;
        }

        try
        {
            var next = ApplyUserSettingToggle(_userSettings, selector, applicator);

            _logger.LogInformation(
                "TrayMenu: {Label} toggled enabled={Enabled} requiresRestart={RequiresRestart}",
                label, next, requiresRestart);
            _trayPresence?.ShowBalloon(
                "QuaroTro",
                label + ": " + (next ? "ON" : "OFF"),
                ToolTipIcon.Info); // .NET 10: System.Windows.Forms
            // Restart-free toggles get only the balloon.
            if (requiresRestart)
            {
                ShowAlert(
                    label + " changed",
                    label + " will " + (next ? "be enabled" : "be disabled") +
                    " after the next restart.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Toggle {Label} failed", label);
            // A failed load or save raises an alert instead of the balloon.
            ShowAlert(
                label,
                "Couldn't save setting — check the diagnostics log.");
        }
    }

    // ---------- Internal helpers ----------

    // UI-thread half: create + arm + wire the chargeback capture overlay.
    private void OpenChargebackCaptureOverlay()
    {
        var overlay = _chargebackCaptureFactory!();
        // Arm runs before the handlers are wired and before Show. Closing also calls Cancel, so
        // Cancel can be reached more than once for one overlay, for example an operator cancel
        // followed by the close.
        ((ChargebackCaptureCoordinator)_chargebackCoordinator!).Arm(overlay);

        // X-cancel (operator) + countdown-elapsed (timeout) -> coordinator.
        overlay.CancelRequested += (_, _) => _chargebackCoordinator.Cancel("user-cancelled");
        overlay.TimeoutElapsed += (_, _) => _chargebackCoordinator.Cancel("timed-out");
        // If the overlay closes any other way, release the armed state.
        overlay.FormClosed += (_, _) =>
        {
            _chargebackCoordinator.Cancel("overlay-closed");
            overlay.Dispose();
        };

        // Shown modeless regardless of shell visibility, unlike the QR and preview overlays.
        overlay.Show();
    }

    // UI-thread half: construct the phone-login QR overlay. It is disposed when
    // closed so the next tray click gets a fresh overlay. Modal over a visible
    // shell; otherwise shown modeless.
    private void OpenPhoneLoginQrOverlay()
    {
        var overlay = _phoneLoginQrFactory!();

        // Disposal on close means each click builds a fresh overlay from the factory.
        overlay.FormClosed += (_, _) => overlay.Dispose();

        // Modal over a visible shell, so this call returns only once the overlay closes. With a
        // hidden or disposed shell the overlay is shown modeless and the call returns at once.
        if (!_shell.IsDisposed && _shell.Visible)
        {
            overlay.ShowDialog(_shell);
        }
        else
        {
            overlay.Show();
        }
    }

    // UI-thread half: construct the remote scanner QR overlay. Mirrors
    // OpenPhoneLoginQrOverlay above.
    private void OpenRemoteScannerQrOverlay()
    {
        var overlay = _remoteScannerQrFactory!();
        overlay.FormClosed += (_, _) => overlay.Dispose();

        if (!_shell.IsDisposed && _shell.Visible)
        {
            overlay.ShowDialog(_shell);
        }
        else
        {
            overlay.Show();
        }
    }

    // UI-thread half: construct the webcam preview overlay. Mirrors
    // OpenPhoneLoginQrOverlay above.
    private void OpenWebcamPreviewOverlay()
    {
        var overlay = _webcamPreviewFactory!();

        overlay.FormClosed += (_, _) => overlay.Dispose();

        if (!_shell.IsDisposed && _shell.Visible)
        {
            overlay.ShowDialog(_shell);
        }
        else
        {
            overlay.Show();
        }
    }
}
