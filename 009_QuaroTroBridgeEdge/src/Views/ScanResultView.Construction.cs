using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using static QuaroTro.Bridge.Edge.Core.Decision.DisplayFormatters;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Storage;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Navigation;
using QuaroTro.Bridge.Edge.Theme;
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using QuaroTro.Bridge.Edge.Core.UserAnnotations;
using QuaroTro.Bridge.Edge.Core.Cloud.Occupancy;
using QuaroTro.Bridge.Edge.Overlays;
using QuaroTro.Bridge.Edge.Core.VisitHistory;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.WatchBan;

namespace QuaroTro.Bridge.Edge.Views;

/// <summary>
/// Fullscreen scan result display. Hosted in the shell's content panel.
/// Auto-returns to Scanning state after the configured timeout.
/// </summary>
public sealed partial class ScanResultView : UserControl, IContextualActions
{
    private Color _flashFromColor = Color.Black;
    private float _currentScale = 1.0f;
    private DateTime _shownAtUtc = DateTime.MinValue;
    private DateTime _lastActivityUtc = DateTime.MinValue;
    /// <summary>
    /// A Queue, so pending alerts come out in the order they were added.
    /// </summary>
    private readonly Queue<ScanResultAlert> _pendingAlerts = new();

    /// <summary>
    /// The first nine services are required and everything after them is optional. Only the session
    /// store, portrait gate, minimum age and recount interval get fallbacks. Every other optional
    /// dependency stays null when it isn't registered and must be checked before use.
    /// </summary>
    public ScanResultView(
        IThemeProvider theme,
        IOverrideService overrideService,
        IOperatorVerdictService verdictService,
        IScanTelemetry telemetry,
        ISoundCueService sound,
        IShellNavigator navigator,
        IUserSettingsStore settingsStore,
        IOptions<UiOptions> uiOptions,
        ILogger<ScanResultView> logger,
        CloudPortalService? cloudPortal = null,
        IModalAlertService? modalAlerts = null,
        LoyaltyTierController? loyalty = null,
        IRecentVisitsClient? recentVisits = null,
        IUserAnnotationStore? annotations = null,
        IShellPresenter? shellPresenter = null,
        IOptions<AgeVerificationOptions>? ageOptions = null,
        ProfileImageCache? profileImageCache = null,
        INetworkBanOverrideService? networkBanOverride = null,
        ICloudConnectivityMonitor? connectivity = null,
        SettingsSyncService? settingsSync = null,
        IProfileStore? profileStore = null,
        ICloudProfileLookup? profileLookup = null,
        UnknownScanLookupPanel? unknownLookupPanel = null,
        IOptions<SessionStorageOptions>? sessionStorageOptions = null,
        IVenueOccupancyClient? occupancyClient = null,
        VenueOccupancyState? occupancyState = null,
        IStationNameProvider? stationName = null,
        IOptions<DuplicateDetectionOptions>? duplicateOptions = null,
        ISessionStore? sessionStore = null,
        ISessionViewAuditor? viewAudit = null,
        IScanImageClient? scanImageClient = null,
        IPortraitCandidateGate? portraitGate = null)
    {
        _theme = theme;
        _viewAudit = viewAudit;
        // With no injected store, one from DpapiSessionStore.CreateUnlogged is used, so
        // _sessionStore is never null after construction.
        _sessionStore = sessionStore ?? DpapiSessionStore.CreateUnlogged();
        _overrideService = overrideService;
        _verdictService = verdictService;
        _telemetry = telemetry;
        _sound = sound;
        _navigator = navigator;
        _settingsStore = settingsStore;
        // Options are read once here. The flash interval and presentation mode applied at the end
        // of the constructor come from this snapshot.
        _uiOptions = uiOptions.Value;
        _logger = logger;
        _cloudPortal = cloudPortal;
        _modalAlerts = modalAlerts;
        _loyalty = loyalty;
        _recentVisits = recentVisits;
        _annotations = annotations;
        _shellPresenter = shellPresenter;
        // Minimum age defaults to 21 (US alcohol cutoff) when the DI
        // registration didn't supply AgeVerificationOptions.
        _minAge = ageOptions is null ? 21 : ageOptions.Value.MinimumAge;
        // Settings sync is optional; null when it isn't registered.
        _settingsSync = settingsSync;
        // Persistent profile-image cache.
        _profileImageCache = profileImageCache;
        _profileStore = profileStore;
        _profileLookup = profileLookup;
        // This stays null when SessionStorageOptions isn't registered.
        _sessionStorageOptions = sessionStorageOptions?.Value;
        _scanImageClient = scanImageClient;
        // The portrait gate likewise falls back to a pass-through gate and is never null.
        _portraitGate = portraitGate ?? new PassThroughPortraitCandidateGate();
        _networkBanOverride = networkBanOverride;
        _connectivity = connectivity;
        _unknownLookupPanel = unknownLookupPanel;
        // Client-side occupancy counter. Optional — the client and state
        // stay null when they aren't registered.
        _occupancyClient = occupancyClient;
        _occupancyState = occupancyState;
        _stationName = stationName;
        // The interval is ten minutes when DuplicateDetectionOptions isn't registered; otherwise
        // the configured value is used as is.
        _occupancyRecountPromptAfter = duplicateOptions is null
            ? TimeSpan.FromMinutes(10)
            : duplicateOptions.Value.OccupancyRecountPromptAfter;

        // NOTES strip — docked below the verdict banner so operator-entered
        // notes about this scan appear as pinned context.
        // Hidden by default.
        _notesLabel = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 40,
            Padding = new Padding(12, 6, 12, 6),
            Visible = false,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall, FontStyle.Italic),
            ForeColor = theme.Colors.TextSecondary,
            BackColor = theme.Colors.SurfaceElevated,
            TextAlign = ContentAlignment.MiddleLeft
        };

        BackColor = theme.Colors.Background;
        Dock = DockStyle.Fill;

        // ── Verdict banner (48px, topmost strip) ───────
        _verdictBanner = new Panel
        {
            Dock = DockStyle.Top,
            Height = 48,
            BackColor = theme.Colors.VerdictAllow,
            Padding = new Padding(16, 0, 16, 0),
            Visible = false
        };

        // AutoEllipsis cuts an over-long verdict short with an ellipsis instead of wrapping it
        // inside the fixed 48 px banner.
        _verdictSentence = new Label
        {
            Text = string.Empty,
            Font = new Font(theme.FontFamily, theme.FontSizeLarge, FontStyle.Bold),
            ForeColor = Color.White,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            AutoEllipsis = true
        };

        // This label is not docked. LayoutBanner places it on each Resize, and the right/bottom
        // anchors hold it there between passes.
        _timingLabel = new Label
        {
            Font = new Font(theme.FontFamily, theme.FontSizeSmall, FontStyle.Italic),
            ForeColor = Color.FromArgb(220, 255, 255, 255),
            AutoSize = true,
            Anchor = AnchorStyles.Right | AnchorStyles.Bottom
        };

        _verdictBanner.Controls.Add(_verdictSentence);
        _verdictBanner.Controls.Add(_timingLabel);
        // Banner positioning is handled in the Resize handler.

        // EXPIRED banner — prominent red alert
        _expiredBanner = new Panel
        {
            Dock = DockStyle.Top,
            Height = 52,
            BackColor = theme.Colors.AlertExpired,
            Padding = new Padding(20, 12, 20, 12),
            Visible = false
        };
        _expiredLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = "!!  EXPIRED ID - VERIFY DOCUMENT  !!",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(theme.FontFamily, theme.FontSizeLarge, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            AutoSize = false
        };
        _expiredBanner.Controls.Add(_expiredLabel);

        // DUPLICATE SCAN banner — amber warning
        _duplicateBanner = new Panel
        {
            Dock = DockStyle.Top,
            Height = 48,
            BackColor = theme.Colors.AlertDuplicate,
            Padding = new Padding(20, 10, 20, 10),
            Visible = false
        };
        _duplicateLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = "!!  RECENT DUPLICATE SCAN  !!",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal + 2, FontStyle.Bold),
            ForeColor = theme.Colors.AlertDuplicateText,
            BackColor = Color.Transparent,
            AutoSize = false
        };
        _duplicateBanner.Controls.Add(_duplicateLabel);

        // FRAUD ALERT banner
        _fraudBanner = new Panel
        {
            Dock = DockStyle.Top,
            Height = 52,
            BackColor = theme.Colors.AlertFraudWarn,
            Padding = new Padding(20, 12, 20, 12),
            Visible = false
        };
        _fraudBannerLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = string.Empty,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(theme.FontFamily, theme.FontSizeLarge, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            AutoSize = false
        };
        _fraudBanner.Controls.Add(_fraudBannerLabel);

        // Cross-bridge cloud alert — sits between the notes strip and the
        // duplicate banner. Hidden by default.
        _crossBridgeBanner = new Panel
        {
            Dock = DockStyle.Top,
            Height = 48,
            BackColor = theme.Colors.AlertDuplicate,
            Padding = new Padding(20, 10, 20, 10),
            Visible = false
        };
        _crossBridgeLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = string.Empty,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal + 2, FontStyle.Bold),
            ForeColor = theme.Colors.AlertDuplicateText,
            BackColor = Color.Transparent,
            AutoSize = false
        };
        _crossBridgeBanner.Controls.Add(_crossBridgeLabel);

        // ADDRESS MISMATCH banner.
        _addressMismatchBanner = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = theme.Colors.AlertFraudFail,
            Padding = new Padding(20, 10, 20, 10),
            Visible = false
        };
        // Unlike the fixed-height banners, this one sizes to its content. A zero MaximumSize sets
        // no size limit on the label.
        _addressMismatchLabel = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Text = string.Empty,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            MaximumSize = new Size(0, 0)
        };
        _addressMismatchBanner.Controls.Add(_addressMismatchLabel);

        // CROP WARNING banner — red, full-width, docked directly above the content panel.
        _cropWarningBanner = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = theme.Colors.AlertExpired,
            Padding = new Padding(20, 10, 20, 10),
            Visible = false
        };
        // Same content-driven sizing as the address mismatch label.
        _cropWarningLabel = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Text = string.Empty,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            MaximumSize = new Size(0, 0)
        };
        _cropWarningBanner.Controls.Add(_cropWarningLabel);

        // ── Content panel (everything below the banners) ───────
        var contentPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = theme.Colors.Background
        };
        _contentPanel = contentPanel;

        // Identity on the LEFT at a fixed 480px width; the card images
        // panel fills the remaining width on the right.
        _identityPanel = new Panel
        {
            Dock = DockStyle.Left,
            Width = 480,
            BackColor = theme.Colors.Surface,
            Padding = new Padding(20, 16, 20, 16),
            AutoScroll = true
        };

        // Cardholder name at the top of the identity panel, bold, single-line
        // ellipsis.
        _nameLabel = new Label
        {
            Font = new Font(theme.FontFamily, theme.FontSizeTitle, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            AutoSize = true,
            AutoEllipsis = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 4)
        };
        _ageChip = new Label
        {
            Font = new Font(theme.FontFamily, theme.FontSizeLarge, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = theme.Colors.VerdictAllow,
            AutoSize = true,
            Padding = new Padding(10, 4, 10, 4),
            Margin = new Padding(0, 0, 8, 0),
            TextAlign = ContentAlignment.MiddleCenter
        };
        // Chips row, directly under the cardholder name. Hidden chips
        // collapse to zero width inside the FlowLayoutPanel, so the row
        // stays visually empty when no chip applies.
        _banChip      = CreateListHitChip(theme, "BAN LIST",    theme.Colors.BadgeBan);
        _watchChip    = CreateListHitChip(theme, "WATCH LIST",  theme.Colors.BadgeWatch);
        // UNVERIFIED chip — hidden by default.
        _verifiedChip = CreateListHitChip(theme, "UNVERIFIED", theme.Colors.VerdictReview);
        _verifiedChip.Visible = false;
        _birthdayChip = CreateListHitChip(theme, "BIRTHDAY",    theme.Colors.AccentSecondary);

        // WrapContents false keeps every visible chip on a single line.
        _chipRow = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 0, 0, 10)
        };
        // Chips appear left to right in Add order: age, birthday, ban, watch, unverified.
        _chipRow.Controls.Add(_ageChip);
        _chipRow.Controls.Add(_birthdayChip);
        _chipRow.Controls.Add(_banChip);
        _chipRow.Controls.Add(_watchChip);
        _chipRow.Controls.Add(_verifiedChip);

        // Metadata detail values — placed in the value column of the
        // two-column table layout (AddLabelValueRow).
        _dobLabel          = CreateIdentityLabel(theme, theme.FontSizeLarge, FontStyle.Regular, theme.Colors.TextPrimary);
        _idNumberLabel     = CreateIdentityLabel(theme, theme.FontSizeLarge, FontStyle.Regular, theme.Colors.TextPrimary);
        _issuerLabel       = CreateIdentityLabel(theme, theme.FontSizeLarge, FontStyle.Regular, theme.Colors.TextPrimary);
        _sexLabel          = CreateIdentityLabel(theme, theme.FontSizeLarge, FontStyle.Regular, theme.Colors.TextPrimary);
        _documentTypeLabel = CreateIdentityLabel(theme, theme.FontSizeLarge, FontStyle.Regular, theme.Colors.TextPrimary);
        _countryLabel      = CreateIdentityLabel(theme, theme.FontSizeLarge, FontStyle.Regular, theme.Colors.TextPrimary);
        _expirationLabel   = CreateIdentityLabel(theme, theme.FontSizeLarge, FontStyle.Regular, theme.Colors.TextPrimary);

        // Military-ID informational strip — hidden by default.
        _militaryStripLabel = CreateIdentityLabel(theme, theme.FontSizeLarge, FontStyle.Bold, theme.Colors.AccentPrimary);
        _militaryStripLabel.Visible = false;

        // Status kept as _statusLabel (row label, dim caption) + _statusValue (value).
        // Text lives on _statusValue; both start hidden.
        _statusLabel = CreateIdentityLabel(theme, theme.FontSizeNormal, FontStyle.Bold, theme.Colors.TextSecondary);
        _statusLabel.Visible = false;
        // This label is built directly rather than through CreateIdentityLabel. It is also left
        // out of _baseFontSizes, so it keeps FontSizeNormal when the other identity values
        // rescale.
        _statusValue = new Label
        {
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Regular),
            ForeColor = theme.Colors.TextPrimary,
            AutoSize = true,
            Margin = new Padding(0, 6, 0, 2),
            TextAlign = ContentAlignment.MiddleLeft,
            Visible = false,
            Text = string.Empty
        };

        // TableLayoutPanel for the flat identity stack so updating any row's
        // content never shifts the rows above it. Two columns per row:
        // a fixed-width caption and a value column that fills the rest.
        //
        // Cardholder name is the first row; the chip row sits directly under
        // it, then the data rows (DOB through Rewards Tier), then the
        // military-ID strip closes the table.
        var tableLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 11,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = theme.Colors.Surface
        };
        // The caption column is fixed and the value column takes the rest. For example, 480 px
        // less 20 + 20 padding leaves 440 px, which gives a 280 px value column while no scroll
        // bar shows.
        tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160f));      // caption column
        tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));       // value column fills
        // RowCount and this loop must both cover rows 0–10: name in 0, chips in 1, data rows in
        // 2–9 and the military strip in 10. Adding a row means raising both the count and the loop
        // bound.
        for (var r = 0; r < 11; r++) tableLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // Row 1 — NAME, spans both columns.
        tableLayout.Controls.Add(_nameLabel, 0, 0);
        // The name row spans both columns, so the caption column doesn't narrow it.
        tableLayout.SetColumnSpan(_nameLabel, 2);

        // Row 2 — chip row, spans both columns.
        tableLayout.Controls.Add(_chipRow, 0, 1);
        tableLayout.SetColumnSpan(_chipRow, 2);

        // Row 3+ — the metadata rows.
        AddLabelValueRow(tableLayout, theme, "DATE OF BIRTH",  _dobLabel,          2, null);
        AddLabelValueRow(tableLayout, theme, "ID NUMBER",      _idNumberLabel,     3, null);
        AddLabelValueRow(tableLayout, theme, "STATE / ISSUER", _issuerLabel,       4, null);
        AddLabelValueRow(tableLayout, theme, "DOCUMENT",       _documentTypeLabel, 5, null);
        AddLabelValueRow(tableLayout, theme, "SEX",            _sexLabel,          6, null);
        AddLabelValueRow(tableLayout, theme, "EXPIRES",        _expirationLabel,   7, null);
        // Country row captures the caption label too so its visibility can be
        // toggled together with the value.
        _countryRowLabel = AddLabelValueRow(tableLayout, theme, "COUNTRY", _countryLabel, 8, null);
        // Only this row passes a caption label in. Both _statusLabel and _statusValue start
        // hidden, so the row shows nothing until they are made visible.
        AddLabelValueRow(tableLayout, theme, "REWARDS TIER",   _statusValue,       9, _statusLabel);

        // Military-ID informational strip — spans both columns below the
        // data rows. Informational, NOT a deny signal.
        tableLayout.Controls.Add(_militaryStripLabel, 0, 10);
        tableLayout.SetColumnSpan(_militaryStripLabel, 2);

        // ── Recent-visits panel ──────────────────
        // Header matches the Notes header pattern (plain label, no underline);
        // the body label below lists the visits. Hidden by default.
        _recentVisitsPanel = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(0, 16, 0, 0),
            Visible = false
        };
        _recentVisitsHeaderLabel = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Text = "LAST 5 VISITS",
            Font = new Font(theme.FontFamily, theme.FontSizeSmall, FontStyle.Bold),
            ForeColor = theme.Colors.TextSecondary,
            Margin = new Padding(0, 0, 0, 4)
        };
        _recentVisitsBodyLabel = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Text = string.Empty,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall, FontStyle.Regular),
            ForeColor = theme.Colors.TextSecondary
        };
        // The body is added before the header, so the header docks first and appears above it.
        // Swapping these two calls would put the header under the text.
        _recentVisitsPanel.Controls.Add(_recentVisitsBodyLabel);
        _recentVisitsPanel.Controls.Add(_recentVisitsHeaderLabel);

        // FLAGS band — "FLAGS" header + _flagsBodyLabel (multi-line flag summary).
        _flagsPanel = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(0, 16, 0, 0),
            Visible = false
        };
        _flagsHeaderLabel = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Text = "FLAGS",
            Font = new Font(theme.FontFamily, theme.FontSizeSmall, FontStyle.Bold),
            ForeColor = theme.Colors.AlertFraudFail,
            Margin = new Padding(0, 0, 0, 4)
        };
        _flagsBodyLabel = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Text = string.Empty,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall, FontStyle.Regular),
            ForeColor = theme.Colors.TextPrimary
        };
        // Same reverse order as the recent-visits panel, so the FLAGS header stays above its body.
        _flagsPanel.Controls.Add(_flagsBodyLabel);
        _flagsPanel.Controls.Add(_flagsHeaderLabel);

        // NOTES panel — mirrors the FLAGS pattern (plain header + multi-line
        // body) for user-authored notes on the scan. Separate panel so
        // operator notes never compete with system-generated flags for
        // attention. Hidden by default.
        _userNotesPanel = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(0, 16, 0, 0),
            Visible = false
        };
        _userNotesHeaderLabel = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Text = "NOTES",
            Font = new Font(theme.FontFamily, theme.FontSizeSmall, FontStyle.Bold),
            ForeColor = theme.Colors.TextSecondary,
            Margin = new Padding(0, 0, 0, 4)
        };
        _userNotesBodyLabel = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Text = string.Empty,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall, FontStyle.Regular),
            ForeColor = theme.Colors.TextSecondary
        };
        // Same reverse order again: header above body.
        _userNotesPanel.Controls.Add(_userNotesBodyLabel);
        _userNotesPanel.Controls.Add(_userNotesHeaderLabel);

        // Evidence panel — docked to the bottom of _identityPanel with the
        // title, fraud score and reason list.
        _evidencePanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = EvidencePanelDefaultHeight,
            BackColor = theme.Colors.Surface,
            Padding = new Padding(0, 12, 0, 0)
        };
        _evidenceTitle = new Label
        {
            Text = "Evidence",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            BackColor = theme.Colors.Surface,
            Dock = DockStyle.Top,
            Height = 24
        };
        _fraudScoreLabel = new Label
        {
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = theme.Colors.TextSecondary,
            BackColor = theme.Colors.Surface,
            Dock = DockStyle.Top,
            Height = 22
        };
        // Reason list — fills the rest of the evidence panel. Small font,
        // no border and no tab stop so it reads as part of the panel.
        _reasonsList = new ListBox
        {
            Dock = DockStyle.Fill,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall),
            BackColor = theme.Colors.Surface,
            ForeColor = theme.Colors.TextPrimary,
            BorderStyle = BorderStyle.None,
            TabStop = false
        };

        // _evidenceTitle is added last, so it docks first and takes the top. _fraudScoreLabel goes
        // under it, and _reasonsList, added first, fills the rest. That leaves the list
        // EvidencePanelDefaultHeight − 58 px tall (12 top padding, 24 title, 22 score).
        _evidencePanel.Controls.Add(_reasonsList);
        _evidencePanel.Controls.Add(_fraudScoreLabel);
        _evidencePanel.Controls.Add(_evidenceTitle);
        // The evidence panel docks to the bottom. The Top-docked bands then stack downward in
        // reverse Add order: table, flags, notes, recent visits.
        _identityPanel.Controls.Add(_evidencePanel);
        _identityPanel.Controls.Add(_recentVisitsPanel);
        _identityPanel.Controls.Add(_userNotesPanel);
        _identityPanel.Controls.Add(_flagsPanel);
        // Table layout last at Dock.Top so it's at the top of the panel —
        // pushes _flagsPanel below it within the Top-docked zone.
        _identityPanel.Controls.Add(tableLayout);

        // ── Unknown-scan lookup container ──────────
        // Hosts a UnknownScanLookupPanel for the operator to search the
        // visitor cache when a scan came back with no identity. Mounted as
        // a child of _identityPanel, docked to the top, hidden by default.
        if (_unknownLookupPanel is not null)
        {
            _unknownLookupPanel.Dock = DockStyle.Top;
            // Height is set BEFORE the panel ever becomes visible — keeps the
            // layout pass simple (no resize-during-layout churn).
            _unknownLookupPanel.Height = 480;
            _unknownLookupPanel.Visible = false;
            // Activity-driven revert: every operator interaction with the
            // lookup panel restarts the countdown via RestartAutoReturn.
            _unknownLookupPanel.ActivityDetected += (_, _) => RestartAutoReturn();
            // Each handler restarts the countdown before raising the view's own event, so
            // subscribers run with a fresh timeout.
            _unknownLookupPanel.BanWatchSelected += (_, entry) =>
            {
                RestartAutoReturn();
                UnknownScanBanWatchSelected?.Invoke(this, entry);
            };
            // ReturningVisitorSelected — operator clicked a returning-visitor
            // search hit; bubble it out to the view's subscribers.
            _unknownLookupPanel.ReturningVisitorSelected += (_, visitor) =>
            {
                RestartAutoReturn();
                UnknownScanReturningSelected?.Invoke(this, visitor);
            };
            // AddVisitorSubmitted — operator completed the Add Visitor
            // overlay; bubble the outcome out to the view's subscribers.
            _unknownLookupPanel.AddVisitorSubmitted += (_, outcome) =>
            {
                RestartAutoReturn();
                UnknownScanAddVisitorSubmitted?.Invoke(this, outcome);
            };
            // Restart the auto-return countdown so it doesn't consume the
            // time the operator needs to enter visitor data.
            _unknownLookupPanel.AddVisitorRequested += (_, _) => RestartAutoReturn();
            _unknownLookupPanel.Dismissed += (_, _) =>
            {
                // The panel is hidden before the restart and the outward event, so subscribers
                // already see it gone.
                _unknownLookupPanel.Visible = false;
                RestartAutoReturn();
                UnknownScanLookupDismissed?.Invoke(this, EventArgs.Empty);
            };
            // The lookup panel is added after the identity table, so it docks first and sits above
            // the table when shown.
            _identityPanel.Controls.Add(_unknownLookupPanel);
        }

        _identityPanel.ClientSizeChanged += (_, _) =>
        {
            // A zero height in MaximumSize means no height limit, so the AutoSize notes body wraps
            // at the panel's client width and grows downward. Until the first ClientSizeChanged it
            // has no width cap at all. Math.Max keeps the width from going negative.
            _userNotesBodyLabel.MaximumSize = new Size(
                Math.Max(0, _identityPanel.ClientSize.Width), 0);
        };

        // ── Images panel (card / webcam images) ──────
        // Layout:
        //   ┌─────────────────────────────┐
        //   │ PROFILE          │ WEBCAM   │  top row
        //   ├──────────────────┼──────────┤
        //   │ ID FRONT + REMOTE│ ID BACK  │  bottom row
        //   └─────────────────────────────┘
        // with the LAST WEBCAM strip docked underneath the grid.
        _imagesPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = theme.Colors.SurfaceElevated,
            Padding = new Padding(12)
        };

        // Equal-percent columns and rows so the Fill panel splits into
        // four equal quadrants.
        _imageGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            BackColor = theme.Colors.SurfaceElevated
        };
        // Percent styles share space by ratio, so two equal entries give a 50/50 split whatever
        // IdCardRowPercent holds. Changing one of a pair without the other makes the quadrants
        // unequal.
        _imageGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, IdCardRowPercent));
        _imageGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, IdCardRowPercent));
        _imageGrid.RowStyles.Add(new RowStyle(SizeType.Percent, IdCardRowPercent));
        _imageGrid.RowStyles.Add(new RowStyle(SizeType.Percent, IdCardRowPercent));

        // Each tile is wrapped in a container Panel.
        _profileTile = CreateTile(ProfileTileCaption, out var profileContainer,
            out _profileCaptionLabel);
        _profileContainer = profileContainer;

        // Placeholder Label docked inside the Profile container, hidden by
        // default. When there's no portrait, showing it covers the picture
        // with descriptive text instead (brought to the front).
        _profileEmptyState = new Label
        {
            Text = ProfileEmptyStateText,
            Dock = DockStyle.Fill,
            Visible = false,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall),
            ForeColor = theme.Colors.TextSecondary,
            BackColor = theme.Colors.Background,
            TextAlign = ContentAlignment.MiddleCenter
        };
        // Controls.Add places the label behind any children the container already has.
        profileContainer.Controls.Add(_profileEmptyState);
        // BringToFront moves the label to the front of the z-order, so when visible it covers the
        // picture instead of sitting beneath it.
        _profileEmptyState.BringToFront();

        _webcamTile = CreateTile(WebcamTileCaption, out var webcamContainer,
            out _webcamCaptionLabel);
        _webcamContainer = webcamContainer;

        // Remote card tile (physical ID capture), shown next to the ID Front.
        _remoteCardTile      = CreateTile(RemoteCardTileCaption, out var remoteCardContainer);
        _remoteCardContainer = remoteCardContainer;

        // LAST WEBCAM — previous capture shown in its own strip docked at the
        // bottom of _imagesPanel underneath _imageGrid, so the operator can
        // compare it against the live capture.
        _lastWebcamTile = CreateTile(LastWebcamTileCaption, out _lastWebcamContainer,
            out _lastWebcamCaptionLabel);

        _idFrontTile         = CreateTile("ID Front", out var frontContainer);

        _backTile            = CreateTile("ID Back",  out var backContainer);

        // Bottom-left cell hosts the ID Front and remote card tiles together.
        var cardPairHost = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
            BackColor = theme.Colors.SurfaceElevated
        };
        cardPairHost.Controls.Add(frontContainer);
        cardPairHost.Controls.Add(remoteCardContainer);

        // Bottom-right cell hosts the ID Back tile.
        _cardRowRightHost = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
            BackColor = theme.Colors.SurfaceElevated
        };
        _cardRowRightHost.Controls.Add(backContainer);

        // Add takes column, then row. The profile goes top-left, webcam top-right, the ID pair
        // bottom-left and the ID back bottom-right, matching the diagram above.
        _imageGrid.Controls.Add(profileContainer,     0, 0);
        _imageGrid.Controls.Add(webcamContainer,      1, 0);
        _imageGrid.Controls.Add(cardPairHost,         0, 1);
        _imageGrid.Controls.Add(_cardRowRightHost,    1, 1);

        _idFrontContainer = frontContainer;
        _idBackContainer  = backContainer;

        // LAST WEBCAM strip: mounted at the BOTTOM of _imagesPanel, docked
        // underneath _imageGrid. Column 0 holds the LAST WEBCAM tile;
        // column 1 is left empty. The strip starts at Height=0 and is
        // sized via SetLastWebcamVisible.
        _lastWebcamStrip = new TableLayoutPanel
        {
            Dock        = DockStyle.Bottom,
            ColumnCount = 2,
            RowCount    = 1,
            Height      = 0,
            Margin      = new Padding(0),
            BackColor   = theme.Colors.SurfaceElevated
        };
        // These match the grid's column styles, so the LAST WEBCAM tile lines up exactly under the
        // left image column, with column 1 left empty.
        _lastWebcamStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, IdCardRowPercent));
        _lastWebcamStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, IdCardRowPercent));
        _lastWebcamStrip.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        _lastWebcamStrip.Controls.Add(_lastWebcamContainer, 0, 0);
        // This call has to follow the strip's construction because it sizes the strip. The view
        // starts with the LAST WEBCAM row hidden.
        SetLastWebcamVisible(false);

        // These are read before the Resize handler is attached, so they hold the construction-time
        // padding and tile margin as the unscaled base.
        _imagesPanelBasePadding = _imagesPanel.Padding.Left;   // uniform 12px padding
        _tileBaseMargin         = frontContainer.Margin.Left;

        // Image grid fills the panel; the LAST WEBCAM strip sits below it.
        _imagesPanel.Controls.Add(_imageGrid);
        _imagesPanel.Controls.Add(_lastWebcamStrip);

        // Same docking rule: _identityPanel is added last, so it docks left first at its fixed
        // width, and _imagesPanel fills the remaining width.
        contentPanel.Controls.Add(_imagesPanel);
        contentPanel.Controls.Add(_identityPanel);

        // Add panel to form FIRST, then banners so banners are on top of panel in z-order.
        // The last banner added is docked topmost.
        Controls.Add(contentPanel);
        // The stack on screen runs opposite to these Add calls. From the top it is the verdict
        // banner, notes strip, cross-bridge, duplicate, expired, fraud, address mismatch and crop
        // warning, with the content panel filling what is left. WinForms docks from the last child
        // in the collection back to the first. So where a new banner's Add call goes sets its
        // place in the stack, and contentPanel must stay the first child so its Fill dock is laid
        // out after every banner has taken its strip.
        Controls.Add(_cropWarningBanner);
        Controls.Add(_addressMismatchBanner);
        Controls.Add(_fraudBanner);
        Controls.Add(_expiredBanner);
        Controls.Add(_duplicateBanner);
        Controls.Add(_crossBridgeBanner);
        Controls.Add(_notesLabel);
        Controls.Add(_verdictBanner);

        // Capture the construction-time font size on every label the scaling
        // pass operates on. ApplyResponsiveScale reads these entries as the
        // scale DENOMINATOR.
        _baseFontSizes = new Dictionary<Label, float>
        {
            [_verdictSentence]    = _verdictSentence.Font.Size,
            [_timingLabel]        = _timingLabel.Font.Size,
            [_expiredLabel]       = _expiredLabel.Font.Size,
            [_duplicateLabel]     = _duplicateLabel.Font.Size,
            [_fraudBannerLabel]   = _fraudBannerLabel.Font.Size,
            [_crossBridgeLabel]   = _crossBridgeLabel.Font.Size,
            [_nameLabel]          = _nameLabel.Font.Size,
            [_ageChip]            = _ageChip.Font.Size,
            [_birthdayChip]       = _birthdayChip.Font.Size,
            // `_verifiedChip`, `_banChip` and `_watchChip` are not captured
            // here, so they are not rescaled.
            [_dobLabel]           = _dobLabel.Font.Size,
            [_idNumberLabel]      = _idNumberLabel.Font.Size,
            [_issuerLabel]        = _issuerLabel.Font.Size,
            [_sexLabel]           = _sexLabel.Font.Size,
            [_documentTypeLabel]  = _documentTypeLabel.Font.Size,
            [_countryLabel]       = _countryLabel.Font.Size,
            [_expirationLabel]    = _expirationLabel.Font.Size,
            // Military strip — resized alongside other identity rows so it
            // scales consistently.
            [_militaryStripLabel] = _militaryStripLabel.Font.Size,
            // _statusLabel deliberately excluded.
            [_evidenceTitle]      = _evidenceTitle.Font.Size,
            [_fraudScoreLabel]    = _fraudScoreLabel.Font.Size
        };

        // Responsive layout — on every resize the banner is re-laid out and
        // the fonts are rescaled.
        Resize += (_, _) =>
        {
            // This handler is attached only after _baseFontSizes is filled, so no resize can reach
            // the scaling pass before the base sizes exist.
            LayoutBanner();
            ApplyResponsiveScale();
        };

        // Auto-return timer ticks every 1000ms so the tick handler can check
        // elapsed time; activity restarts the countdown via RestartAutoReturn.
        _autoReturnTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        // The timer is not started here. With a one-second tick, the return lands up to about a
        // second after the timeout elapses.
        _autoReturnTimer.Tick += OnAutoReturnTick;

        // A WinForms Timer rejects an Interval below 1, so a zero or negative setting would throw
        // here. The clamp lifts anything under 100 ms to 100 (0 → 100, 250 → 250).
        _flashTimer = new System.Windows.Forms.Timer { Interval = Math.Max(100, _uiOptions.UnderageFlashIntervalMs) };
        // This timer is not started here either.
        _flashTimer.Tick += OnFlashTick;

        // Activity wiring — any click, mouse move over, or key press within this
        // view counts as "operator is here" and restarts the countdown.
        MouseClick += (_, _) => RestartAutoReturn();
        Click += (_, _) => RestartAutoReturn();
        MouseMove += (_, _) => RestartAutoReturn();
        KeyDown += (_, _) => RestartAutoReturn();

        // Esc-key fast-return: operator presses Esc when they want to hide
        // sensitive info fast. Subscribed AFTER the RestartAutoReturn
        // subscribers so activity events still fire normally.
        KeyDown += OnKeyDownForEscape;

        // Apply presentation mode AFTER field init so _flashTimer + _autoReturnTimer
        // exist before ApplyPresentationMode references them.
        ApplyPresentationMode(_uiOptions.ScanResultMode);
    }
}
