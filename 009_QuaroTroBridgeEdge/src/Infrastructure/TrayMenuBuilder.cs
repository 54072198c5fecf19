using System.Runtime.Versioning;
using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Infrastructure;
using QuaroTro.Bridge.Edge.Views;
using QuaroTro.Bridge.Edge.Views.Settings;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Builds the tray right-click menu. Items are stored in a dictionary keyed by
/// <see cref="TrayMenuItemId"/>.
///
/// Returned <see cref="ContextMenuStrip"/> already carries the
/// <see cref="DashboardHeaderPanel"/> as its header widget; callers should
/// invoke <see cref="Refresh"/> after every state-changing event so the
/// header, status indicators, and check marks stay in sync.
/// </summary>
[SupportedOSPlatform("windows7.0")]
public sealed class TrayMenuBuilder
{
    /// <summary>
    /// Lookups by id drive every refresh step. If two items share an id, the later registration
    /// replaces the earlier one.
    /// </summary>
    private readonly Dictionary<TrayMenuItemId, ToolStripItem> _items = new();
    private readonly ITrayMenuActions _actions;
    private readonly DashboardHeaderPanel _dashboardHeader;
    private readonly IScanTelemetry? _telemetry;
    private readonly TrayMenuRefreshContext? _refreshContext;
    private readonly ILogger? _logger;

    public TrayMenuBuilder(ITrayMenuActions actions, DashboardHeaderPanel dashboardHeader)
        : this(actions, dashboardHeader, null)
    {
    }

    public TrayMenuBuilder(ITrayMenuActions actions, DashboardHeaderPanel dashboardHeader, IScanTelemetry? telemetry)
        : this(actions, dashboardHeader, telemetry, refreshContext: null)
    {
    }

    public TrayMenuBuilder(
        ITrayMenuActions actions,
        DashboardHeaderPanel dashboardHeader,
        IScanTelemetry? telemetry,
        TrayMenuRefreshContext? refreshContext,
        ILogger? logger = null)
    {
        // Only actions and the header are required. Without a refresh context every refresh step
        // returns early, so status texts stay as their "…" placeholders and scanner rows keep gray
        // dots.
        _actions = actions ?? throw new ArgumentNullException(nameof(actions));
        _dashboardHeader = dashboardHeader ?? throw new ArgumentNullException(nameof(dashboardHeader));
        _telemetry = telemetry;
        _refreshContext = refreshContext;
        _logger = logger;
    }

    public ContextMenuStrip Build()
    {
        // Build may run more than once. Clearing drops items from any earlier menu, so Refresh
        // only updates the strip returned last.
        _items.Clear();
        var menu = new ContextMenuStrip
        {
            // Shared modern theme across every DropDown in the tree: root and
            // all submenus use the same owner-draw renderer. Every
            // MakeSubmenu helper also pins its own DropDown to the matching
            // renderer + Segoe UI 9.5 font, so cascades stay consistent.
            Renderer = new ModernMenuRenderer(),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
            ShowImageMargin = false,
            ShowCheckMargin = false,
        };

        // Header bar — embedded directly as a control host so it adopts the
        // menu's width without owner-draw overrides.
        var headerHost = new ToolStripControlHost(_dashboardHeader)
        {
            Margin = Padding.Empty,
            AutoSize = false,
            Height = _dashboardHeader.Height,
            Tag = TrayMenuItemId.DashboardHeader,
        };
        // The header is registered under its id so it shows up in EnumerateIds. It is a control
        // host, not a ToolStripMenuItem, so SetLabel never changes it.
        menu.Items.Add(headerHost);
        _items[TrayMenuItemId.DashboardHeader] = headerHost;

        menu.Items.Add(new ToolStripSeparator());

        // Inline Quick Actions section — the section is inlined into the
        // tray right-click root (no submenu) so the most common actions are
        // a single right-click away. The section header and items are still
        // tagged normally so they appear in EnumerateIds() output.
        AddQuickActionsSection(menu);

        menu.Items.Add(new ToolStripSeparator());
        AddDockSubmenu(menu);
        menu.Items.Add(new ToolStripSeparator());
        AddSettingsRoot(menu);
        AddSupportRoot(menu);
        menu.Items.Add(new ToolStripSeparator());
        AddSystemRoot(menu);
        menu.Items.Add(new ToolStripSeparator());
        // The handler captures this Build's menu, so each strip only closes itself.
        menu.Items.Add(MakeLeaf("Close Menu", TrayMenuItemId.CloseMenu, (_, _) => menu.Close(ToolStripDropDownCloseReason.CloseCalled)));

        // Refresh must run after every item is registered, because each refresh step looks items
        // up by id and silently skips any that are missing. This call replaces the "…" placeholder
        // texts.
        Refresh();
        return menu;
    }

    public void Refresh()
    {
        // Steps run in order, and a throw from one ends Refresh and skips the rest. Each step
        // returns early on its own when its data source is null, and the settings-based steps each
        // call Load separately.
        RefreshScannerStatus();
        RefreshHandheld();
        RefreshHealth();
        RefreshDockToggles();
        RefreshStorageLabels();
        RefreshScannerSubmenuLabels();
        RefreshScannerToggleChecks();
    }

    /// <summary>List every item id registered, in display order.</summary>
    public static IReadOnlyList<TrayMenuItemId> EnumerateIds(ToolStrip strip)
    {
        var ids = new List<TrayMenuItemId>();
        // Ids come out depth-first: a submenu's id comes before its children's. Items without a
        // TrayMenuItemId tag, such as separators, are skipped.
        foreach (ToolStripItem item in strip.Items)
        {
            CollectIds(item, ids);
        }
        return ids;
    }

    private static void CollectIds(ToolStripItem item, List<TrayMenuItemId> ids)
    {
        if (item.Tag is TrayMenuItemId id)
        {
            ids.Add(id);
        }
        // Only submenus that actually have children are walked.
        if (item is ToolStripDropDownItem dd && dd.HasDropDownItems)
        {
            foreach (ToolStripItem child in dd.DropDownItems)
            {
                CollectIds(child, ids);
            }
        }
    }

    // ---------- root builders ----------

    private void AddQuickActionsSection(ContextMenuStrip menu)
    {
        menu.Items.Add(MakeSectionHeader("Quick Actions", TrayMenuItemId.QuickActionsHeader));
        menu.Items.Add(MakeLeaf("Open Online Portal", TrayMenuItemId.OpenOnlinePortal, (_, _) => _actions.OpenTenantPortal()));
        menu.Items.Add(MakeLeaf("Cloud Scan", TrayMenuItemId.PhoneLoginQr, (_, _) => _actions.ShowPhoneLoginQr()));
        menu.Items.Add(MakeLeaf("Door Pair", TrayMenuItemId.RemoteScannerQr, (_, _) => _actions.ShowRemoteScannerQr()));
        menu.Items.Add(MakeLeaf("View Past Scans", TrayMenuItemId.ViewPastScans, (_, _) => _actions.ShowShellAt(NavigationTarget.RecentScans)));
        menu.Items.Add(MakeLeaf("Watch List && Ban List", TrayMenuItemId.OpenWatchAndBanList, (_, _) => _actions.ShowShellAt(NavigationTarget.WatchBan)));
        menu.Items.Add(MakeLeaf("Gallery", TrayMenuItemId.OpenGallery, (_, _) => _actions.ShowShellAt(NavigationTarget.Gallery)));

        var chargeback = MakeSubmenu("Chargeback", TrayMenuItemId.ChargebackSubmenu);
        chargeback.DropDownItems.Add(MakeLeaf("Chargeback Documentation", TrayMenuItemId.ChargebackDocumentation, (_, _) => _actions.ShowChargebackCapture()));
        chargeback.DropDownItems.Add(MakeLeaf("View Chargeback Files", TrayMenuItemId.ChargebackFiles, (_, _) => _actions.ShowAdminTab(AdminTab.Chargeback)));
        menu.Items.Add(chargeback);

        var view = MakeSubmenu("View", TrayMenuItemId.ViewSubmenu);
        view.DropDownItems.Add(MakeLeaf("View Capture Log", TrayMenuItemId.ViewCaptureLog, (_, _) => _actions.OpenLocalFile(ResolveCaptureLogPath())));
        view.DropDownItems.Add(MakeLeaf("View OCR Scan Detail Log", TrayMenuItemId.ViewOcrDetailLog, (_, _) => _actions.OpenLocalFile(ResolveOcrDetailLogPath())));
        menu.Items.Add(view);
    }

    private void AddDockSubmenu(ContextMenuStrip menu)
    {
        var dock = MakeSubmenu("Dock", TrayMenuItemId.DockSubmenu);
        // Repaint the dock labels each time the submenu opens so it reflects
        // the current state without waiting for the next Refresh() round-trip.
        dock.DropDownOpening += (_, _) => RefreshDockToggles();

        dock.DropDownItems.Add(MakeLeaf("Hide Dock", TrayMenuItemId.DockToggle, (_, _) => _actions.HideDock()));
        // Explicit show action — lets users recover a Dock that's hidden.
        dock.DropDownItems.Add(MakeLeaf("Show Dock", TrayMenuItemId.DockShow, (_, _) => _actions.ShowDock()));
        // The initial text is a placeholder. RefreshDockToggles rewrites it to "Pin Dock" or
        // "Unpin Dock" from the stored DockPinned flag.
        dock.DropDownItems.Add(MakeLeaf("Unpin Dock", TrayMenuItemId.DockPinToggle, (_, _) => _actions.ToggleDockPinned()));

        menu.Items.Add(dock);
    }

    private void AddScannersSubmenu(ToolStripMenuItem settings)
    {
        var scanners = MakeSubmenu("Scanners", TrayMenuItemId.ScannersSubmenu);

        var status = MakeStatusLabel("System Status: …", TrayMenuItemId.ScannerStatusHeader);
        scanners.DropDownItems.Add(status);
        var handheld = MakeSubmenu("Handheld Scanner", TrayMenuItemId.HandheldSubmenu);
        handheld.DropDownItems.Add(MakeLeaf("Activate Handheld Scanner", TrayMenuItemId.HandheldActivate, async (_, _) =>
        {
            try
            {
                // No ConfigureAwait here, so the continuation resumes on the WinForms
                // synchronization context and Refresh can touch menu items. The lambda is async
                // void, so the catch is the only thing keeping a failure from escaping to the UI
                // thread.
                await _actions.EnableHandheldScannerAsync(CancellationToken.None);
                Refresh();
            }
            catch (Exception ex)
            {
                // On failure Refresh is skipped, so the labels keep their state from before the
                // click.
                _actions.ShowAlert("Handheld scanner", $"Couldn't activate the handheld scanner: {ex.Message}");
            }
        }));
        handheld.DropDownItems.Add(MakeLeaf("Stop Handheld Scanner", TrayMenuItemId.HandheldStop, async (_, _) =>
        {
            try
            {
                await _actions.DisableHandheldScannerAsync(CancellationToken.None);
                Refresh();
            }
            catch (Exception ex)
            {
                _actions.ShowAlert("Handheld scanner", $"Couldn't stop the handheld scanner: {ex.Message}");
            }
        }));
        handheld.DropDownItems.Add(new ToolStripSeparator());
        handheld.DropDownItems.Add(MakeStatusLabel("Status: …", TrayMenuItemId.HandheldStatus));
        scanners.DropDownItems.Add(handheld);

        // Persistent enable toggles for the three scanner families.
        scanners.DropDownItems.Add(MakeScannerStatusToggle("E-Seek M500", TrayMenuItemId.ScannerStatusM500, (_, _) => _actions.ToggleM500Enabled()));
        scanners.DropDownItems.Add(MakeScannerStatusToggle("Norvevo Scanner", TrayMenuItemId.ScannerStatusNorvevo, (_, _) => _actions.ToggleNorvevoEnabled()));
        scanners.DropDownItems.Add(MakeScannerStatusToggle("Belmeza SecureScan", TrayMenuItemId.ScannerStatusBelmeza, (_, _) => _actions.ToggleBelmezaEnabled()));

        settings.DropDownItems.Add(scanners);
    }

    private void AddCameraSubmenu(ToolStripMenuItem settings)
    {
        // Surfaces the two camera-facing destinations as a flat two-leaf
        // submenu instead of a deep nested tree.
        var cameras = MakeSubmenu("Camera", TrayMenuItemId.CameraSubmenu);

        // Toggleable "Webcam Capture" leaf (✓/✗ text prefix, set on refresh).
        cameras.DropDownItems.Add(MakeToggleLeaf("Webcam Capture", TrayMenuItemId.SettingsScannerWebcamCapture, (_, _) => _actions.ToggleWebcamCapture()));
        cameras.DropDownItems.Add(MakeLeaf("Webcam Preview", TrayMenuItemId.SettingsScannerWebcamPreview, (_, _) => _actions.ShowWebcamPreview()));

        settings.DropDownItems.Add(cameras);
    }

    private void AddSettingsRoot(ContextMenuStrip menu)
    {
        var settings = MakeSubmenu("Settings", TrayMenuItemId.SettingsRoot);
        AddScannersSubmenu(settings);
        AddCameraSubmenu(settings);
        AddSyncSubmenu(settings);
        AddStorageSubmenu(settings);
        AddScannerSubmenu(settings);
        AddSecuritySubmenu(settings);
        AddMaintenanceSubmenu(settings);
        AddSystemSettingsSubmenu(settings);
        menu.Items.Add(settings);
    }

    private void AddSyncSubmenu(ToolStripMenuItem settings)
    {
        var sync = MakeSubmenu("Sync & Upload", TrayMenuItemId.SettingsSyncAndUpload);
        // No Refresh follows the sync, so the queue labels only update on the caller's next
        // Refresh.
        sync.DropDownItems.Add(MakeLeaf("Scan for Pending Uploads", TrayMenuItemId.SettingsSyncNow, async (_, _) =>
        {
            // Failures are swallowed here; the tray has no surface of its own
            // for reporting them.
            try { await _actions.StartManualSyncAsync(CancellationToken.None); }
            catch { }
        }));
        // RefreshHealth rewrites this label with the pending count. Clicking it opens the Sync &
        // Upload settings page.
        sync.DropDownItems.Add(MakeLeaf("Upload Queue: …", TrayMenuItemId.SettingsUploadQueueStatus, (_, _) => _actions.ShowSettingsAt(SettingsCategory.SyncUpload)));
        settings.DropDownItems.Add(sync);
    }

    private void AddStorageSubmenu(ToolStripMenuItem settings)
    {
        var storage = MakeSubmenu("Storage", TrayMenuItemId.SettingsStorage);
        storage.DropDownItems.Add(MakeLeaf("Change Storage Location…", TrayMenuItemId.SettingsStorageChangeLocation, (_, _) => _actions.ShowSettingsAt(SettingsCategory.Storage)));
        // These texts are placeholders that RefreshStorageLabels overwrites.
        storage.DropDownItems.Add(MakeLeaf("Day Start Time: …", TrayMenuItemId.SettingsStorageDayStart, (_, _) => _actions.ShowSettingsAt(SettingsCategory.Storage)));
        storage.DropDownItems.Add(MakeLeaf("Scheduled Restart: …", TrayMenuItemId.SettingsStorageScheduledRestart, (_, _) => _actions.ShowSettingsAt(SettingsCategory.Maintenance)));
        settings.DropDownItems.Add(storage);
    }

    private void AddScannerSubmenu(ToolStripMenuItem settings)
    {
        // Single-level submenu: every switch is a flat leaf carrying
        // "✓/✗ <Setting>" text. No deeper nesting — add new switches as
        // additional leaves here.
        var scanner = MakeSubmenu("Scan Options", TrayMenuItemId.SettingsScanner);

        // Only this toggle refreshes itself after the click. The other toggles rely on the caller
        // calling Refresh, as the class summary requires.
        scanner.DropDownItems.Add(MakeToggleLeaf("Handheld Auto-Start", TrayMenuItemId.SettingsScannerHandheldAutoStart, (_, _) => { _actions.ToggleHandheldAutoStart(); Refresh(); }));
        scanner.DropDownItems.Add(new ToolStripSeparator());
        // The Fraud Feedback leaf below is enabled only while this switch is on in stored
        // settings.
        scanner.DropDownItems.Add(MakeToggleLeaf("Document Fraud Analysis", TrayMenuItemId.SettingsScannerOcrVisual, (_, _) => _actions.ToggleOcrVisual()));
        scanner.DropDownItems.Add(MakeToggleLeaf("Fraud Feedback", TrayMenuItemId.SettingsScannerFraudFeedback, (_, _) => _actions.ToggleFraudFeedback()));
        scanner.DropDownItems.Add(new ToolStripSeparator());
        scanner.DropDownItems.Add(MakeToggleLeaf("Profile Image", TrayMenuItemId.SettingsScannerProfileImage, (_, _) => _actions.ToggleProfileImage()));

        settings.DropDownItems.Add(scanner);
    }

    private void AddSecuritySubmenu(ToolStripMenuItem settings)
    {
        var security = MakeSubmenu("Security", TrayMenuItemId.SettingsSecurity);
        security.DropDownItems.Add(MakeLeaf("Set/Change Serial Key", TrayMenuItemId.SettingsSecuritySerialKey, (_, _) => _actions.ShowSettingsAt(SettingsCategory.Security)));
        settings.DropDownItems.Add(security);
    }

    private void AddMaintenanceSubmenu(ToolStripMenuItem settings)
    {
        var maintenance = MakeSubmenu("Maintenance", TrayMenuItemId.SettingsMaintenance);
        maintenance.DropDownItems.Add(MakeLeaf("View System Info", TrayMenuItemId.SettingsMaintenanceSystemInfo, (_, _) => _actions.ShowSettingsAt(SettingsCategory.Maintenance)));
        maintenance.DropDownItems.Add(new ToolStripSeparator());
        maintenance.DropDownItems.Add(MakeLeaf("Health Dashboard", TrayMenuItemId.AdminHealthDashboard, (_, _) => _actions.ShowSettingsAt(SettingsCategory.Health)));
        maintenance.DropDownItems.Add(new ToolStripSeparator());
        // RefreshHealth rewrites this submenu's own text to "System Health: <state>" through
        // SetLabel.
        var health = MakeSubmenu("System Health", TrayMenuItemId.SystemHealthSubmenu);
        health.DropDownItems.Add(MakeStatusLabel("Upload Queue: …", TrayMenuItemId.HealthUploadQueue));
        health.DropDownItems.Add(MakeStatusLabel("Last Upload: …", TrayMenuItemId.HealthLastUpload));
        health.DropDownItems.Add(MakeStatusLabel("ML Sync: …", TrayMenuItemId.HealthMlSync));
        health.DropDownItems.Add(MakeStatusLabel("OCR Engine: …", TrayMenuItemId.HealthOcrEngine));
        health.DropDownItems.Add(MakeStatusLabel("API Server: …", TrayMenuItemId.HealthApiServer));
        maintenance.DropDownItems.Add(health);
        settings.DropDownItems.Add(maintenance);
    }

    private void AddSystemSettingsSubmenu(ToolStripMenuItem settings)
    {
        var updates = MakeSubmenu("Updates", TrayMenuItemId.SettingsSystem);
        updates.DropDownItems.Add(MakeLeaf("Check for Updates", TrayMenuItemId.SettingsSystemCheckForUpdates, async (_, _) =>
        {
            // ConfigureAwait(false) means anything after this await may run off the UI thread.
            // Code added here must not touch menu items without marshalling back first.
            try { await _actions.CheckForUpdatesAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { _logger?.LogWarning(ex, "Tray Check for Updates handler failed"); }
        }));
        settings.DropDownItems.Add(updates);
    }

    private void AddSupportRoot(ContextMenuStrip menu)
    {
        var support = MakeSubmenu("Support", TrayMenuItemId.SupportRoot);
        support.DropDownItems.Add(MakeLeaf("Get Support", TrayMenuItemId.SupportGetSupport, (_, _) => _actions.OpenUrl("https://vendor.example/contactUs.php")));
        support.DropDownItems.Add(MakeLeaf("Documentation", TrayMenuItemId.SupportDocumentation, (_, _) => _actions.OpenUrl("https://vendor.example/support.php")));
        support.DropDownItems.Add(MakeLeaf("Contact Us", TrayMenuItemId.SupportContactUs, (_, _) => _actions.OpenUrl("https://vendor.example/contactUs.php")));
        support.DropDownItems.Add(MakeLeaf("End User Agreement", TrayMenuItemId.SupportEndUserAgreement, (_, _) => _actions.ShowEndUserAgreement()));
        menu.Items.Add(support);
    }

    private void AddSystemRoot(ContextMenuStrip menu)
    {
        // Single application-lifecycle node.
        var system = MakeSubmenu("Application", TrayMenuItemId.SystemRoot);
        system.DropDownItems.Add(MakeLeaf("Restart", TrayMenuItemId.SystemRestartApplication, (_, _) => _actions.RequestRestartFromTray()));
        system.DropDownItems.Add(MakeLeaf("Exit", TrayMenuItemId.SystemShutdown, (_, _) => _actions.RequestShutdownFromTray()));
        menu.Items.Add(system);
    }

    // ---------- refresh ----------

    private void RefreshScannerStatus()
    {
        // With no scanner manager, the header and the three family rows keep their current text
        // and dot.
        var scanners = _refreshContext?.Scanners;
        if (scanners is null)
        {
            return;
        }

        var active = scanners.ActiveScanner;
        var statusText = active is null
            ? "System Status: No scanner"
            : (active.IsConnected
                ? $"System Status: {active.DisplayName} active"
                : $"System Status: {active.DisplayName} offline");

        SetLabel(TrayMenuItemId.ScannerStatusHeader, statusText);

        SetScannerStatusItem(TrayMenuItemId.ScannerStatusM500, "E-Seek M500", scanners, ScannerFamily.M500);
        SetScannerStatusItem(TrayMenuItemId.ScannerStatusNorvevo, "Norvevo Scanner", scanners, ScannerFamily.Norvevo);
        SetScannerStatusItem(TrayMenuItemId.ScannerStatusBelmeza, "Belmeza SecureScan", scanners, ScannerFamily.Belmeza);
    }

    private void SetScannerStatusItem(TrayMenuItemId id, string label, IScannerManager scanners, ScannerFamily family)
    {
        if (!_items.TryGetValue(id, out var item) || item is not ToolStripMenuItem leaf)
        {
            return;
        }

        // This takes the first registered scanner of the family. When none is registered it is
        // null, and the row reads "Not present" unless an earlier check wins.
        var registered = System.Linq.Enumerable.FirstOrDefault(scanners.RegisteredScanners, s => s.Family == family);
        bool isFamilyDisabled = false;
        try
        {
            // Substate computation includes "Inactive" when the user has
            // toggled this family off.
            isFamilyDisabled = _refreshContext?.IsFamilyDisabled?.Invoke(family) == true;
        }
        catch
        {
            // A miswired delegate must not crash the tray refresh path — the
            // family is then treated as enabled.
        }

        // Absent context members are passed as null, which ComputeScannerSubstate treats as no
        // expiry and as activated.
        var (substate, color) = ComputeScannerSubstate(registered, _refreshContext?.CloudConnectivity, _refreshContext?.IsActivated, _refreshContext?.IsExpired, isFamilyDisabled);

        // Leaf is a persistent toggle: prefix the leaf text with a check
        // (when on) or ✗-mark (when off), set Checked for the WinForms default
        // checkbox rendering, and update the status dot.
        var togglePrefix = ResolveFamilyTogglePrefix(family);
        // The ✓/✗ prefix comes from stored settings, while Checked comes from the IsFamilyDisabled
        // delegate. The two are read independently. When settings cannot be read the prefix is
        // empty but Checked is still set.
        leaf.Text = string.IsNullOrEmpty(togglePrefix)
            ? $"{label}: {substate}"
            : $"{togglePrefix}{label}: {substate}";
        leaf.Checked = !isFamilyDisabled;
        // The dot is replaced on every refresh so its colour tracks the substate.
        ReplaceStatusDot(leaf, color);
    }

    /// <summary>
    /// Reads the current persistent-enable state for the given scanner family
    /// from the live settings store and returns the corresponding toggle
    /// prefix — "✓ " when on, "✗ " when off. Returns an empty prefix when the
    /// store is unavailable or cannot be read.
    /// </summary>
    private string ResolveFamilyTogglePrefix(ScannerFamily family)
    {
        var store = _refreshContext?.UserSettings;
        if (store is null)
        {
            return string.Empty;
        }

        try
        {
            var settings = store.Load();
            // Unset flags default differently: M500 and Norvevo count as on, Belmeza as off.
            // Handheld uses its auto-start-on-boot flag, and any other family counts as on.
            var enabled = family switch
            {
                ScannerFamily.M500 => settings.EnableM500 ?? true,
                ScannerFamily.Norvevo => settings.EnableNorvevo ?? true,
                ScannerFamily.Handheld => settings.HandheldAutoStartOnBoot,
                ScannerFamily.Belmeza => settings.EnableBelmeza ?? false,
                _ => true,
            };

            return enabled ? "✓ " : "✗ ";
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Computes the human-readable substate text and status colour for a scanner
    /// family row. <para>
    /// <paramref name="isActivated"/> gates the "Connected" branch: while
    /// activation is pending the row reads "Pending activation" with an
    /// orange dot. A <c>null</c> delegate is treated as activated.
    /// </para></summary>
    internal static (string text, System.Drawing.Color color) ComputeScannerSubstate(IScanner? scanner, ICloudConnectivityMonitor? cloudConnectivity, Func<bool>? isActivated)
        => ComputeScannerSubstate(scanner, cloudConnectivity, isActivated, isExpired: null, isFamilyDisabled: false);

    /// <summary>
    /// Computes the human-readable substate text and status colour for a scanner
    /// family row, accounting for license expiration, pending activation, and
    /// the persistent-enable toggle.
    /// <para>
    /// <paramref name="isExpired"/> gates the "Expired" branch with the highest
    /// precedence: when the license has lapsed the tray surfaces an "Expired"
    /// label + red dot.
    /// </para>
    /// <para>
    /// <paramref name="isActivated"/> comes next: while activation is pending
    /// the row reads "Pending activation" with an orange dot.
    /// </para>
    /// <para>
    /// <paramref name="isFamilyDisabled"/> gates the "Inactive" branch: when the
    /// operator has switched this scanner family off, the tray surfaces an
    /// "Inactive" label + gray dot without implying an offline failure.
    /// </para></summary>
    internal static (string text, System.Drawing.Color color) ComputeScannerSubstate(IScanner? scanner, ICloudConnectivityMonitor? cloudConnectivity, Func<bool>? isActivated, Func<bool>? isExpired, bool isFamilyDisabled)
    {
        // Checks run in a fixed precedence: Expired, then Pending activation, then Inactive, then
        // Not present, then Connected or Offline backup, then Offline. A connected scanner on an
        // expired license therefore reads "Expired" with a red dot. Keep this order if branches
        // are added.
        if (isExpired is not null)
        {
            bool expired;
            try
            {
                // A throwing expiry delegate counts as not expired, so the row falls through to
                // the later checks instead of failing the refresh.
                expired = isExpired();
            }
            catch
            {
                expired = false;
            }

            if (expired)
            {
                return ("Expired", System.Drawing.Color.IndianRed);
            }
        }

        if (isActivated is not null)
        {
            bool activated;
            try
            {
                activated = isActivated();
            }
            catch
            {
                // A throwing delegate should not crash the tray refresh — fall back
                // to the Connected/Offline path so the substate stays informative.
                activated = true;
            }

            // A throwing activation delegate counts as activated, so only an explicit false shows
            // "Pending activation".
            if (!activated)
            {
                return ("Pending activation", System.Drawing.Color.DarkOrange);
            }
        }

        if (isFamilyDisabled)
        {
            return ("Inactive", System.Drawing.Color.Gray);
        }

        if (scanner is null)
        {
            return ("Not present", System.Drawing.Color.Gray);
        }

        if (scanner.IsConnected)
        {
            // A null connectivity monitor counts as online, so a connected scanner with no monitor
            // reads "Connected" rather than "Offline backup".
            if (!(cloudConnectivity?.IsOnline ?? true))
            {
                return ("Offline backup", System.Drawing.Color.DarkOrange);
            }

            return ("Connected", System.Drawing.Color.LimeGreen);
        }

        return ("Offline", System.Drawing.Color.IndianRed);
    }

    private void RefreshHandheld()
    {
        var handheld = _refreshContext?.Handheld;
        if (handheld is null)
        {
            return;
        }

        var enabled = handheld.IsEnabled;
        SetLabel(TrayMenuItemId.HandheldStatus, enabled ? "Status: Active" : "Status: Stopped");
        if (_items.TryGetValue(TrayMenuItemId.HandheldActivate, out var actItem))
        {
            // Activate stays enabled regardless of the current state.
            actItem.Enabled = true;
        }

        if (_items.TryGetValue(TrayMenuItemId.HandheldStop, out var stopItem))
        {
            // Stop is only clickable while the handheld is enabled. Activate is never disabled by
            // this refresh.
            stopItem.Enabled = enabled;
        }
    }

    private void RefreshHealth()
    {
        var health = _refreshContext?.Health;
        if (health is null)
        {
            return;
        }

        // A missing report returns before the upload-queue labels are written. Those labels keep
        // their previous text even when an UploadQueue is available.
        var report = health.LastReport;
        if (report is null)
        {
            return;
        }

        SetLabel(TrayMenuItemId.SystemHealthSubmenu, $"System Health: {DescribeHealth(report.OverallState)}");

        // The null-forgiving operator holds because Health was just read through _refreshContext,
        // which proves the context is non-null.
        var queue = _refreshContext!.UploadQueue;
        if (queue is not null)
        {
            SetLabel(TrayMenuItemId.HealthUploadQueue, $"Upload Queue: {queue.PendingCount} pending");
            // Mirror queue depth on the Settings → Sync & Upload leaf so the
            // settings surface stays in step without a separate refresh path.
            SetLabel(TrayMenuItemId.SettingsUploadQueueStatus, $"Upload Queue: {queue.PendingCount} pending");
            SetLabel(TrayMenuItemId.HealthLastUpload, DescribeLastUpload(queue is BacklogUploader uploader ? uploader.LastUploadedAtUtc : default));
        }
        else
        {
            SetLabel(TrayMenuItemId.HealthUploadQueue, "Upload Queue: —");
            SetLabel(TrayMenuItemId.SettingsUploadQueueStatus, "Upload Queue: —");
            SetLabel(TrayMenuItemId.HealthLastUpload, "Last Upload: —");
        }

        SetHealthLabelFromReport(TrayMenuItemId.HealthMlSync, report, "WatchBan", "ML Sync");
        SetHealthLabelFromReport(TrayMenuItemId.HealthOcrEngine, report, "Ocr", "OCR Engine");
        SetHealthLabelFromReport(TrayMenuItemId.HealthApiServer, report, "Network", "API Server");
    }

    /// <summary>
    /// Render a "Last Upload: …" label from a UTC timestamp (never / just now /
    /// minutes / hours / days thresholds).
    /// </summary>
    internal static string DescribeLastUpload(DateTime lastUploadedUtc)
    {
        // DateTime.MinValue is the "never uploaded" marker. Ages are truncated, not rounded: 59 s
        // gives "just now", 119 min gives "1h ago", 30 h gives "1d ago". A timestamp in the future
        // has a negative age and also reads "just now".
        if (lastUploadedUtc == DateTime.MinValue)
        {
            return "Last Upload: never";
        }

        var ageUtc = DateTime.UtcNow - lastUploadedUtc;
        if (ageUtc < TimeSpan.FromMinutes(1))
        {
            return "Last Upload: just now";
        }
        if (ageUtc < TimeSpan.FromHours(1))
        {
            return $"Last Upload: {(int)ageUtc.TotalMinutes}m ago";
        }
        if (ageUtc < TimeSpan.FromDays(1))
        {
            return $"Last Upload: {(int)ageUtc.TotalHours}h ago";
        }
        return $"Last Upload: {(int)ageUtc.TotalDays}d ago";
    }

    private void SetHealthLabelFromReport(TrayMenuItemId id, AggregateHealthReport report, string checkNameSubstring, string label)
    {
        // This matches the first entry whose key contains the substring, ignoring case, so entry
        // order decides the result when several keys match. With no match, the default pair has a
        // null Key and the label shows "—".
        var entry = System.Linq.Enumerable.FirstOrDefault(report.Entries, kv => kv.Key.Contains(checkNameSubstring, StringComparison.OrdinalIgnoreCase));
        var text = entry.Key is null
            ? $"{label}: —"
            : $"{label}: {DescribeHealth(entry.Value.State)}";
        SetLabel(id, text);
    }

    private void RefreshDockToggles()
    {
        var store = _refreshContext?.UserSettings;
        if (store is null)
        {
            return;
        }

        var settings = store.Load();
        // Pin/Unpin is the only dock label that depends on the stored settings.
        SetLabel(TrayMenuItemId.DockPinToggle, settings.DockPinned ? "Unpin Dock" : "Pin Dock");
    }

    /// <summary>
    /// Repaints the Settings → Storage submenu labels so the leaf-text
    /// values reflect the current persisted settings (Day Start Time: HH:00
    /// and Scheduled Restart). Called on every Refresh().
    /// </summary>
    private void RefreshStorageLabels()
    {
        var store = _refreshContext?.UserSettings;
        if (store is null)
        {
            return;
        }

        var settings = store.Load();
        // Day Start Time leaf — the stored hour is clamped to a valid hour.
        var hour = Math.Clamp(settings.BusinessDayStartHour, 0, 23);
        SetLabel(TrayMenuItemId.SettingsStorageDayStart, $"Day Start Time: {hour:D2}:00");

        // Scheduled Restart leaf — reuses the shared description formatter,
        // falling back to the default restart time when none is stored.
        var restartTime = settings.ScheduledRestartTime ?? UserSettings.DefaultScheduledRestartTime;
        SetLabel(
            TrayMenuItemId.SettingsStorageScheduledRestart,
            "Scheduled Restart: " + TimeDescriptionFormatter.DescribeHourMinute(restartTime.Hour, restartTime.Minute));
    }

    private void RefreshScannerSubmenuLabels()
    {
        var store = _refreshContext?.UserSettings;
        if (store is null)
        {
            return;
        }

        var settings = store.Load();

        // The OCR-visual master switch gates fraud feedback: when off,
        // fraud feedback has no signal source and is disabled.
        var ocrVisual = settings.OcrVisualEnabled;
        if (_items.TryGetValue(TrayMenuItemId.SettingsScannerFraudFeedback, out var fraudItem))
        {
            // Fraud Feedback is greyed out while Document Fraud Analysis is off. Its ✓/✗ text is
            // still written by RefreshScannerToggleChecks.
            fraudItem.Enabled = ocrVisual;
        }
    }

    /// <summary>
    /// Repaints the persistent-toggle leaves on the Scan Options submenu and
    /// the Webcam Capture leaf on the Camera submenu.
    ///
    /// Each leaf prefixes its Text with "✓ " or "✗ " so state is visible at
    /// a glance, and sets <c>Checked</c> so the WinForms checkbox renders.
    /// The webcam leaf follows the live webcam capture state when available,
    /// otherwise the stored setting.
    /// </summary>
    private void RefreshScannerToggleChecks()
    {
        var store = _refreshContext?.UserSettings;
        if (store is null)
        {
            return;
        }

        var settings = store.Load();
        var handheldChecked = settings.HandheldAutoStartOnBoot;
        SetScannerToggleLabel(TrayMenuItemId.SettingsScannerHandheldAutoStart, "Handheld Auto-Start", handheldChecked);
        // The live webcam state wins over the stored flag when a WebcamCapture source is present.
        SetScannerToggleLabel(TrayMenuItemId.SettingsScannerWebcamCapture, "Webcam Capture", _refreshContext!.WebcamCapture?.IsEnabled ?? settings.WebcamCaptureEnabled);
        SetScannerToggleLabel(TrayMenuItemId.SettingsScannerOcrVisual, "Document Fraud Analysis", settings.OcrVisualEnabled);
        SetScannerToggleLabel(TrayMenuItemId.SettingsScannerFraudFeedback, "Fraud Feedback", settings.FraudFeedbackEnabled);
        SetScannerToggleLabel(TrayMenuItemId.SettingsScannerProfileImage, "Profile Image", settings.ProfileImageEnabled);
    }

    private void SetScannerToggleLabel(TrayMenuItemId id, string label, bool enabled)
    {
        if (!_items.TryGetValue(id, out var item) || item is not ToolStripMenuItem leaf)
        {
            return;
        }

        // The text is rebuilt from the bare label each time, so the prefix never stacks.
        var prefix = enabled ? "✓ " : "✗ ";
        leaf.Text = $"{prefix}{label}";
        leaf.Checked = enabled;
    }

    /// <summary>
    /// Any state outside the three named ones reads "Unknown".
    /// </summary>
    private static string DescribeHealth(HealthState state) => state switch
    {
        HealthState.Healthy => "Healthy",
        HealthState.Degraded => "Degraded",
        HealthState.Unhealthy => "Unhealthy",
        _ => "Unknown",
    };

    // ---------- plumbing ----------

    private static string ResolveLogsDirectory()
    {
        return ErrorReportingOptions.ResolveDefaultSerilogDirectory();
    }

    /// <summary>
    /// Resolves the newest <c>bridge-edge-*.log</c> file in the logs
    /// directory. Falls back to the today-named path when the directory has
    /// no matching log file yet.
    /// </summary>
    internal string ResolveCaptureLogPath()
    {
        // The capture log and the OCR detail log resolve to the same file.
        return ResolveNewestEdgeLogPath();
    }

    internal static string ResolveInstalledEulaPath()
    {
        // The EULA is looked up next to the running application's files.
        return Path.Combine(AppContext.BaseDirectory, "EULA.rtf");
    }

    /// <summary>
    /// Resolves the OCR detail log. OCR analysis lines are written to the
    /// main log, so this uses the newest main-log resolution.
    /// </summary>
    internal string ResolveOcrDetailLogPath()
    {
        return ResolveNewestEdgeLogPath();
    }

    /// <summary>
    /// Scans the logs directory for the newest <c>bridge-edge-*.log</c> file
    /// and returns its absolute path. Falls back to the today-named path
    /// when no match is on disk.
    /// </summary>
    internal string ResolveNewestEdgeLogPath()
    {
        return ResolveNewestEdgeLogPath(ResolveLogsDirectory());
    }

    internal static string ResolveNewestEdgeLogPath(string logsDirectory)
    {
        string? winner = null;
        if (Directory.Exists(logsDirectory))
        {
            // This picks the most recently written matching file. When the directory is missing or
            // empty it falls back to a name built from today's local date, which may not exist on
            // disk yet.
            winner = Directory.EnumerateFiles(logsDirectory, "bridge-edge-*.log")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }

        return winner ?? Path.Combine(logsDirectory, $"bridge-edge-{DateTime.Now:yyyyMMdd}.log");
    }

    private void SetLabel(TrayMenuItemId id, string text)
    {
        if (_items.TryGetValue(id, out var item) && item is ToolStripMenuItem tsi)
        {
            tsi.Text = text;
        }
    }

    private static void ReplaceStatusDot(ToolStripMenuItem item, System.Drawing.Color color)
    {
        var existing = item.Image;
        // The new bitmap is assigned before the old one is disposed, so the item never holds a
        // disposed image.
        var replacement = new Bitmap(8, 8);
        using (var g = Graphics.FromImage(replacement))
        using (var b = new SolidBrush(color))
        {
            g.FillEllipse(b, 0, 0, 8, 8);
        }
        item.Image = replacement;
        existing?.Dispose();
    }

    // ---------- item factories ----------

    private ToolStripMenuItem MakeLeaf(string text, TrayMenuItemId id, EventHandler handler)
    {
        // The click handler is wrapped so each click records a UiInteraction
        // event tagged with the kebab-case form of the TrayMenuItemId
        // (e.g. OpenOnlinePortal -> open-online-portal).
        var item = new ToolStripMenuItem(text)
        {
            Padding = new Padding(12, 8, 12, 8),
            ForeColor = Color.FromArgb(235, 235, 235),
            Tag = id,
        };
        // When no telemetry was supplied, the handler is attached unwrapped.
        var wrappedHandler = WrapWithTelemetry(id, handler);
        item.Click += wrappedHandler;
        _items[id] = item;
        return item;
    }

    /// <summary>
    /// Leaf factory for persistent-state toggles. Same as
    /// <see cref="MakeLeaf"/> but with <see cref="ToolStripMenuItem.CheckOnClick"/>
    /// off; the check state and text prefix are set by
    /// RefreshScannerToggleChecks.
    /// </summary>
    private ToolStripMenuItem MakeToggleLeaf(string text, TrayMenuItemId id, EventHandler handler)
    {
        var item = new ToolStripMenuItem(text)
        {
            Padding = new Padding(12, 8, 12, 8),
            ForeColor = Color.FromArgb(235, 235, 235),
            Tag = id,
            CheckOnClick = false,
        };
        var wrappedHandler = WrapWithTelemetry(id, handler);
        item.Click += wrappedHandler;
        _items[id] = item;
        return item;
    }

    /// <summary>
    /// Wraps the leaf's activation handler with a UiInteraction telemetry
    /// recording. Verb is the kebab-case form of the TrayMenuItemId enum
    /// value. When the builder was constructed without an IScanTelemetry,
    /// the inner handler is returned unchanged.
    /// </summary>
    private EventHandler WrapWithTelemetry(TrayMenuItemId id, EventHandler inner)
    {
        if (_telemetry is null)
        {
            return inner;
        }
        var telemetry = _telemetry;
        var action = ToActionVerb(id);
        // The interaction is recorded before the inner handler runs, so a click counts even if the
        // action then throws.
        return (sender, args) =>
        {
            try
            {
                telemetry.RecordUiInteraction(UiSurface.TrayMenu, action, null);
            }
            catch
            {
                // Telemetry is best-effort. Never block a button click on a
                // telemetry failure.
            }
            inner(sender, args);
        };
    }

    /// <summary>
    /// Convert a <see cref="TrayMenuItemId"/> enum value (PascalCase) into
    /// a stable kebab-case verb label for per-action aggregation and log
    /// filters.
    /// </summary>
    internal static string ToActionVerb(TrayMenuItemId id)
    {
        // The verb comes from the enum member name, so renaming a TrayMenuItemId member changes
        // the telemetry verb and splits its history. Each capital after the first gets a hyphen:
        // PhoneLoginQr becomes phone-login-qr, and HealthOcrEngine becomes health-ocr-engine.
        var s = id.ToString();
        var sb = new System.Text.StringBuilder(s.Length + 4);
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (char.IsUpper(c) && i > 0)
            {
                sb.Append('-');
            }
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    private ToolStripMenuItem MakeSubmenu(string text, TrayMenuItemId id)
    {
        var item = new ToolStripMenuItem(text)
        {
            Padding = new Padding(12, 8, 12, 8),
            ForeColor = Color.FromArgb(235, 235, 235),
            Tag = id,
            DropDownDirection = ToolStripDropDownDirection.Left,
        };
        var sub = item;
        // Modern rendering for every cascading submenu so the tray shell
        // reads as one continuous dropdown at any depth. Matching the root
        // menu's ModernMenuRenderer + Segoe UI 9.5 font keeps every level of
        // the cascade in the same visual register.
        var dropDown = new ToolStripDropDownMenu
        {
            Renderer = new ModernMenuRenderer(),
            ShowImageMargin = false,
            ShowCheckMargin = false,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
        };
        // This replaces the default dropdown so each level uses the same renderer and font as the
        // root.
        sub.DropDown = dropDown;
        _items[id] = item;
        return item;
    }

    /// <summary>
    /// Renders a section title inline inside a menu (no submenu, no
    /// dropdown) as a disabled item that participates in the
    /// EnumerateIds() output.
    /// </summary>
    private ToolStripMenuItem MakeSectionHeader(string text, TrayMenuItemId id)
    {
        // A disabled header cannot be clicked and gets no click handler, so it records no
        // telemetry.
        var item = new ToolStripMenuItem(text)
        {
            Enabled = false,
            ForeColor = Color.FromArgb(120, 120, 130),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            Padding = new Padding(12, 4, 12, 4),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Tag = id,
        };
        _items[id] = item;
        return item;
    }

    /// <summary>
    /// Renders a non-clickable status row inline inside a submenu so
    /// operators read each sub-cluster's status as part of the dropdown.
    /// </summary>
    private ToolStripMenuItem MakeStatusLabel(string text, TrayMenuItemId id)
    {
        var item = new ToolStripMenuItem(text)
        {
            Enabled = false,
            ForeColor = Color.FromArgb(200, 200, 210),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
            Padding = new Padding(10, 4, 10, 4),
            Tag = id,
        };
        _items[id] = item;
        return item;
    }

    private ToolStripMenuItem MakeStatusItem(string label, string status, System.Drawing.Color statusColor, TrayMenuItemId id)
    {
        var item = new ToolStripMenuItem(label + ": " + status)
        {
            Enabled = false,
            ForeColor = Color.FromArgb(200, 200, 210),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
            Padding = new Padding(10, 4, 10, 4),
            Tag = id,
        };
        // Tiny colored dot as the leading image so the row reads visually without
        // overloading the menu text.
        var dot = new Bitmap(8, 8);
        using (var g = Graphics.FromImage(dot))
        using (var b = new SolidBrush(statusColor))
        {
            g.FillEllipse(b, 0, 0, 8, 8);
        }
        item.Image = dot;
        _items[id] = item;
        return item;
    }

    /// <summary>
    /// Family-level on/off toggle leaf rendered under <c>Scanners</c>
    /// alongside the handheld submenu. Text is initialised to
    /// <c>label + ": …"</c> and rewritten by <see cref="RefreshScannerStatus"/>
    /// to surface the substate plus a ✓/✗ toggle prefix. Has a status dot in
    /// the leading image slot.
    /// </summary>
    private ToolStripMenuItem MakeScannerStatusToggle(string label, TrayMenuItemId id, EventHandler handler)
    {
        // The text is a placeholder until RefreshScannerStatus writes "<prefix><label>:
        // <substate>". The gray dot likewise stands until the first refresh.
        var item = new ToolStripMenuItem(label + ": …")
        {
            Padding = new Padding(10, 4, 10, 4),
            ForeColor = Color.FromArgb(235, 235, 235),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
            Tag = id,
            CheckOnClick = false,
        };
        var wrappedHandler = WrapWithTelemetry(id, handler);
        item.Click += wrappedHandler;
        var dot = new Bitmap(8, 8);
        using (var g = Graphics.FromImage(dot))
        using (var b = new SolidBrush(Color.Gray))
        {
            g.FillEllipse(b, 0, 0, 8, 8);
        }
        item.Image = dot;
        _items[id] = item;
        return item;
    }
}
