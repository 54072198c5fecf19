/*
 * Hosts two tabbed lists, ban and watch, each a RowListView whose rows are painted by hand from
 * WatchBanEntry items read from the watch/ban service. On Load and on each ListUpdated event it
 * refreshes the freshness labels, repopulates both lists and, in the background, rebuilds the sets
 * of identity keys still queued in the SQLite outbox, so those rows get an amber stripe. Adding
 * goes through a dialog overlay and the entry-add service. Selecting or activating a row opens a
 * detail overlay that can start removal, note entry or a full-scan view. Removal and full-scan
 * viewing pass an admin-PIN gate, and removal deletes on the cloud before it touches the local
 * cache.
 */
using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Security;
using QuaroTro.Bridge.Edge.Core.Storage;
using QuaroTro.Bridge.Edge.Core.UserAnnotations;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using QuaroTro.Bridge.Edge.Forms;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Overlays;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Views;

/// <summary>
/// Watch &amp; Ban list management view — displays ban and watch list entries with sync status,
/// add and remove operations. Removal requires admin PIN verification.
/// </summary>
public sealed class WatchBanView : UserControl
{
    /// <summary>
    /// Index of the Last Name column, used both to pick its text in the paint switch and to draw
    /// that one column in the bold row font.
    /// </summary>
    private const int LastNameColumnIndex = 2;
    /// <summary>
    /// Width of the colored bar painted at the left edge of each entry row; its color marks the
    /// list type or a pending cloud sync.
    /// </summary>
    private const int RowStripeWidthPx = 4;
    /// <summary>
    /// Total horizontal padding for non-first cells: InsetCellRect shifts them 5 px right and
    /// shrinks them by this value, leaving 5 px on each side.
    /// </summary>
    private const int CellHPaddingPx = 10;

    private readonly IThemeProvider _theme;
    private readonly IWatchBanListService _watchBanService;
    /// <summary>
    /// Concrete in-memory cache, held apart from the service interface because RemoveEntryAsync
    /// must drop an entry locally after the cloud delete succeeds.
    /// </summary>
    private readonly InMemoryWatchBanListService _localCache;
    private readonly IWatchBanCloudOperations _cloudOps;
    private readonly IWatchBanEntryAddService _entryAddService;
    private readonly IAdminPinService _adminPin;
    private readonly IAdminPinBypass _pinBypass;
    private readonly ISessionQueryService _sessionQuery;
    private readonly IShellCloudProfileOpener? _profileOpener;
    private readonly IShellScanResultNavigator? _scanResultNavigator;
    private readonly IUserAnnotationStore? _annotations;
    private readonly INoteSyncService? _noteSync;
    /// <summary>
    /// Source of the pending-sync indicator; when null, both pending key sets are cleared and no
    /// row is ever striped amber.
    /// </summary>
    private readonly SqliteWatchBanOutboxStore? _watchBanOutbox;
    private readonly ProfileImageCache? _profileImageCache;
    private readonly IProfileStore? _profileStore;
    private readonly ICloudProfileLookup? _profileLookup;
    private readonly ICloudConnectivityMonitor? _connectivity;
    private readonly ISessionStore _sessionStore;
    private readonly ILogger<WatchBanView> _logger;

    private readonly RoundedFlatButton _banTabButton;
    private readonly RoundedFlatButton _watchTabButton;
    private readonly Panel _banTabPanel;
    private readonly Panel _watchTabPanel;
    private readonly Label _banStatusLabel;
    private readonly Label _watchStatusLabel;
    private readonly RowListView _banListView;
    private readonly RowListView _watchListView;
    private readonly RoundedFlatButton _banRemoveButton;
    private readonly RoundedFlatButton _watchRemoveButton;
    private readonly Font _rowFont;
    private readonly Font _rowFontBold;

    /// <summary>
    /// Which tab is showing; SetActiveTab compares against it so clicking the tab that is already
    /// active does no repopulation.
    /// </summary>
    private WatchBanListType _activeList;
    /// <summary>
    /// Identity keys of ban entries still queued in the outbox. The whole set is replaced, not
    /// mutated, when refreshed, so the painter never sees a half-built set.
    /// </summary>
    private HashSet<string> _pendingCloudBanKeys = new(StringComparer.Ordinal);
    private HashSet<string> _pendingCloudWatchKeys = new(StringComparer.Ordinal);

    /// <summary>
    /// Theme, the list and cloud services, PIN services, session query and logger are required and
    /// throw ArgumentNullException when null. The rest are optional and stay null, which turns off
    /// notes, pending stripes and profile features, except the session store, which falls back to
    /// an unlogged DPAPI store.
    /// </summary>
    public WatchBanView(
        IThemeProvider theme,
        IWatchBanListService watchBanService,
        InMemoryWatchBanListService localCache,
        IWatchBanCloudOperations cloudOps,
        IWatchBanEntryAddService entryAddService,
        IAdminPinService adminPin,
        IAdminPinBypass pinBypass,
        ISessionQueryService sessionQuery,
        IShellCloudProfileOpener profileOpener,
        IShellScanResultNavigator scanResultNavigator,
        ILogger<WatchBanView> logger,
        IUserAnnotationStore? annotations = null,
        INoteSyncService? noteSync = null,
        SqliteWatchBanOutboxStore? watchBanOutbox = null,
        ProfileImageCache? profileImageCache = null,
        IProfileStore? profileStore = null,
        ICloudProfileLookup? profileLookup = null,
        ICloudConnectivityMonitor? connectivity = null,
        ISessionStore? sessionStore = null)
    {
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        _watchBanService = watchBanService ?? throw new ArgumentNullException(nameof(watchBanService));
        _localCache = localCache ?? throw new ArgumentNullException(nameof(localCache));
        _cloudOps = cloudOps ?? throw new ArgumentNullException(nameof(cloudOps));
        _entryAddService = entryAddService ?? throw new ArgumentNullException(nameof(entryAddService));
        _adminPin = adminPin ?? throw new ArgumentNullException(nameof(adminPin));
        _pinBypass = pinBypass ?? throw new ArgumentNullException(nameof(pinBypass));
        _sessionQuery = sessionQuery ?? throw new ArgumentNullException(nameof(sessionQuery));
        _profileOpener = profileOpener;
        _scanResultNavigator = scanResultNavigator;
        _annotations = annotations;
        _noteSync = noteSync;
        _watchBanOutbox = watchBanOutbox;
        _profileImageCache = profileImageCache;
        _profileStore = profileStore;
        _profileLookup = profileLookup;
        _connectivity = connectivity;
        _sessionStore = sessionStore ?? DpapiSessionStore.CreateUnlogged();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // The view fills its parent; the title, tab bar and tab container below are docked inside
        // it.
        BackColor = theme.Colors.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(16);

        // These two row fonts are shared by every painted row of both lists and are released in
        // Dispose.
        _rowFont = new Font(theme.FontFamily, theme.FontSizeSmall);
        _rowFontBold = new Font(theme.FontFamily, theme.FontSizeSmall, FontStyle.Bold);

        var titleLabel = new Label
        {
            Text = "Watch & Ban Lists",
            Font = new Font(theme.FontFamily, theme.FontSizeTitle, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            Dock = DockStyle.Top,
            Height = 44,
        };

        var tabBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 56,
            BackColor = theme.Colors.Background,
            Padding = new Padding(0, 8, 0, 8),
        };

        // The ban tab starts in the active style and its panel starts visible, matching the
        // initial layout set further down.
        _banTabButton = BuildTabButton("Ban List", isActive: true);
        _banTabButton.Location = new Point(0, 8);
        _banTabButton.Click += (_, _) => SetActiveTab(WatchBanListType.Ban);

        _watchTabButton = BuildTabButton("Watch List", isActive: false);
        // The watch tab button sits directly right of the ban button with an 8 px gap; with 160 px
        // buttons it lands at x = 168.
        _watchTabButton.Location = new Point(_banTabButton.Width + 8, 8);
        _watchTabButton.Click += (_, _) => SetActiveTab(WatchBanListType.Watch);

        tabBar.Controls.Add(_banTabButton);
        tabBar.Controls.Add(_watchTabButton);

        var tabContainer = new Panel { Dock = DockStyle.Fill, BackColor = theme.Colors.Background };

        (_banTabPanel, _banStatusLabel, _banListView, _banRemoveButton) = CreateListTab(WatchBanListType.Ban);
        (_watchTabPanel, _watchStatusLabel, _watchListView, _watchRemoveButton) = CreateListTab(WatchBanListType.Watch);

        _banTabPanel.Visible = true;
        _watchTabPanel.Visible = false;

        tabContainer.Controls.Add(_banTabPanel);
        tabContainer.Controls.Add(_watchTabPanel);

        // WinForms docks controls in reverse order of the Controls collection, so adding the fill
        // container first and the title last puts the title on top, the tab bar under it, and the
        // lists in the remaining space.
        Controls.Add(tabContainer);
        Controls.Add(tabBar);
        Controls.Add(titleLabel);

        // Initial data is loaded only once the handle exists. The ListUpdated subscription is made
        // after the first population so an update cannot arrive against empty controls.
        Load += (_, _) =>
        {
            RefreshStatus();
            PopulateList(WatchBanListType.Ban);
            PopulateList(WatchBanListType.Watch);
            RefreshPendingCloudSyncKeysFireAndForget();
            _watchBanService.ListUpdated += OnListUpdated;
        };

        // Unsubscribes from the long-lived service event so a disposed view is not called back.
        Disposed += (_, _) =>
        {
            _watchBanService.ListUpdated -= OnListUpdated;
        };
    }

    /// <summary>
    /// Disposes only the two shared row fonts when disposing is true, then lets the base class
    /// release child controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _rowFont.Dispose();
            _rowFontBold.Dispose();
        }
        base.Dispose(disposing);
    }

    // ── Tab management ─────────────────────────────────────────────

    private RoundedFlatButton BuildTabButton(string text, bool isActive) => new()
    {
        Text = text,
        Size = new Size(160, 40),
        Font = new Font(_theme.FontFamily, _theme.FontSizeNormal, FontStyle.Bold),
        BackColor = isActive ? _theme.Colors.AccentPrimary : _theme.Colors.SurfaceElevated,
        ForeColor = isActive ? Color.White : _theme.Colors.TextSecondary,
        Cursor = Cursors.Hand,
        FlatAppearance = { MouseOverBackColor = isActive ? BlendMix(_theme.Colors.AccentPrimary, Color.White, 0.08f) : BlendMix(_theme.Colors.SurfaceElevated, Color.White, 0.1f), MouseDownBackColor = isActive ? BlendMix(_theme.Colors.AccentPrimary, Color.Black, 0.1f) : BlendMix(_theme.Colors.SurfaceElevated, Color.Black, 0.08f) },
    };

    /// <summary>
    /// Switches tab button styles and panel visibility, then repopulates the newly shown list and
    /// refreshes both status labels.
    /// </summary>
    private void SetActiveTab(WatchBanListType listType)
    {
        if (_activeList == listType) return;
        _activeList = listType;
        ApplyTabButtonState(_banTabButton, listType == WatchBanListType.Ban);
        ApplyTabButtonState(_watchTabButton, listType == WatchBanListType.Watch);
        _banTabPanel.Visible = listType == WatchBanListType.Ban;
        _watchTabPanel.Visible = listType == WatchBanListType.Watch;
        PopulateList(listType);
        RefreshStatus();
    }

    /// <summary>
    /// Applies the same active/inactive color scheme used by BuildTabButton to an existing button,
    /// then invalidates it so the owner-drawn button repaints with the new colors.
    /// </summary>
    private void ApplyTabButtonState(RoundedFlatButton button, bool isActive)
    {
        button.BackColor = isActive ? _theme.Colors.AccentPrimary : _theme.Colors.SurfaceElevated;
        button.ForeColor = isActive ? Color.White : _theme.Colors.TextSecondary;
        button.FlatAppearance.MouseOverBackColor = isActive ? BlendMix(_theme.Colors.AccentPrimary, Color.White, 0.08f) : BlendMix(_theme.Colors.SurfaceElevated, Color.White, 0.1f);
        button.FlatAppearance.MouseDownBackColor = isActive ? BlendMix(_theme.Colors.AccentPrimary, Color.Black, 0.1f) : BlendMix(_theme.Colors.SurfaceElevated, Color.Black, 0.08f);
        button.Invalidate();
    }

    // ── List creation ──────────────────────────────────────────────

    private (Panel Tab, Label StatusLabel, RowListView ListView, RoundedFlatButton RemoveButton) CreateListTab(WatchBanListType listType)
    {
        var listName = listType == WatchBanListType.Ban ? "Ban List" : "Watch List";
        var tab = new Panel { Dock = DockStyle.Fill, BackColor = _theme.Colors.Background, Padding = new Padding(0, 12, 0, 0) };

        var statusLabel = new Label
        {
            Text = $"{listName} sync status: checking...",
            Font = new Font(_theme.FontFamily, _theme.FontSizeNormal),
            ForeColor = _theme.Colors.TextSecondary,
            Dock = DockStyle.Top,
            Height = 36,
            Padding = new Padding(4, 6, 0, 0),
        };

        // Default stripe color for this list's rows: the deny verdict color for bans, the review
        // verdict color for watches. PaintWatchBanRow replaces it with amber for pending rows.
        var stripeColor = listType == WatchBanListType.Ban ? _theme.Colors.VerdictDeny : _theme.Colors.VerdictReview;

        var listView = new RowListView
        {
            Dock = DockStyle.Fill,
            Theme = _theme,
            Logger = _logger,
            RowHeight = 40,
            HeaderHeight = 32,
            Font = _rowFont,
            Columns = new[]
            {
                new RowListColumn { Text = "ID Number", Width = 240 },
                new RowListColumn { Text = "First Name", Width = 130 },
                new RowListColumn { Text = "Last Name", Width = 130 },
                new RowListColumn { Text = "Date of Birth", Width = 120 },
                new RowListColumn { Text = "Reason", Width = 220 },
                new RowListColumn { Text = "Added Date", Width = 140 },
                new RowListColumn { Text = "Retention Days", Width = 110, TextAlign = HorizontalAlignment.Right },
                new RowListColumn { Text = "Permanent", Width = 90 },
            },
        };

        // Rows are drawn by PaintWatchBanRow; the lambda captures this tab's list type and default
        // stripe so one method serves both lists.
        listView.PaintRowContent += (in RowPaintContext ctx) => PaintWatchBanRow(in ctx, listType, stripeColor);

        var actionBar = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 68,
            BackColor = _theme.Colors.Surface,
            Padding = new Padding(12, 12, 12, 12),
        };

        var addButtonColor = listType == WatchBanListType.Ban ? _theme.Colors.BadgeBan : _theme.Colors.BadgeWatch;

        var addButton = new RoundedFlatButton
        {
            Text = $"Add to {listName}",
            Font = new Font(_theme.FontFamily, _theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = addButtonColor,
            Size = new Size(180, 44),
            Location = new Point(12, 12),
            Cursor = Cursors.Hand,
        };
        addButton.FlatAppearance.MouseOverBackColor = BlendMix(addButtonColor, Color.White, 0.1f);
        addButton.FlatAppearance.MouseDownBackColor = BlendMix(addButtonColor, Color.Black, 0.1f);
        // The handler is async void by nature of the event; exceptions from the add service are
        // caught inside AddEntryAsync.
        addButton.Click += async (_, _) => await AddEntryAsync(listType);

        // Remove starts disabled and is enabled only while a WatchBanEntry row is selected, so
        // placeholder rows cannot be removed.
        var removeButton = new RoundedFlatButton
        {
            Text = "Remove",
            Font = new Font(_theme.FontFamily, _theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = _theme.Colors.TextPrimary,
            BackColor = _theme.Colors.SurfaceElevated,
            Size = new Size(120, 44),
            Location = new Point(200, 12),
            Cursor = Cursors.Hand,
            Enabled = false,
        };
        removeButton.FlatAppearance.MouseOverBackColor = BlendMix(_theme.Colors.SurfaceElevated, Color.White, 0.12f);
        removeButton.FlatAppearance.MouseDownBackColor = BlendMix(_theme.Colors.SurfaceElevated, Color.Black, 0.08f);
        removeButton.Click += async (_, _) => await RemoveEntryAsync(listType);

        // A selection both toggles Remove and opens the detail overlay. Selecting the empty-state
        // placeholder yields no WatchBanEntry, so Remove stays disabled and nothing opens.
        listView.SelectionChanged += (rowIndex) =>
        {
            var entry = listView.GetItemTag(rowIndex) as WatchBanEntry;
            removeButton.Enabled = entry != null;
            if (entry != null)
            {
                ShowEntryDetail(entry, listType);
            }
        };

        // Activation of an entry row, as well as selection, opens the detail overlay.
        listView.ItemActivated += (rowIndex) =>
        {
            if (listView.GetItemTag(rowIndex) is WatchBanEntry entry)
            {
                ShowEntryDetail(entry, listType);
            }
        };

        // Same reverse dock order as the main view: the list view is added first so the action bar
        // and status label take their edges before it fills.
        actionBar.Controls.AddRange(new Control[] { addButton, removeButton });
        tab.Controls.Add(listView);
        tab.Controls.Add(actionBar);
        tab.Controls.Add(statusLabel);

        return (tab, statusLabel, listView, removeButton);
    }

    /// <summary>
    /// Paints one row. Placeholder tags get a single line of secondary-colored text, tags of other
    /// types are skipped, and entries get a left stripe plus eight cell texts.
    /// </summary>
    private void PaintWatchBanRow(in RowPaintContext ctx, WatchBanListType listType, Color defaultStripe)
    {
        var theme = ctx.Theme;
        var g = ctx.Graphics;
        var rowBounds = ctx.RowBounds;

        if (ctx.Tag is EmptyStatePlaceholder placeholder)
        {
            // The placeholder message spans the whole row width inset by CellHPaddingPx on both
            // sides, ignoring the column layout.
            var textRect = new Rectangle(
                rowBounds.X + CellHPaddingPx,
                rowBounds.Y,
                rowBounds.Width - CellHPaddingPx * 2,
                rowBounds.Height);
            DrawingHelper.DrawCellText(g, textRect, placeholder.Message, _rowFont, theme.Colors.TextSecondary, HorizontalAlignment.Left);
            return;
        }

        if (ctx.Tag is not WatchBanEntry entry)
        {
            return;
        }

        // The entry's identity key is looked up in the pending set for this list; a hit turns the
        // stripe amber to show the entry is still waiting for cloud sync.
        var identityKey = WatchBanIdentityMatcher.BuildIdentityKey(entry);
        var pendingSet = listType == WatchBanListType.Ban ? _pendingCloudBanKeys : _pendingCloudWatchKeys;
        var stripeColor = pendingSet.Contains(identityKey) ? _theme.Colors.HealthAmber : defaultStripe;

        // A fully transparent stripe color skips the fill, so a theme can turn the stripe off.
        if (stripeColor.A > 0)
        {
            using var stripeBrush = new SolidBrush(stripeColor);
            g.FillRectangle(stripeBrush, rowBounds.X, rowBounds.Y, RowStripeWidthPx, rowBounds.Height);
        }

        var textColor = theme.Colors.TextPrimary;

        for (var c = 0; c < ctx.ColumnRects.Length; c++)
        {
            var cellRect = InsetCellRect(ctx.ColumnRects[c], isFirstColumn: c == 0);
            // Missing optional fields show "N/A". The added time is converted from UTC to local
            // time, and retention shows a number only when above zero: 30 shows "30", while 0 or a
            // negative value shows "N/A".
            var text = c switch
            {
                0 => entry.IdNumber ?? "N/A",
                1 => entry.FirstName ?? "N/A",
                LastNameColumnIndex => entry.LastName ?? "N/A",
                3 => entry.DateOfBirth?.ToString("yyyy-MM-dd") ?? "N/A",
                4 => entry.Reason ?? "N/A",
                5 => entry.AddedAtUtc.ToLocalTime().ToString("MM/dd/yyyy HH:mm"),
                6 => entry.RetentionDays > 0 ? entry.RetentionDays.ToString(System.Globalization.CultureInfo.InvariantCulture) : "N/A",
                7 => entry.IsPermanent ? "Yes" : "No",
                _ => string.Empty,
            };

            var font = c == LastNameColumnIndex ? _rowFontBold : _rowFont;
            var align = c == 6 ? HorizontalAlignment.Right : HorizontalAlignment.Left;

            DrawingHelper.DrawCellText(g, cellRect, text, font, textColor, align);
        }
    }

    /// <summary>
    /// The first cell is shifted 12 px right and narrowed by 12. Other cells shift 5 px and narrow
    /// by 10, keeping 5 px on each side. A column at X=100, width 130 becomes X=105, width 120.
    /// </summary>
    private static Rectangle InsetCellRect(Rectangle cellRect, bool isFirstColumn)
    {
        if (isFirstColumn)
        {
            cellRect.X += 12;
            cellRect.Width -= 12;
        }
        else
        {
            cellRect.X += 5;
            cellRect.Width -= CellHPaddingPx;
        }

        return cellRect;
    }

    /// <summary>
    /// Linearly interpolates each RGB channel from source toward target and truncates. With source
    /// red 200, target 255 and amount 0.1, the result is 200 + 55 × 0.1 = 205.5, truncated to 205.
    /// The amount is clamped to 0..1, and FromArgb with three values yields an opaque color.
    /// </summary>
    private static Color BlendMix(Color source, Color target, float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);

        return Color.FromArgb(
            (int)(source.R + ((target.R - source.R) * amount)),
            (int)(source.G + ((target.G - source.G) * amount)),
            (int)(source.B + ((target.B - source.B) * amount)));
    }

    // ── Data population ────────────────────────────────────────────

    private RowListView ListViewFor(WatchBanListType listType)
        => listType == WatchBanListType.Ban ? _banListView : _watchListView;

    private RoundedFlatButton RemoveButtonFor(WatchBanListType listType)
        => listType == WatchBanListType.Ban ? _banRemoveButton : _watchRemoveButton;

    /// <summary>
    /// Raised by the service, possibly off the UI thread. When a handle hop is needed, the refresh
    /// is queued with BeginInvoke so the service thread is not blocked; a disposed view ignores the
    /// event.
    /// </summary>
    private void OnListUpdated()
    {
        if (IsDisposed || Disposing) return;
        if (InvokeRequired)
        {
            BeginInvoke(() =>
            {
                RefreshStatus();
                PopulateList(WatchBanListType.Ban);
                PopulateList(WatchBanListType.Watch);
                RefreshPendingCloudSyncKeysFireAndForget();
            });
            return;
        }

        RefreshStatus();
        PopulateList(WatchBanListType.Ban);
        PopulateList(WatchBanListType.Watch);
        RefreshPendingCloudSyncKeysFireAndForget();
    }

    /// <summary>
    /// Starts the pending-key rebuild without awaiting it; that method catches and logs its own
    /// exceptions, so the discarded task does not fault unobserved.
    /// </summary>
    private void RefreshPendingCloudSyncKeysFireAndForget()
    {
        _ = RefreshPendingCloudSyncKeysAsync();
    }

    /// <summary>
    /// Reads every pending outbox row, decodes each payload into an entry and groups identity keys
    /// by the row's list type. ConfigureAwait(true) brings the continuation back to the UI context
    /// before the sets are swapped and the lists invalidated.
    /// </summary>
    private async Task RefreshPendingCloudSyncKeysAsync()
    {
        if (_watchBanOutbox == null)
        {
            _pendingCloudBanKeys.Clear();
            _pendingCloudWatchKeys.Clear();
            return;
        }

        try
        {
            var rows = await _watchBanOutbox.ListAllPendingAsync(CancellationToken.None).ConfigureAwait(true);
            var ban = new HashSet<string>(StringComparer.Ordinal);
            var watch = new HashSet<string>(StringComparer.Ordinal);

            foreach (var row in rows)
            {
                // Rows whose list type string does not parse as the enum are skipped rather than
                // guessed.
                if (!Enum.TryParse<WatchBanListType>(row.ListType, out var rowListType))
                {
                    continue;
                }

                // A payload that fails to deserialize is skipped and logged at debug level, so one
                // bad row does not block the stripes for the rest.
                SqliteWatchBanOutboxStore.WatchBanOutboxPayload? payload;
                try
                {
                    payload = System.Text.Json.JsonSerializer.Deserialize<SqliteWatchBanOutboxStore.WatchBanOutboxPayload>(
                        row.PayloadJson,
                        SqliteWatchBanOutboxStore.PayloadJsonOptions);
                }
                catch (System.Text.Json.JsonException ex)
                {
                    _logger.LogDebug(ex, "Skipping watch/ban outbox row {RowId} for pending UI indicator", row.Id);
                    continue;
                }

                if (payload == null)
                {
                    continue;
                }

                // Converts the queued request back into an entry so that BuildIdentityKey produces
                // the same key form that the painter computes for list rows.
                var entry = WatchBanWireHelper.ToEntryFromSyncRequest(
                    payload.Request,
                    payload.ListType,
                    addedAtUtc: null);
                var identityKey = WatchBanIdentityMatcher.BuildIdentityKey(entry);
                if (rowListType == WatchBanListType.Ban)
                {
                    ban.Add(identityKey);
                }
                else
                {
                    watch.Add(identityKey);
                }
            }

            // The new sets replace the old ones only after the loop, so a paint during the rebuild
            // still sees the previous complete sets.
            _pendingCloudBanKeys = ban;
            _pendingCloudWatchKeys = watch;

            // The view may have been disposed while the outbox read was awaited; invalidating
            // disposed controls is avoided.
            if (IsDisposed || Disposing) return;
            _banListView.Invalidate();
            _watchListView.Invalidate();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh pending cloud sync keys for watch/ban view");
        }
    }

    /// <summary>
    /// Updates both labels from the service's freshness data whatever tab is showing: stale shows
    /// amber, and fresh shows green with the last sync time in local HH:mm:ss.
    /// </summary>
    private void RefreshStatus()
    {
        var banFreshness = _watchBanService.BanListFreshness;
        _banStatusLabel.Text = banFreshness.IsStale
            ? "Ban list: Stale — data may be outdated"
            : $"Ban list: Fresh (synced {banFreshness.LastSyncUtc.ToLocalTime():HH:mm:ss})";
        _banStatusLabel.ForeColor = banFreshness.IsStale ? _theme.Colors.HealthAmber : _theme.Colors.HealthGreen;

        var watchFreshness = _watchBanService.WatchListFreshness;
        _watchStatusLabel.Text = watchFreshness.IsStale
            ? "Watch list: Stale — data may be outdated"
            : $"Watch list: Fresh (synced {watchFreshness.LastSyncUtc.ToLocalTime():HH:mm:ss})";
        _watchStatusLabel.ForeColor = watchFreshness.IsStale ? _theme.Colors.HealthAmber : _theme.Colors.HealthGreen;
    }

    /// <summary>
    /// Loads entries for one list newest first by AddedAtUtc. An empty list shows a single
    /// placeholder row. Remove is disabled either way, and the SelectionChanged handler turns it
    /// back on only when an entry row is chosen.
    /// </summary>
    private void PopulateList(WatchBanListType listType)
    {
        var listView = ListViewFor(listType);
        var removeButton = RemoveButtonFor(listType);
        var entries = _watchBanService.GetEntries(listType)
            .OrderByDescending(e => e.AddedAtUtc)
            .ToList();

        if (entries.Count == 0)
        {
            var listName = listType == WatchBanListType.Ban ? "ban list" : "watch list";
            listView.SetItems(new object[] { new EmptyStatePlaceholder($"No {listName} entries") });

            removeButton.Enabled = false;
            return;
        }

        listView.SetItems(entries.Cast<object>().ToArray());
        removeButton.Enabled = false;
    }

    /// <summary>
    /// Returns null when nothing is selected or the selection is the placeholder row.
    /// </summary>
    private static WatchBanEntry? GetSelectedEntry(RowListView listView)
        => listView.SelectedItemTag as WatchBanEntry;

    // ── Add entry ──────────────────────────────────────────────────

    private async Task AddEntryAsync(WatchBanListType listType)
    {
        // Every overlay is shown through the host ShellWindow; in any other host the add is logged
        // and abandoned.
        if (FindForm() is not ShellWindow shell)
        {
            _logger.LogWarning("WatchBanView cannot open Add dialog: host form is not ShellWindow");
            return;
        }

        // The overlay is hidden in finally, so it closes even if waiting for the dialog result
        // throws. A null result means the operator cancelled.
        var dialog = new AddToWatchBanListDialog(_theme);
        AddToWatchBanListResult? result;
        try
        {
            dialog.Show(listType);
            shell.ShowOverlay(dialog);
            result = await dialog.GetResultAsync();
        }
        finally
        {
            shell.HideOverlay();
        }

        if (result == null) return;

        // The parse result is ignored: an unparsable date leaves dob null, and the entry is sent
        // without a birth date.
        TryParseDob(result.DateOfBirth, out var dob);

        WatchBanEntryAddResult addResult;
        try
        {
            // Text fields pass through Nullify, so blank input becomes null and the rest is
            // trimmed. The service reports separately whether the entry was stored locally and
            // whether it reached the cloud.
            addResult = await _entryAddService.AddEntryAsync(
                    new WatchBanEntryAddRequest(
                        ListType: listType,
                        IdNumber: Nullify(result.IdNumber),
                        FirstName: Nullify(result.FirstName),
                        LastName: Nullify(result.LastName),
                        DateOfBirth: dob,
                        Reason: Nullify(result.Reason),
                        RetentionDays: result.RetentionDays,
                        IsPermanent: result.IsPermanent,
                        InlineNotes: result.Notes),
                    CancellationToken.None)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to add {ListType} entry", listType);
            ShowAlert(shell, "Add failed", "The entry could not be saved. Try again.", AlertOverlay.AlertIcon.Error);
            return;
        }

        // Not being stored locally counts as a failure; the service's warning, when present, is
        // shown instead of the generic text.
        if (!addResult.LocalAdded)
        {
            ShowAlert(
                shell,
                "Add failed",
                addResult.CloudWarning ?? "The entry could not be saved.",
                AlertOverlay.AlertIcon.Error);
            return;
        }

        _logger.LogInformation("Added entry to {ListType} list (cloud_synced={CloudSynced})", listType, addResult.CloudSynced);
        // After a local save the list is rebuilt at once; a missing cloud sync only adds a warning
        // afterwards and does not undo the local entry.
        PopulateList(listType);
        RefreshStatus();

        if (!addResult.CloudSynced)
        {
            ShowAlert(
                shell,
                "Saved locally",
                addResult.CloudWarning ?? "Entry saved on this Bridge. Cloud sync will retry automatically.",
                AlertOverlay.AlertIcon.Warning);
        }
    }

    // ── Remove entry ───────────────────────────────────────────────

    private async Task TryPersistInlineNoteAsync(
        string notesText,
        string? idNumber,
        string? firstName,
        string? lastName,
        string? dateOfBirth,
        WatchBanListType listType)
    {
        // Stores a note for an identity, first in the local annotation store and then in the sync
        // outbox. Blank text or a missing annotation store ends it at once. The date string is
        // parsed with the same formats as everything else here.
        if (string.IsNullOrWhiteSpace(notesText))
        {
            return;
        }

        if (_annotations == null)
        {
            return;
        }

        DateOnly? dob = null;
        if (TryParseDob(dateOfBirth, out var parsedDob))
        {
            dob = parsedDob;
        }

        // No key is derived when the identity is too weak, and the note is then dropped with an
        // information log rather than stored under a partial identity.
        var maybeKey = UserAnnotationKey.FromIdentity(idNumber, firstName, lastName, dob);
        if (maybeKey == null)
        {
            _logger.LogInformation(
                "WatchBan {ListType} inline note skipped: identity too weak to derive annotation key",
                listType);
            return;
        }

        var key = maybeKey.Value;
        var savedAtUtc = DateTime.UtcNow;
        // The save time and the current Windows user name are recorded as the note's timestamp and
        // author, and the same values are reused for the outbox copy.
        var entry = new UserNoteEntry(notesText, savedAtUtc, Environment.UserName);

        try
        {
            await _annotations.AppendNoteAsync(key, entry, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Only the first eight characters of the key are logged; a key shorter than eight is
            // logged whole through the Math.Min bound.
            _logger.LogWarning(
                ex,
                "WatchBan {ListType} inline note local write failed (annotation_key={KeyPrefix}...)",
                listType,
                key.Value[..Math.Min(8, key.Value.Length)]);
            return;
        }

        // The outbox is reached only after the local write succeeds, so a note never syncs without
        // a local copy. With no sync service the note stays local.
        if (_noteSync == null)
        {
            return;
        }

        try
        {
            // The outbox copy carries the identity fields and an ISO yyyy-MM-dd birth date. An
            // enqueue failure is logged and does not remove the local note.
            var outbox = new NoteOutboxEntry(
                AnnotationKey: key.Value,
                IdNumber: idNumber,
                FirstName: firstName,
                LastName: lastName,
                DateOfBirth: dob?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                Author: Environment.UserName,
                Body: notesText,
                CreatedAtUtc: savedAtUtc);
            await _noteSync.EnqueueAsync(outbox, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "WatchBan {ListType} inline note outbox enqueue failed (annotation_key={KeyPrefix}...)",
                listType,
                key.Value[..Math.Min(8, key.Value.Length)]);
        }
    }

    /// <summary>
    /// Opens the detail overlay for one entry. Matching sessions come from the recent-session
    /// history by ID number; the newest supplies the folder path and full-scan target, and all
    /// non-blank folder paths are passed along. The method is async void, driven by the list's
    /// selection and activation events.
    /// </summary>
    private async void ShowEntryDetail(WatchBanEntry entry, WatchBanListType listType)
    {
        if (FindForm() is not ShellWindow shell)
        {
            _logger.LogWarning("WatchBanView cannot open entry detail: host form is not ShellWindow");
            return;
        }

        var sessions = FindRecentSessions(entry);
        var recentSession = sessions.Count > 0 ? sessions[0] : null;
        var folderPath = recentSession?.FolderPath;
        var recentFolderPaths = sessions
            .Select(s => s.FolderPath)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToList();
        // Full-scan viewing is offered only when a navigator was supplied and at least one session
        // matched the entry's ID.
        var viewFullScanAvailable =
            _scanResultNavigator != null
            && recentSession != null;

        // Pre-load existing notes for this identity before the overlay is shown.
        var preloadedNotes = await LoadNotesForEntryAsync(entry).ConfigureAwait(true);
        var overlay = new WatchBanEntryDetailOverlay(
            entry,
            listType,
            _theme,
            folderPath,
            _profileOpener,
            viewFullScanAvailable,
            _logger,
            preloadedNotes,
            recentFolderPaths,
            _profileImageCache,
            _profileStore,
            _profileLookup,
            _connectivity,
            _sessionStore);

        // Every overlay action first hides the overlay, logging and swallowing a failed hide, so
        // the follow-up action can open its own overlay on the shell.
        overlay.CloseRequested += (_, _) =>
        {
            try
            {
                shell.HideOverlay();
            }
            catch (Exception hideEx)
            {
                _logger.LogDebug(hideEx, "WatchBan detail overlay hide (close) threw");
            }
        };

        // Removal starts from the detail overlay but RemoveEntryAsync acts on the list's current
        // selection, which the row click has just set.
        overlay.RemoveRequested += async (_, _) =>
        {
            try
            {
                shell.HideOverlay();
            }
            catch (Exception hideEx)
            {
                _logger.LogDebug(hideEx, "WatchBan detail overlay hide (remove) threw");
            }
            await RemoveEntryAsync(listType);
        };

        overlay.ViewFullScanRequested += async (_, _) =>
        {
            try
            {
                shell.HideOverlay();
            }
            catch (Exception hideEx)
            {
                _logger.LogDebug(hideEx, "WatchBan detail overlay hide (view-full-scan) threw");
            }
            if (recentSession != null)
            {
                await OnViewFullScanAsync(shell, recentSession);
            }
        };

        overlay.AddNoteRequested += async (_, _) =>
        {
            try
            {
                shell.HideOverlay();
            }
            catch (Exception hideEx)
            {
                _logger.LogDebug(hideEx, "WatchBan detail overlay hide (add-note) threw");
            }
            await OnAddNoteForEntryAsync(shell, entry, listType).ConfigureAwait(true);
        };

        // If showing the overlay throws, the overlay is disposed here because the shell never took
        // it.
        try
        {
            shell.ShowOverlay(overlay);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "WatchBan detail overlay show threw (listType={ListType})", listType);
            overlay.Dispose();
        }
    }

    /// <summary>
    /// Returns existing notes for the entry's identity, or an empty list when there is no
    /// annotation store, no derivable key, or the read throws.
    /// </summary>
    private async Task<IReadOnlyList<UserNoteEntry>> LoadNotesForEntryAsync(WatchBanEntry entry)
    {
        if (_annotations == null)
        {
            return Array.Empty<UserNoteEntry>();
        }

        // Weak identities yield no annotation key; there is nothing to load for them.
        DateOnly? dob = entry.DateOfBirth;
        var maybeKey = UserAnnotationKey.FromIdentity(entry.IdNumber, entry.FirstName, entry.LastName, dob);
        if (maybeKey == null)
        {
            return Array.Empty<UserNoteEntry>();
        }

        try
        {
            return await _annotations.GetNotesForIdentityAsync(
                entry.IdNumber,
                entry.FirstName,
                entry.LastName,
                dob,
                CancellationToken.None)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(
                ex,
                "WatchBan detail note preload failed (annotation_key={KeyPrefix}...)",
                maybeKey.Value.Value[..Math.Min(8, maybeKey.Value.Value.Length)]);
            return Array.Empty<UserNoteEntry>();
        }
    }

    // Prompts for a note on the watch/ban detail overlay and persists it
    // through TryPersistInlineNoteAsync.
    private async Task OnAddNoteForEntryAsync(
        ShellWindow shell,
        WatchBanEntry entry,
        WatchBanListType listType)
    {
        if (_annotations == null)
        {
            return;
        }

        var dialog = new NoteOverlay(_theme);
        string? result;
        try
        {
            shell.ShowOverlay(dialog);
            result = await dialog.GetResultAsync().ConfigureAwait(true);
        }
        finally
        {
            shell.HideOverlay();
        }

        if (string.IsNullOrWhiteSpace(result))
        {
            return;
        }

        DateOnly? entryDob = entry.DateOfBirth;
        string? dobIso = entryDob?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        await TryPersistInlineNoteAsync(
            result,
            entry.IdNumber,
            entry.FirstName,
            entry.LastName,
            dobIso,
            listType).ConfigureAwait(true);
    }

    /// <summary>
    /// Newest matching session for the entry, or null when none match.
    /// </summary>
    private SessionSummary? FindMostRecentSession(WatchBanEntry entry)
    {
        var matches = FindRecentSessions(entry);
        return matches.Count > 0 ? matches[0] : null;
    }

    /// <summary>
    /// Blank ID numbers match nothing. Otherwise up to 2000 recent sessions are scanned, and a
    /// failed query gives an empty list with a debug log instead of an error.
    /// </summary>
    private IReadOnlyList<SessionSummary> FindRecentSessions(WatchBanEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.IdNumber))
        {
            return Array.Empty<SessionSummary>();
        }

        try
        {
            var recent = _sessionQuery.GetRecent(limit: 2000);
            return SessionsForIdNumber(recent, entry.IdNumber);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "WatchBan detail session lookup failed");
            return Array.Empty<SessionSummary>();
        }
    }

    // Returns sessions whose normalized ID matches the target's normalized ID,
    // sorted newest-first.
    internal static IReadOnlyList<SessionSummary> SessionsForIdNumber(
        IEnumerable<SessionSummary> sessions, string idNumber)
    {
        // Both sides pass through the same normalizer before an ordinal compare. An ID that
        // normalizes to empty returns no sessions rather than matching every session with an empty
        // ID.
        var wanted = IdentityDuplicateDetector.NormalizeIdNumber(idNumber);
        if (wanted.Length == 0 || sessions == null)
        {
            return Array.Empty<SessionSummary>();
        }

        return sessions
            .Where(s => string.Equals(
                IdentityDuplicateDetector.NormalizeIdNumber(s.IdNumber),
                wanted,
                StringComparison.Ordinal))
            .OrderByDescending(s => s.CapturedAtUtc)
            .ToList();
    }

    /// <summary>
    /// Requires the PIN with full-scan wording, then asks the navigator to open the session's
    /// result; a missing navigator or a navigation exception ends with no further prompt.
    /// </summary>
    private async Task OnViewFullScanAsync(ShellWindow shell, SessionSummary session)
    {
        // Re-verify the admin PIN before handing off to the result window.
        var verified = await VerifyAdminPinAsync(
            shell,
            "View full scan",
            "Enter your supervisor PIN to view this scan record.");
        if (!verified)
        {
            _logger.LogInformation(
                "WatchBan view-full-scan cancelled: PIN not verified (sessionId={SessionId})",
                session.SessionId);
            return;
        }

        if (_scanResultNavigator == null)
        {
            return;
        }

        try
        {
            await _scanResultNavigator.OpenAsync(session.SessionId, session.FolderPath, CancellationToken.None)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "WatchBan view-full-scan navigation threw (sessionId={SessionId})", session.SessionId);
        }
    }

    /// <summary>
    /// Removes the selected entry in a fixed order: confirm, admin PIN, cloud delete, then local
    /// cache. The local cache is changed only after the cloud accepts, so a rejected or failed
    /// delete leaves the entry listed.
    /// </summary>
    private async Task RemoveEntryAsync(WatchBanListType listType)
    {
        var listView = ListViewFor(listType);
        var entry = GetSelectedEntry(listView);
        if (entry == null)
        {
            // With nothing selected the operator gets an info alert, but only when the host is a
            // ShellWindow.
            if (FindForm() is ShellWindow shellNoEntry)
            {
                ShowAlert(shellNoEntry, "No entry selected", "Select an entry to remove.", AlertOverlay.AlertIcon.Info);
            }

            return;
        }

        if (FindForm() is not ShellWindow shell)
        {
            _logger.LogWarning("WatchBanView cannot prompt for confirmation: host form is not ShellWindow");
            return;
        }

        var personLabel = BuildPersonLabel(entry);
        bool confirmed;
        var confirm = new ConfirmOverlay(_theme);
        try
        {
            shell.ShowOverlay(confirm);
            // The list type goes into the prompt in lower case; a ban entry for "Jane Doe" reads
            // "Remove Jane Doe from the ban list?".
            confirmed = await confirm.ConfirmAsync(
                $"Remove {personLabel} from the {listType.ToString().ToLowerInvariant()} list?");
        }
        finally
        {
            shell.HideOverlay();
        }

        if (!confirmed) return;

        var pinAccepted = await VerifyAdminPinAsync(shell);
        if (!pinAccepted)
        {
            _logger.LogInformation("Remove from {ListType} cancelled: PIN not verified", listType);
            return;
        }

        // The delete identifies the entry by ID, names and an ISO yyyy-MM-dd birth date, or null
        // when the entry has none.
        var deleteRequest = new WatchBanDeleteRequest(
            entry.IdNumber,
            entry.FirstName,
            entry.LastName,
            entry.DateOfBirth?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));

        WatchBanDeleteResult result;
        try
        {
            result = await _cloudOps.DeleteEntryAsync(listType, deleteRequest, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to remove {ListType} entry", listType);
            ShowAlert(shell, "Remove failed", "The entry could not be removed on the cloud. Try again.", AlertOverlay.AlertIcon.Error);
            return;
        }

        // A cloud rejection shows the server's message when one is given and leaves local data as
        // it was.
        if (!result.Success)
        {
            _logger.LogWarning(
                "Cloud remove rejected {ListType} entry: {Error}",
                listType,
                result.ErrorMessage);
            ShowAlert(
                shell,
                "Remove failed",
                result.ErrorMessage ?? "The cloud rejected the removal.",
                AlertOverlay.AlertIcon.Error);
            return;
        }

        _logger.LogInformation("Removed entry from {ListType} list", listType);

        // Remove from local cache.
        _localCache.RemoveEntry(listType, entry.IdNumber, entry.FirstName, entry.LastName, entry.DateOfBirth);
        RefreshStatus();
    }

    /// <summary>
    /// Verifies the operator's admin PIN before letting them through to a protected action
    /// (remove watch/ban entry, view full scan record). Returns <c>true</c> when a PIN bypass is
    /// active, when no PIN is configured, or when the PIN is verified; a rejected PIN or an
    /// unavailable service alerts the operator and refuses.
    /// </summary>
    private async Task<bool> VerifyAdminPinAsync(
        ShellWindow shell,
        string pinTitle = "Confirm removal",
        string pinBody = "Enter your supervisor PIN to remove this entry.")
    {
        // Fast path: a PIN bypass is already active — don't re-prompt.
        if (_pinBypass.IsActive()) return true;

        // A presence check that throws counts as a PIN being configured, so the operator is still
        // prompted instead of being let through.
        var pinEnrolled = await SafeHasPinAsync().ConfigureAwait(true);
        if (!pinEnrolled) return true;

        var (pin, remember) = await PromptForPinAsync(shell, pinTitle, pinBody).ConfigureAwait(true);
        // An empty or null PIN means the prompt was cancelled or could not be shown; no alert is
        // raised for that.
        if (string.IsNullOrEmpty(pin)) return false; // cancelled

        PinVerificationResult result;
        try
        {
            result = await _adminPin.VerifyPinAsync(pin, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Admin PIN verification threw; treating as service unavailable");
            result = PinVerificationResult.Unavailable;
        }

        switch (result)
        {
            case PinVerificationResult.Unavailable:
                ShowAlert(shell, "Server Unavailable",
                    "Could not reach the server to verify your PIN. Please check your internet connection and try again.",
                    AlertOverlay.AlertIcon.Warning);
                return false;

            case PinVerificationResult.Verified:
                // The remember choice grants a bypass only after a successful verification, so
                // later calls take the fast path at the top.
                if (remember) _pinBypass.Grant();
                return true;

            case PinVerificationResult.Rejected:
            default:
                ShowAlert(shell, "Access Denied", "The PIN you entered is not correct.", AlertOverlay.AlertIcon.Error);
                return false;
        }
    }

    /// <summary>
    /// Shows the PIN overlay on the shell's UI thread, raising and restoring the window first, and
    /// returns a task that completes with the PIN and remember flag. Any failure to show it, or a
    /// disposed or handle-less shell, completes the task as (null, false) instead of faulting.
    /// </summary>
    private Task<(string? Pin, bool Remember)> PromptForPinAsync(ShellWindow shell, string pinTitle, string pinBody)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller's continuation from running
        // inline inside the callback that sets the result.
        var tcs = new TaskCompletionSource<(string?, bool)>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            shell.BeginInvoke(() =>
            {
                try
                {
                    if (!shell.Visible) shell.Show();
                    if (shell.WindowState == FormWindowState.Minimized)
                        shell.WindowState = FormWindowState.Normal;
                    shell.Activate();
                    shell.BringToFront();

                    var overlay = new PinOverlay(_theme);
                    overlay.ConfigureHeader(pinTitle, pinBody);
                    shell.ShowOverlay(overlay);
                    // Once the overlay's PIN task ends, the remember flag is read and the overlay
                    // hidden, each guarded by its own catch. A cancelled or faulted PIN task
                    // yields a null PIN, which callers treat as cancelled.
                    overlay.GetPinAsync().ContinueWith(t =>
                    {
                        bool remember;
                        try { remember = overlay.RememberPin; }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "WatchBan PIN RememberPin read threw");
                            remember = false;
                        }
                        try
                        {
                            if (!shell.IsDisposed) shell.HideOverlay();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "WatchBan PIN overlay hide threw");
                        }
                        var pin = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
                        tcs.TrySetResult((pin, remember));
                    }, TaskScheduler.Default);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "WatchBan PIN overlay render threw");
                    tcs.TrySetResult((null, false));
                }
            });
        }
        catch (ObjectDisposedException)
        {
            // The shell was disposed — resolve as cancelled.
            tcs.TrySetResult((null, false));
        }
        catch (InvalidOperationException)
        {
            // Handle not yet created — resolve as cancelled.
            tcs.TrySetResult((null, false));
        }

        return tcs.Task;
    }

    /// <summary>
    /// Wraps the presence check so an exception becomes true, meaning prompt anyway.
    /// </summary>
    private async Task<bool> SafeHasPinAsync()
    {
        try
        {
            return await _adminPin.HasPinAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Admin PIN presence check threw; treating as configured");
            return true;
        }
    }

    /// <summary>
    /// Alerts are best effort: a failure to build or show the overlay is logged and never breaks
    /// the action that raised it.
    /// </summary>
    private void ShowAlert(ShellWindow shell, string title, string message, AlertOverlay.AlertIcon icon)
    {
        try
        {
            var overlay = new AlertOverlay(_theme);
            overlay.ShowAlert(title, message, icon);
            shell.ShowOverlay(overlay);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "WatchBanView could not show alert overlay");
        }
    }

    // ── Helpers ────────────────────────────────────────────────────

    private static string BuildPersonLabel(WatchBanEntry entry)
    {
        // Prefers the trimmed full name. With only a last name "Doe", the string " Doe" trims to
        // "Doe". With no names it falls back to the ID number, then to "this entry".
        var name = $"{entry.FirstName} {entry.LastName}".Trim();
        if (!string.IsNullOrEmpty(name)) return name;
        if (!string.IsNullOrEmpty(entry.IdNumber)) return entry.IdNumber!;
        return "this entry";
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null, and anything else is trimmed: "  A12 " becomes
    /// "A12".
    /// </summary>
    private static string? Nullify(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returns a parsed birth date as ISO yyyy-MM-dd, or null when it cannot be parsed; "3/7/1990"
    /// becomes "1990-03-07".
    /// </summary>
    private static string? NormalizeDobForWire(string? dob)
    {
        if (!TryParseDob(dob, out var parsed) || parsed == null)
        {
            return null;
        }

        return parsed.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Tries three exact invariant formats first, then a general invariant parse. "03/07/1990" and
    /// "3/7/1990" both parse as March 7, and "1990-03-07" matches the ISO format. Blank input
    /// returns false with a null result.
    /// </summary>
    private static bool TryParseDob(string? raw, out DateOnly? parsed)
    {
        parsed = null;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        string[] formats = { "MM/dd/yyyy", "yyyy-MM-dd", "M/d/yyyy" };
        if (DateOnly.TryParseExact(raw, formats, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var strict))
        {
            parsed = strict; return true;
        }
        if (DateOnly.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var fallback))
        {
            parsed = fallback; return true;
        }
        return false;
    }
}
