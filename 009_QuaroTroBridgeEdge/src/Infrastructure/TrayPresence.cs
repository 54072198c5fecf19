using System.Drawing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Webcam;
using QuaroTro.Bridge.Edge.Diagnostics;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// System tray presence for the kiosk.
/// - Shows a NotifyIcon whose tooltip reflects cloud connectivity.
/// - Left-click restores the dock when it is hidden, otherwise opens the menu.
/// - Right-click opens the context menu.
/// - Double-click brings the kiosk to the foreground.
/// - Registers a message-only window for system-wide hotkeys.
/// </summary>
public sealed class TrayPresence : IDisposable
{
    // Operator-facing connectivity tooltips.
    internal const string TooltipOnline = "QuaroTro Bridge — Online — right-click for options";
    /// <summary>
    /// NotifyIcon.Text throws when given text beyond its length limit, so any edit to these
    /// tooltips must keep them short.
    /// </summary>
    internal const string TooltipOffline = "QuaroTro Bridge — OFFLINE — right-click for options";

    /// <summary>
    /// Heartbeat cadence for the UI-thread watchdog.
    /// </summary>
    private const int UiHeartbeatIntervalMs = 2000;

    private readonly ILogger<TrayPresence> _logger;
    private readonly UiOptions _uiOptions;
    private readonly WatchdogService? _watchdog;
    private readonly IDecisionOutcomeStats? _decisionStats;
    private readonly ServiceHealthMonitor? _healthMonitor;
    private readonly IScannerManager? _scannerManager;
    private readonly IHandheldScannerController? _handheldController;
    private readonly IThemeProvider? _themeProvider;
    private readonly IUserSettingsStore? _userSettingsStore;
    private readonly SettingsSyncService? _settingsSync;
    private readonly IUploadQueueStatus? _uploadQueueStatus;
    private readonly IScanTelemetry? _telemetry;
    private readonly PhotoTestService? _photoTest;
    private readonly IWebcamCaptureToggle? _webcamCaptureToggle;
    private readonly ICloudConnectivityMonitor? _cloudConnectivity;
    private readonly ActivationService? _activationService;
    private readonly ISessionQueryService? _sessions;
    private readonly Func<ScanAnalysisConsoleForm>? _scanAnalysisFormFactory;
    private readonly NotifyIcon _notifyIcon;
    private readonly System.Windows.Forms.Timer _uiHeartbeatTimer;
    private readonly Controls.DashboardHeaderPanel _dashboardHeader;
    private readonly Icon _baseTrayIcon;
    // Kiosk lockdown: green icon shown while the dock is hidden. Lazily
    // composed on first hide so visible-window deployments pay no GDI cost.
    private Icon? _greenTrayIcon;
    /// <summary>
    /// Starts false. A startup seed of ApplyDockHiddenVisual(false) is therefore a no-op and the
    /// base icon stays in place.
    /// </summary>
    private bool _dockHiddenState;
    private TrayMessageWindow? _messageWindow;
    private ContextMenuStrip? _menu;
    private TrayMenuBuilder? _menuBuilder;
    private Form? _mainWindow;
    private ITrayMenuActions? _trayActions;
    // SCAN BADGE: composite tray icon that overlays a scan-count badge pill on the
    // base shield. Lazily composed on first non-zero badge count and disposed when the
    // count returns to zero or the presence is disposed.
    private Icon? _compositeBadgeIcon;
    /// <summary>
    /// Starts at -1 rather than 0 so that the first call, even with a count of 0, passes the
    /// unchanged-count check and writes an icon. The -1 also leaves the dock-hidden swap free to
    /// run before any badge update, because that swap only goes through the badge path when this
    /// is above zero.
    /// </summary>
    private int _lastBadgeCount = -1;
    private bool _disposed;
    private EventHandler? _processExitHandler;
    // Defensive: keep a handle on the developer Scan Analysis Console so a repeated
    // hotkey press raises the existing window rather than spawning duplicates.
    // Lazily constructed from _scanAnalysisFormFactory on the first press.
    private ScanAnalysisConsoleForm? _scanAnalysisConsole;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    public TrayPresence(
        ILogger<TrayPresence> logger,
        IOptions<UiOptions> uiOptions,
        WatchdogService? watchdog = null,
        IDecisionOutcomeStats? decisionStats = null,
        ServiceHealthMonitor? healthMonitor = null,
        IScannerManager? scannerManager = null,
        IHandheldScannerController? handheldController = null,
        IThemeProvider? themeProvider = null,
        IUserSettingsStore? userSettingsStore = null,
        SettingsSyncService? settingsSync = null,
        IUploadQueueStatus? uploadQueueStatus = null,
        IScanTelemetry? telemetry = null,
        PhotoTestService? photoTest = null,
        IWebcamCaptureToggle? webcamCaptureToggle = null,
        ICloudConnectivityMonitor? cloudConnectivity = null,
        ActivationService? activationService = null,
        ISessionQueryService? sessions = null,
        Func<ScanAnalysisConsoleForm>? scanAnalysisFormFactory = null)
    {
        _logger = logger;
        // If the options wrapper or its value is null, defaults are used.
        _uiOptions = uiOptions?.Value ?? new UiOptions();
        _watchdog = watchdog;
        _decisionStats = decisionStats;
        _healthMonitor = healthMonitor;
        _scannerManager = scannerManager;
        _handheldController = handheldController;
        _themeProvider = themeProvider;
        _userSettingsStore = userSettingsStore;
        _settingsSync = settingsSync;
        _uploadQueueStatus = uploadQueueStatus;
        _telemetry = telemetry;
        _photoTest = photoTest;
        _webcamCaptureToggle = webcamCaptureToggle;
        _cloudConnectivity = cloudConnectivity;
        _activationService = activationService;
        _sessions = sessions;
        _scanAnalysisFormFactory = scanAnalysisFormFactory;

        // The icon is loaded before the NotifyIcon is created. It is both the initial icon and the
        // source for the green and badge composites.
        _baseTrayIcon = LoadTrayIcon();

        // Seed the tray tooltip with the current cloud-connectivity
        // state (defaults to Online when the monitor is not wired, e.g. in
        // isolated test scenarios) and subscribe to transition events so the
        // tooltip stays in sync with the probe-driven state machine.
        _notifyIcon = new NotifyIcon
        {
            Text = _cloudConnectivity?.IsOnline ?? true
                ? TooltipOnline
                : TooltipOffline,
            Icon = _baseTrayIcon,
            Visible = true
        };

        // The subscription happens only after _notifyIcon exists, because the handler writes to
        // it.
        if (_cloudConnectivity is not null)
        {
            _cloudConnectivity.OnlineStateChanged += OnCloudOnlineStateChanged;
        }

        // Dashboard header panel shown at the top of the context menu.
        // Instantiated once here so it lives for the lifetime of TrayPresence.
        _dashboardHeader = new Controls.DashboardHeaderPanel(_themeProvider);

        // UI-thread heartbeat driver. WinForms Timer fires on the UI
        // thread by contract, so a tick implies the thread pumped
        // messages recently enough to service it.
        _uiHeartbeatTimer = new System.Windows.Forms.Timer
        {
            Interval = UiHeartbeatIntervalMs
        };
        _uiHeartbeatTimer.Tick += OnUiHeartbeatTick;
        // Ticks arrive only while the creating thread pumps messages. A blocked UI thread
        // therefore stops the pulses the watchdog watches for.
        _uiHeartbeatTimer.Start();
    }

    public Controls.DashboardHeaderPanel DashboardHeader => _dashboardHeader;

    /// <summary>
    /// Current tray icon tooltip text. Exposed for unit-testing the
    /// tooltip state transitions without opening a real tray menu.
    /// </summary>
    internal string CurrentTooltip => _notifyIcon.Text;

    public void Attach(Form mainWindow, ITrayMenuActions actions)
    {
        ArgumentNullException.ThrowIfNull(mainWindow);
        ArgumentNullException.ThrowIfNull(actions);

        _mainWindow = mainWindow;
        _trayActions = actions;

        // The settings, activation and dock lambdas are evaluated on each menu refresh, not
        // captured once. Services that are not wired become null entries.
        var refreshCtx = new TrayMenuRefreshContext
        {
            Health = _healthMonitor,
            Scanners = _scannerManager,
            Handheld = _handheldController,
            UserSettings = _userSettingsStore,
            SettingsSync = _settingsSync,
            UploadQueue = _uploadQueueStatus,
            WebcamCapture = _webcamCaptureToggle,
            CloudConnectivity = _cloudConnectivity,
            IsActivated = _activationService is not null
                ? () => _activationService.IsActivated
                : null,
            IsFamilyDisabled = _userSettingsStore is not null
                ? family => IsFamilyDisabledFromSettings(_userSettingsStore, family)
                : null,
            IsExpired = null,
            IsDockHidden = () => actions.IsDockOperatorHidden()
        };

        _menuBuilder = new TrayMenuBuilder(actions, _dashboardHeader, _telemetry, refreshCtx, _logger);
        // The menu's Opening and Closed handlers are attached right after Build, so the first open
        // already refreshes its labels.
        _menu = _menuBuilder.Build();

        // Wire menu lifecycle events so TrayMenuBuilder can refresh labels before each open.
        _menu.Opening += OnMenuOpening;
        _menu.Closed += OnMenuClosed;

        _messageWindow = new TrayMessageWindow();
        _messageWindow.TaskbarRestored += OnTaskbarRestored;
        _messageWindow.DeveloperHotkeyPressed += OnDeveloperHotkey;
        _messageWindow.HotkeyRegistrationChanged += OnHotkeyRegistrationChanged;
        _messageWindow.SetDeveloperHotkeysEnabled(_uiOptions.DeveloperHotkeysEnabled);

        // Touch the handle so the message window is live before the
        // first hotkey is pressed (otherwise the window's handle is
        // lazily created on first access).
        _ = _messageWindow.Handle;

        // Left-click restores the dock (Windows-convention tray UX) when the
        // dock is hidden; otherwise pops the dashboard menu. Right-click always
        // pops the menu in both states -- right-click is reserved for the menu
        // affordance per the Windows tray convention, so the operator can still
        // reach "Show dock" while the dock is hidden.
        _notifyIcon.MouseClick += OnNotifyIconMouseClick;
        _notifyIcon.DoubleClick += OnNotifyIconDoubleClick;

        // The delegate is kept in a field so Dispose can remove the same instance from
        // ProcessExit.
        _processExitHandler = OnProcessExit;
        AppDomain.CurrentDomain.ProcessExit += _processExitHandler;

        // Seed dock-hidden state so the tray icon visual matches the persisted
        // DockHidden flag from first paint.
        try
        {
            if (_userSettingsStore is not null)
            {
                var settings = _userSettingsStore.Load();
                // This goes through the same idempotent path as later changes. A persisted
                // DockHidden of false therefore leaves the base icon untouched.
                ApplyDockHiddenVisual(settings.DockHidden);
            }
        }
        catch (Exception ex)
        {
            // If the settings fail to load at startup, the tray simply keeps the base icon.
            _logger.LogDebug(ex, "ST-17: initial dock-hidden visual seed failed -- tray stays on base icon");
        }

        _logger.LogInformation(
            "TrayPresence attached (developer_hotkeys={DeveloperHotkeysEnabled}, watchdog_wired={WatchdogWired})",
            _uiOptions.DeveloperHotkeysEnabled,
            _watchdog is not null);
    }

    /// <summary>
    /// Kiosk lockdown: swap the tray icon between its base variant and the
    /// green dock-hidden variant. Called on startup (seed) and whenever the dock
    /// hidden state changes so the status tray visually reflects the current state.
    /// Idempotent.
    /// </summary>
    public void ApplyDockHiddenVisual(bool dockHidden)
    {
        // This returns after Dispose so the icon is never set on a disposed NotifyIcon.
        if (_disposed) return;

        // A repeated state is a no-op, so callers may report the same value on every change
        // notification.
        if (_dockHiddenState == dockHidden)
        {
            return;
        }

        // Track the new state first so the next overlay badge recompose picks it up
        // (ApplyOverlayBadgeCount reads _dockHiddenState when the count > 0).
        _dockHiddenState = dockHidden;

        // If an unattended badge is currently composed on top of the base icon, compose
        // the same count again now on whichever base icon is active. Otherwise swap
        // immediately. _lastBadgeCount is cleared first because the badge path
        // short-circuits on an unchanged count.
        if (_lastBadgeCount > 0)
        {
            // While a badge is showing, the variant swap is done by the badge path. That path
            // picks green or base from _dockHiddenState, which was already updated above.
            var count = _lastBadgeCount;
            _lastBadgeCount = 0;
            ApplyOverlayBadgeCount(count);
            return;
        }

        try
        {
            if (dockHidden)
            {
                // The green variant is composed once from the base icon and then reused by both
                // this path and the badge path. It is disposed only in Dispose.
                _greenTrayIcon ??= GreenTrayIconComposer.Compose(_baseTrayIcon);
                _notifyIcon.Icon = _greenTrayIcon;
            }
            else
            {
                _notifyIcon.Icon = _baseTrayIcon;
            }
            _logger.LogDebug(
                "ST-17: tray icon set to {Variant}",
                dockHidden ? "green (dock hidden)" : "base (dock visible)");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ST-17: failed to apply dock-hidden tray visual (hidden={Hidden})", dockHidden);
        }
    }

    /// <summary>
    /// Minimal attach that only wires double-click restore of the main window,
    /// without the context menu or message window.
    /// </summary>
    public void Attach(Form mainWindow)
    {
        ArgumentNullException.ThrowIfNull(mainWindow);
        _mainWindow = mainWindow;
        // This overload sets no tray actions, menu or message window. Clicks other than a
        // double-click therefore do nothing, and tooltip updates are applied directly.
        _notifyIcon.DoubleClick += OnNotifyIconDoubleClick;
    }

    public void ShowBalloon(string title, string text, ToolTipIcon icon = ToolTipIcon.Info)
    {
        try
        {
            // The balloon timeout is given as 5000 ms. Any failure is logged and does not
            // propagate to the caller.
            _notifyIcon.ShowBalloonTip(5000, title, text, icon);
            _logger.LogDebug("Tray balloon: [{Icon}] {Title}: {Text}", icon, title, text);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to show tray balloon: {Title}", title);
        }
    }

    /// <summary>
    /// SCAN BADGE: updates the tray icon with a pill badge displaying the
    /// unattended-scan count.
    ///
    /// <para>
    /// Contract:
    ///   - <c>count == 0</c>: removes any badge and shows the base icon.
    ///   - <c>count &gt; 0</c>: composes a badge onto the base icon.
    ///   - Idempotent: short-circuits on an unchanged count so we do not
    ///     re-allocate an <see cref="Icon"/> per update.
    /// </para>
    ///
    /// Guarded against post-dispose callbacks: a racing badge event must not
    /// touch a disposed <see cref="NotifyIcon"/>.
    /// </summary>
    public void ApplyOverlayBadgeCount(int count)
    {
        if (_disposed)
        {
            return;
        }

        // A negative count is treated as zero, so -3 clears the badge the same way 0 does.
        if (count < 0)
        {
            count = 0;
        }

        if (count == _lastBadgeCount)
        {
            return;
        }

        try
        {
            // Pick the base variant matching the current dock state so the
            // unattended-scan badge composes on top of the right icon (base shield or
            // green).
            var baseIcon = _dockHiddenState
                ? (_greenTrayIcon ??= GreenTrayIconComposer.Compose(_baseTrayIcon))
                : _baseTrayIcon;

            // Reuse the base icon directly when the badge is cleared so we avoid a
            // needless clone; only allocate a new composite when we actually have a
            // non-zero count to display.
            var target = count == 0 ? baseIcon : BadgeIconComposer.Compose(baseIcon, count);

            // The new icon is assigned before the previous composite is disposed, so the
            // NotifyIcon never points at a disposed Icon, even briefly.
            _notifyIcon.Icon = target;

            // Release the prior composite (if any) only when we have replaced
            // it, so Windows does not hold a stale HICON binding against the
            // NotifyIcon's pointer during the swap.
            var previous = _compositeBadgeIcon;
            _compositeBadgeIcon = count == 0 ? null : target;
            // Clearing the badge sets the icon back to the base or green variant, so neither of
            // those may be disposed here; only a composite from an earlier non-zero count is
            // released. For example, going 3 to 0 disposes the 3-badge composite, and going 0 to 2
            // disposes nothing.
            if (previous is not null && previous != _baseTrayIcon && previous != _greenTrayIcon)
            {
                previous.Dispose();
            }

            _lastBadgeCount = count;
            _logger.LogDebug("Tray overlay badge updated to {Count}", count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to apply tray overlay badge (count={Count})", count);
        }
    }

    public void Dispose()
    {
        // The flag is set before any teardown, so callbacks that race with disposal return early.
        // These include connectivity events, BeginInvoke'd tooltip writes, badge updates and
        // hotkey opens.
        if (_disposed) return;
        _disposed = true;

        // Unsubscribe from cloud-connectivity transitions
        // before the tray icon goes away so a late background probe cannot
        // race with disposal and touch the already-disposed NotifyIcon.
        try
        {
            if (_cloudConnectivity is not null)
            {
                _cloudConnectivity.OnlineStateChanged -= OnCloudOnlineStateChanged;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NEW-UI-01: failed to unsubscribe from cloud connectivity monitor");
        }

        try
        {
            _uiHeartbeatTimer.Stop();
            _uiHeartbeatTimer.Tick -= OnUiHeartbeatTick;
            _uiHeartbeatTimer.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to stop UI heartbeat timer");
        }

        try
        {
            if (_processExitHandler is not null)
            {
                AppDomain.CurrentDomain.ProcessExit -= _processExitHandler;
                _processExitHandler = null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to unsubscribe ProcessExit handler");
        }

        try
        {
            _notifyIcon.MouseClick -= OnNotifyIconMouseClick;
            _notifyIcon.DoubleClick -= OnNotifyIconDoubleClick;
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to dispose NotifyIcon");
        }

        try
        {
            if (_messageWindow is not null)
            {
                _messageWindow.TaskbarRestored -= OnTaskbarRestored;
                _messageWindow.DeveloperHotkeyPressed -= OnDeveloperHotkey;
                _messageWindow.HotkeyRegistrationChanged -= OnHotkeyRegistrationChanged;
                _messageWindow.Dispose();
                _messageWindow = null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to dispose tray message window");
        }

        try
        {
            if (_menu is not null)
            {
                _menu.Opening -= OnMenuOpening;
                _menu.Closed -= OnMenuClosed;
                _menu.Dispose();
                _menu = null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to dispose tray menu");
        }

        try { _dashboardHeader.Dispose(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to dispose dashboard header"); }

        try
        {
            _compositeBadgeIcon?.Dispose();
            _compositeBadgeIcon = null;
            _greenTrayIcon?.Dispose();
            _greenTrayIcon = null;
            // The base icon is disposed last, after the composite and green icons that were
            // composed from it.
            _baseTrayIcon.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to dispose tray icons");
        }

        // Close the Scan Analysis Console developer window so its resources
        // release on tray teardown. Null-guarded because the form is only
        // instantiated when its hotkey fires at least once in the running session.
        try
        {
            // The console is closed only if it was ever created and is still alive. The field is
            // cleared in either case.
            if (_scanAnalysisConsole is { IsDisposed: false })
            {
                _scanAnalysisConsole.Close();
            }
            _scanAnalysisConsole = null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to close Scan Analysis Console on tray dispose");
        }
    }

    /// <summary>
    /// Re-entrancy-safe tray icon refresh driven by
    /// <see cref="ICloudConnectivityMonitor.OnlineStateChanged"/>. Always
    /// marshals the write onto the tray's UI thread via BeginInvoke when
    /// the message window is available (that handle was created on the
    /// UI thread), falling back to direct assignment only in test setups
    /// that do not attach a real UI thread.
    /// </summary>
    private void OnCloudOnlineStateChanged(object? sender, bool isOnline)
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            if (_messageWindow?.IsHandleCreated == true)
            {
                // Connectivity transitions can arrive off the UI thread. BeginInvoke queues the
                // write onto the thread that created the message window's handle. The direct call
                // is reached only when no handle exists, as after the minimal Attach or before
                // Attach.
                _messageWindow.BeginInvoke(new Action(() => ApplyConnectivityTooltip(isOnline)));
            }
            else
            {
                ApplyConnectivityTooltip(isOnline);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NEW-UI-01: failed to marshal tray tooltip update (isOnline={IsOnline})", isOnline);
        }
    }

    /// <summary>
    /// Direct tray-icon mutation helper, factored out so unit
    /// tests can drive the state-by-bool state machine without a live
    /// message window or NotifyIcon handle.
    /// </summary>
    internal void ApplyConnectivityTooltip(bool isOnline)
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            var desired = isOnline ? TooltipOnline : TooltipOffline;
            // Ordinal comparison skips both the redundant NotifyIcon write and the debug log when
            // the state is repeated, for example Online reported twice.
            if (!string.Equals(_notifyIcon.Text, desired, StringComparison.Ordinal))
            {
                _notifyIcon.Text = desired;
                _logger.LogDebug(
                    "NEW-UI-01: tray tooltip updated to {State}",
                    isOnline ? "Online" : "Offline");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NEW-UI-01: failed to update tray tooltip (isOnline={IsOnline})", isOnline);
        }
    }

    private void OnUiHeartbeatTick(object? sender, EventArgs e)
    {
        try
        {
            // Without a watchdog the timer still ticks, but each tick does nothing.
            _watchdog?.PulseUiHeartbeat();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UI heartbeat pulse failed");
        }
    }

    private void OnMenuClosed(object? sender, ToolStripDropDownClosedEventArgs e)
    {
        _logger.LogDebug("Tray menu closed (reason={Reason})", e.CloseReason);
    }

    private void OnMenuOpening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Refresh the dashboard header panel with today's data before the menu opens.
        try
        {
            // If stats are not wired or return null, the header keeps its previous weekly
            // distribution. Today's total then falls back to 0 in RefreshDashboardStats.
            var weeklyDist = _decisionStats?.GetWeeklyDistribution();
            if (weeklyDist is not null)
            {
                _dashboardHeader.SetWeeklyDistribution(weeklyDist);
            }

            RefreshDashboardStats(weeklyDist);
            // RefreshStats runs after SetDashboardStats so that it reflects the values just set.
            _dashboardHeader.RefreshStats();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Dashboard header refresh failed");
        }

        // Refresh scanner health check before the menu opens.
        try { _healthMonitor?.CheckAll(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Health check refresh failed during tray open"); }

        // Refresh the menu's label text before the menu opens.
        try { _menuBuilder?.Refresh(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Tray menu label refresh failed"); }
    }

    /// <summary>
    /// Reads the persisted user settings and returns whether a given scanner family is
    /// currently disabled. Falls back to false (no disable) on any failure so a malformed
    /// file or first-run state never blocks the scanner tree.
    /// </summary>
    private static bool IsFamilyDisabledFromSettings(IUserSettingsStore store, ScannerFamily family)
    {
        try
        {
            // Load is called once per lookup, so every menu refresh reads the settings afresh. An
            // unset flag means Norvevo and M500 count as enabled and Belmeza as disabled. Mock and
            // unknown families are never disabled.
            return family switch
            {
                ScannerFamily.Norvevo => !(store.Load().EnableNorvevo ?? true),
                ScannerFamily.M500 => !(store.Load().EnableM500 ?? true),
                ScannerFamily.Mock => false,
                ScannerFamily.Belmeza => !(store.Load().EnableBelmeza ?? false),
                _ => false
            };
        }
        catch
        {
            // Any failure to read settings reports the family as enabled rather than hiding it.
            return false;
        }
    }

    private void RefreshDashboardStats(WeeklyVerdictDistribution? weekly)
    {
        // Today's total comes from the weekly distribution's TotalScans, while the session count
        // comes from the session service's today stats. The two sources are independent.
        var todayTotal = weekly?.TotalScans ?? 0;
        var currentSession = 0;
        DateTime? lastScanLocal = null;

        try
        {
            if (_sessions is not null)
            {
                currentSession = _sessions.GetTodayStats().Total;
                // Only the latest session is read. A missing CapturedAtUtc leaves the last-scan
                // time null.
                var recent = _sessions.GetRecent(1);
                if (recent.Count > 0 && recent[0].CapturedAtUtc is { } utc)
                {
                    lastScanLocal = utc.ToLocalTime();
                }
            }
        }
        catch (Exception ex)
        {
            // A session-query failure still updates the header, using 0 for the session count and
            // no last-scan time.
            _logger.LogDebug(ex, "Dashboard header today/last read threw");
        }

        _dashboardHeader.SetDashboardStats(todayTotal, currentSession, lastScanLocal);
    }

    private void OnNotifyIconMouseClick(object? sender, MouseEventArgs e)
    {
        // Buttons other than left and right, such as middle or the X buttons, are ignored.
        if (e.Button != MouseButtons.Right && e.Button != MouseButtons.Left)
        {
            return;
        }

        if (e.Button == MouseButtons.Left &&
            _userSettingsStore is not null &&
            _trayActions is not null)
        {
            try
            {
                // Settings are reloaded on every left click, so a DockHidden change from elsewhere
                // is seen without a cached copy. A hidden dock turns the left click into a restore
                // instead of opening the menu.
                if (_userSettingsStore.Load().DockHidden)
                {
                    _trayActions.ToggleDockVisibility();
                    return;
                }
            }
            catch (Exception ex)
            {
                // If settings fail to load, the left click falls through to opening the menu.
                _logger.LogDebug(ex, "Tray left-click dock-restore check failed -- falling through to menu");
            }
        }

        ShowMenuAtBottomRight();
    }

    private void OnNotifyIconDoubleClick(object? sender, EventArgs e)
    {
        // When the full Attach has supplied actions, double-click delegates entirely to them. The
        // window-restore path below serves only the minimal Attach.
        if (_trayActions is not null)
        {
            _trayActions.BringKioskToForeground();
            return;
        }

        if (_mainWindow is null || _mainWindow.IsDisposed) return;
        try
        {
            if (!_mainWindow.Visible) _mainWindow.Show();
            if (_mainWindow.WindowState == FormWindowState.Minimized)
            {
                _mainWindow.WindowState = FormWindowState.Normal;
            }
            _mainWindow.Activate();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to restore main window from tray");
        }
    }

    private void ShowMenuAtBottomRight()
    {
        if (_menu is null || _menu.IsDisposed) return;
        try
        {
            // Win32 caveat: ContextMenuStrip.Show ignores SetForegroundWindow,
            // so the menu would appear below/behind whatever window Windows
            // considers foreground. We promote our message window first so
            // the popup's owner is the kiosk process, then pin the menu's
            // bottom-right corner flush against the work-area's bottom-right
            // (above the taskbar, mirroring standard task-tray popup behavior).
            if (_messageWindow is not null && _messageWindow.IsHandleCreated)
            {
                // This runs only after the message window's handle exists. The return value is
                // ignored, because the menu is shown either way.
                _ = SetForegroundWindow(_messageWindow.Handle);
            }
            // With no primary screen reported, a 1920x1080 area is assumed. The menu is then
            // anchored at the point (1920, 1080).
            var primary = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
            _menu.Show(new Point(primary.Right, primary.Bottom));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to show tray menu");
        }
    }

    private void OnProcessExit(object? sender, EventArgs e)
    {
        // The icon is hidden on exit so the shell removes it while the process is still alive.
        try { _notifyIcon.Visible = false; }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to hide tray icon on ProcessExit"); }
    }

    private void OnTaskbarRestored(object? sender, EventArgs e)
    {
        // Windows Explorer restarted -- the old tray area was destroyed.
        // Remove our icon (which is no longer tied to a valid tray) and
        // re-add it immediately so the kiosk is always reachable via the
        // system tray even across explorer.exe crashes / updates.
        try
        {
            // Turning Visible off and back on makes NotifyIcon add the icon again to the new
            // taskbar.
            _notifyIcon.Visible = false;
            _notifyIcon.Visible = true;
            _logger.LogInformation("Tray icon re-registered after Windows Explorer restart");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to re-register tray icon after Explorer restart");
        }
    }

    private async void OnDeveloperHotkey(object? sender, TrayDeveloperHotkey hotkey)
    {
        _logger.LogInformation("Developer hotkey pressed: {Hotkey}", hotkey);

        // The Scan Analysis Console hotkey opens the standalone console form
        // instead of running a photo test.
        if (hotkey == TrayDeveloperHotkey.ScanAnalysisConsole)
        {
            // The console hotkey is handled before the PhotoTestService check, so it works even
            // when photo tests are not registered.
            OpenScanAnalysisConsole();
            return;
        }

        if (_photoTest is null)
        {
            _logger.LogWarning("Developer hotkey {Hotkey} fired but PhotoTestService is not registered", hotkey);
            return;
        }

        try
        {
            // One 30-second budget covers the whole hotkey action. For the bulk test that includes
            // five captures plus their 500 ms gaps, so about 2.5 s of the budget is spent in
            // delays alone.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

            switch (hotkey)
            {
                case TrayDeveloperHotkey.PhotoTest:
                {
                    var result = await _photoTest.RunSingleTestAsync(cts.Token).ConfigureAwait(false);
                    _logger.LogInformation(
                        "Photo test (Ctrl+Shift+T) success={Success} message={Message}",
                        result.Success, result.Message);
                    // Captured frames are released once the result has been logged, because
                    // nothing keeps them.
                    result.Frame?.Dispose();
                    break;
                }

                case TrayDeveloperHotkey.BulkPhotoTest:
                {
                    var bulk = await _photoTest
                        .RunBulkTestAsync(frameCount: 5, intervalMs: 500, ct: cts.Token)
                        .ConfigureAwait(false);
                    _logger.LogInformation(
                        "Bulk photo test (Ctrl+Shift+B) frames={Count} successes={Successes}",
                        bulk.Count,
                        bulk.Count(b => b.Success));
                    // Every frame in the bulk result is disposed, whether or not that capture
                    // succeeded.
                    foreach (var item in bulk)
                    {
                        item.Frame?.Dispose();
                    }
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // This is reached when the 30-second token fires, or when the test itself raises
            // cancellation.
            _logger.LogWarning("Developer hotkey {Hotkey} timed out", hotkey);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Developer hotkey {Hotkey} threw", hotkey);
        }
    }

    internal void OpenScanAnalysisConsole()
    {
        if (_disposed) return;

        if (_scanAnalysisFormFactory is null)
        {
            _logger.LogWarning(
                "Scan Analysis Console requested but no form factory is registered — " +
                "developer diagnostics are not wired in this build.");
            return;
        }

        try
        {
            // The IsDisposed check covers a form that was disposed without raising FormClosed. In
            // that case a fresh instance is built from the factory.
            if (_scanAnalysisConsole is null || _scanAnalysisConsole.IsDisposed)
            {
                var form = _scanAnalysisFormFactory();
                // Clearing the field on close means the next press builds a new form instead of
                // showing a closed one.
                form.FormClosed += (_, _) => _scanAnalysisConsole = null;
                _scanAnalysisConsole = form;
            }

            // Show, un-minimize, then bring to front and activate, so that a second press raises
            // whatever state the existing window is in.
            if (!_scanAnalysisConsole.Visible)
            {
                _scanAnalysisConsole.Show();
            }

            if (_scanAnalysisConsole.WindowState == FormWindowState.Minimized)
            {
                _scanAnalysisConsole.WindowState = FormWindowState.Normal;
            }

            _scanAnalysisConsole.BringToFront();
            _scanAnalysisConsole.Activate();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open Scan Analysis Console");
        }
    }

    private void OnHotkeyRegistrationChanged(object? sender, TrayHotkeyRegistrationResult result)
    {
        if (result.Success)
        {
            _logger.LogInformation("Registered developer hotkey: {Hotkey}", result.Hotkey);
        }
        else
        {
            _logger.LogWarning(
                "Developer hotkey {Hotkey} could not be registered — another process may own this combination",
                result.Hotkey);
        }
    }

    private static Icon LoadTrayIcon()
    {
        try
        {
            var baseDir = AppContext.BaseDirectory;
            var iconPath = Path.Combine(baseDir, "Resources", "app.ico");
            // The lookup order is Resources\app.ico, then app.ico beside the exe, then the exe's
            // embedded icon, and finally the system shield.
            if (File.Exists(iconPath))
            {
                return new Icon(iconPath);
            }

            // Fall back to any app.ico placed next to the exe (dev runs).
            iconPath = Path.Combine(baseDir, "app.ico");
            if (File.Exists(iconPath))
            {
                return new Icon(iconPath);
            }

            // Last-resort: use the icon embedded in the running exe.
            var exePath = Application.ExecutablePath;
            // This path and the file loads both run inside the try. Any failure drops through to
            // the shield.
            var embedded = Icon.ExtractAssociatedIcon(exePath);
            if (embedded is not null)
            {
                return embedded;
            }
        }
        catch
        {
            // Swallow: we still have SystemIcons.Shield below.
        }

        return SystemIcons.Shield;
    }
}
