/*
 * Shows a developer window that renders the latest scan analysis snapshot from an
 * IScanAnalysisFeed as a coloured verdict bar above six collapsible report sections: summary,
 * fraud breakdown, decision path, evidence inputs, OCR and channels, and orientation and decode.
 * In OnLoad the form subscribes to the feed's SnapshotReplaced event and renders any current
 * snapshot at once; in OnFormClosed it unsubscribes. Snapshots that arrive off the UI thread are
 * passed to the UI thread with BeginInvoke. Each Render call rebuilds every section, clearing its
 * grids and resetting visibility, so nothing from an earlier scan is left behind. Sections, rows
 * and banners take their colours from a VisualStatus value, and fraud colouring compares scores
 * with the configured review and deny thresholds.
 */
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Diagnostics;
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Orientation;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Scoring;
using QuaroTro.Bridge.Edge.Core.Scoring.Tamper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Infrastructure;

namespace QuaroTro.Bridge.Edge.Diagnostics;

public sealed class ScanAnalysisConsoleForm : Form
{
    /// <summary>
    /// One status scale shared by section headers, the verdict bar, banners and grid rows.
    /// GetHeaderColors and GetRowColors each map it to a background and text colour pair.
    /// </summary>
    private enum VisualStatus
    {
        Good,
        Marginal,
        Failed,
        NotApplicable,
        Info,
        Error
    }

    /// <summary>
    /// A titled panel whose header label toggles the visibility of its content panel when clicked.
    /// The header text carries a "[v]" or "[&gt;]" prefix for the expanded or collapsed state, and
    /// the header colours follow the last status set.
    /// </summary>
    private sealed class CollapsibleSection : Panel
    {
        private readonly Label _header;
        private readonly Panel _content;
        /// <summary>
        /// Holds the title without its expand prefix, so the prefix can be rebuilt on each toggle
        /// or retitle without stacking.
        /// </summary>
        private string _baseTitle;
        private bool _expanded = true;
        private VisualStatus _status = VisualStatus.Info;

        public CollapsibleSection(string title)
        {
            _baseTitle = title;
            Dock = DockStyle.Fill;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Margin = new Padding(0, 6, 0, 6);
            Padding = new Padding(0);
            BackColor = SystemColors.Control;

            _header = new Label
            {
                Text = "[v] " + title,
                Dock = DockStyle.Top,
                Height = 30,
                Font = new Font(SystemFonts.DefaultFont.FontFamily, 10f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                Cursor = Cursors.Hand
            };
            _header.Click += (_, _) => Toggle();

            // Callers add their controls to this panel through Content. AutoSize with
            // GrowAndShrink lets the section's height follow whatever the render methods show or
            // hide.
            _content = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                BackColor = SystemColors.Window
            };

            // The content is added before the header. Docked controls are laid out from the last
            // added to the first, so the header is placed at the top and the content below it.
            Controls.Add(_content);
            Controls.Add(_header);
            // Applies the Info colours at once, so the header has status colours before any
            // snapshot has been rendered.
            ApplyHeaderStyle();
        }

        public Panel Content => _content;

        /// <summary>
        /// Keeps the current expand prefix. For example, a collapsed section retitled to "Section 1
        /// - Summary - Deny" reads "[&gt;] Section 1 - Summary - Deny".
        /// </summary>
        public void SetTitle(string title)
        {
            _baseTitle = title;
            UpdateHeaderText();
        }

        public void SetStatus(VisualStatus status)
        {
            _status = status;
            ApplyHeaderStyle();
        }

        private void Toggle()
        {
            // Only the content panel is hidden. The header stays visible and clickable, and the
            // AutoSize section shrinks to the header height.
            _expanded = !_expanded;
            _content.Visible = _expanded;
            UpdateHeaderText();
        }

        private void UpdateHeaderText()
        {
            _header.Text = (_expanded ? "[v] " : "[>] ") + _baseTitle;
        }

        private void ApplyHeaderStyle()
        {
            var (backColor, foreColor) = GetHeaderColors(_status);
            _header.BackColor = backColor;
            _header.ForeColor = foreColor;
        }
    }

    /// <summary>
    /// Fixes the display order of stage timings in the summary. FormatStageList lists only the
    /// stages named here, in this order, whatever order the timing dictionary uses.
    /// </summary>
    private static readonly PipelineStage[] s_stageOrder =
    [
        PipelineStage.Idle,
        PipelineStage.Capturing,
        PipelineStage.DecodingBarcode,
        PipelineStage.ParsingMrz,
        PipelineStage.BuildingSearchablePdf,
        PipelineStage.ScoringFraud,
        PipelineStage.EvaluatingDecision,
        PipelineStage.ResultReady,
        PipelineStage.OcrComplete
    ];

    private readonly IScanAnalysisFeed _feed;
    private readonly ILogger<ScanAnalysisConsoleForm> _logger;
    /// <summary>
    /// Supplies the review and deny thresholds used for the why-lines, the fraud section status,
    /// the per-check row colours and the support grid. When no options are injected, the defaults
    /// of a new FraudThresholdOptions are used.
    /// </summary>
    private readonly FraudThresholdOptions _fraudThresholds;
    /// <summary>
    /// Optional. When it is null, the form and its minimum size use their unscaled pixel values.
    /// </summary>
    private readonly IUiScale? _uiScale;

    private readonly Panel _verdictBar;
    private readonly Label _verdictLabel;
    private readonly Label _subHeaderLabel;

    private readonly Panel _body;
    private readonly Label _placeholder;
    private readonly TableLayoutPanel _sectionsPanel;

    private readonly CollapsibleSection _summarySection;
    private readonly Label _summaryIdentityLabel;
    private readonly Label _summaryOutcomeLabel;
    private readonly Label _summaryDecodeLabel;
    private readonly Label _summaryTimingLabel;
    private readonly Label _summaryFailureLabel;
    private readonly Label _whyHeaderLabel;
    /// <summary>
    /// Four fixed labels for the "Why this verdict" bullets. BuildWhyLines is capped at four
    /// entries to match, and unused labels are hidden.
    /// </summary>
    private readonly Label[] _whyLines;

    private readonly CollapsibleSection _fraudSection;
    private readonly Label _fraudBanner;
    private readonly DataGridView _fraudGrid;
    private readonly Label _fieldComparerLabel;
    private readonly DataGridView _fieldComparerGrid;
    private readonly Label _fraudSupportLabel;
    private readonly DataGridView _fraudSupportGrid;

    private readonly CollapsibleSection _decisionSection;
    private readonly Label _decisionBanner;
    private readonly DataGridView _decisionPathGrid;

    private readonly CollapsibleSection _evidenceSection;
    private readonly Label _evidenceBanner;
    private readonly DataGridView _evidenceGrid;

    private readonly CollapsibleSection _ocrSection;
    private readonly Label _ocrProjectionLabel;
    private readonly DataGridView _ocrGrid;
    private readonly CheckBox _showOcrTextCheck;
    private readonly TextBox _ocrTextBox;
    private readonly Label _channelLabel;
    private readonly DataGridView _channelGrid;

    private readonly CollapsibleSection _decodeSection;
    private readonly Label _orientationSummaryLabel;
    private readonly DataGridView _orientationVotesGrid;
    private readonly DataGridView _decodeGrid;

    /// <summary>
    /// Kept so that OnFormClosed can remove the same delegate instance that OnLoad added to the
    /// feed event.
    /// </summary>
    private EventHandler<ScanAnalysisSnapshot>? _snapshotHandler;

    public ScanAnalysisConsoleForm(
        IScanAnalysisFeed feed,
        ILogger<ScanAnalysisConsoleForm> logger,
        IOptions<FraudThresholdOptions>? fraudThresholds = null,
        IUiScale? uiScale = null)
    {
        _feed = feed ?? throw new ArgumentNullException(nameof(feed));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Null options and null Value both fall back to a new FraudThresholdOptions.
        _fraudThresholds = fraudThresholds?.Value ?? new FraudThresholdOptions();
        _uiScale = uiScale;

        Text = "Scan Analysis Console (dev)";
        StartPosition = FormStartPosition.CenterScreen;
        Size = _uiScale?.Scale(new Size(1220, 920)) ?? new Size(1220, 920);
        MinimumSize = _uiScale?.Scale(new Size(920, 640)) ?? new Size(920, 640);
        // KeyPreview lets the form see keys before the focused grid or text box does, so Escape
        // closes the window from anywhere.
        KeyPreview = true;
        BackColor = SystemColors.Control;

        _verdictBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 74,
            BackColor = Color.DimGray
        };
        _verdictLabel = new Label
        {
            Text = "Waiting for next scan",
            Dock = DockStyle.Top,
            Height = 44,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font(SystemFonts.DefaultFont.FontFamily, 16f, FontStyle.Bold),
            ForeColor = Color.White,
            Padding = new Padding(16, 0, 0, 0)
        };
        _subHeaderLabel = new Label
        {
            Text = "No scan has completed since Bridge started.",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font(SystemFonts.DefaultFont.FontFamily, 9f, FontStyle.Regular),
            ForeColor = Color.White,
            Padding = new Padding(16, 0, 0, 4)
        };
        _verdictBar.Controls.Add(_subHeaderLabel);
        // The fill sub-header is added before the top verdict label, so the verdict label is
        // docked first across the top and the sub-header takes the rest of the 74-pixel bar.
        _verdictBar.Controls.Add(_verdictLabel);
        Controls.Add(_verdictBar);

        _body = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(12)
        };
        Controls.Add(_body);
        // Moves the fill body to the front of the z-order, so it is laid out after the top verdict
        // bar and takes only the space left below it instead of sliding under the bar.
        _body.BringToFront();

        // Shown until the first Render call. Render hides it and shows the sections panel, and
        // nothing here brings it back.
        _placeholder = new Label
        {
            Text = "Waiting for next scan.\r\nScan any ID on any connected scanner and this report will populate automatically.",
            Dock = DockStyle.Top,
            Height = 130,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(SystemFonts.DefaultFont.FontFamily, 11f, FontStyle.Italic),
            ForeColor = SystemColors.GrayText
        };
        _body.Controls.Add(_placeholder);

        // Six auto-sized rows in one full-width column, one row per section. The panel starts
        // hidden until a snapshot is rendered.
        _sectionsPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = 6,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0),
            Visible = false
        };
        _sectionsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        for (var i = 0; i < 6; i++)
        {
            _sectionsPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        _body.Controls.Add(_sectionsPanel);

        _summarySection = new CollapsibleSection("Section 1 - Summary");
        _summaryIdentityLabel = MakeReadOnlyLabel();
        _summaryOutcomeLabel = MakeReadOnlyLabel();
        _summaryDecodeLabel = MakeReadOnlyLabel();
        _summaryTimingLabel = MakeReadOnlyLabel();
        _summaryFailureLabel = MakeReadOnlyLabel();
        // The failure line is shown only when the snapshot has a failed stage;
        // RenderSummarySection hides it otherwise.
        _summaryFailureLabel.ForeColor = Color.Firebrick;
        _whyHeaderLabel = MakeReadOnlyLabel();
        _whyHeaderLabel.Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold);
        _whyHeaderLabel.Text = "Why this verdict:";
        _whyLines = [MakeReadOnlyLabel(), MakeReadOnlyLabel(), MakeReadOnlyLabel(), MakeReadOnlyLabel()];
        // BuildStackPanel adds these controls in reverse array order, and because each is docked
        // Top, that add order sets their vertical order inside the summary.
        _summarySection.Content.Controls.Add(BuildStackPanel([
            _whyLines[3], _whyLines[2], _whyLines[1], _whyLines[0],
            _whyHeaderLabel,
            _summaryFailureLabel,
            _summaryTimingLabel,
            _summaryDecodeLabel,
            _summaryOutcomeLabel,
            _summaryIdentityLabel]));
        _sectionsPanel.Controls.Add(_summarySection, 0, 0);

        _fraudSection = new CollapsibleSection("Section 2 - Fraud Score Breakdown");
        _fraudBanner = MakeBannerLabel();
        // Column fill weights are relative shares of the grid width. Only the Detail column wraps;
        // the other cells stay on one line.
        _fraudGrid = MakeGrid(
            ("Check", 30f, false),
            ("Applies", 10f, false),
            ("Score", 10f, false),
            ("Weight", 10f, false),
            ("Contribution", 12f, false),
            ("Status", 12f, false),
            ("Elapsed (ms)", 10f, false),
            ("Detail", 26f, true));
        _fieldComparerLabel = MakeSubSectionLabel("FieldComparer mismatch details");
        _fieldComparerGrid = MakeGrid(
            ("Field", 16f, false),
            ("Tier", 8f, false),
            ("Verdict", 10f, false),
            ("Detail", 30f, true),
            ("Barcode", 12f, true),
            ("OCR", 12f, true),
            ("MRZ", 12f, true));
        _fraudSupportLabel = MakeSubSectionLabel("Supporting fraud details");
        _fraudSupportGrid = MakeGrid(
            ("Metric", 44f, false),
            ("Value", 18f, false),
            ("Notes", 38f, true));
        _fraudSection.Content.Controls.Add(BuildStackPanel([
            _fraudSupportGrid, _fraudSupportLabel,
            _fieldComparerGrid, _fieldComparerLabel,
            _fraudGrid, _fraudBanner]));
        _sectionsPanel.Controls.Add(_fraudSection, 0, 1);

        _decisionSection = new CollapsibleSection("Section 3 - Decision Policy Path");
        _decisionBanner = MakeBannerLabel();
        _decisionPathGrid = MakeGrid(
            ("Order", 7f, false),
            ("Check", 18f, false),
            ("Applicable", 10f, false),
            ("Escalated To", 12f, false),
            ("Reason Added", 16f, false),
            ("Notes", 37f, true));
        _decisionSection.Content.Controls.Add(BuildStackPanel([_decisionPathGrid, _decisionBanner]));
        _sectionsPanel.Controls.Add(_decisionSection, 0, 2);

        _evidenceSection = new CollapsibleSection("Section 4 - Evidence Inputs");
        _evidenceBanner = MakeBannerLabel();
        _evidenceGrid = MakeGrid(
            ("Field", 38f, false),
            ("Value", 62f, true));
        _evidenceSection.Content.Controls.Add(BuildStackPanel([_evidenceGrid, _evidenceBanner]));
        _sectionsPanel.Controls.Add(_evidenceSection, 0, 3);

        _ocrSection = new CollapsibleSection("Section 5 - OCR and Channels");
        _ocrProjectionLabel = MakeReadOnlyLabel();
        _ocrGrid = MakeGrid(
            ("#", 6f, false),
            ("Engine", 20f, false),
            ("Confidence", 12f, false),
            ("Text Length", 12f, false),
            ("Duration (ms)", 14f, false),
            ("Winner", 10f, false),
            ("Preview", 26f, true));
        // Changing the selected OCR candidate refreshes the optional full-text box, which follows
        // the selected row.
        _ocrGrid.SelectionChanged += OnOcrSelectionChanged;
        _showOcrTextCheck = new CheckBox
        {
            Text = "Show OCR text for selected candidate (local memory only; never logged)",
            AutoSize = true,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 6, 0, 6)
        };
        // Toggling the checkbox shows or hides the full OCR text. RefreshOcrTextBox hides the box
        // whenever the box is unchecked.
        _showOcrTextCheck.CheckedChanged += (_, _) => RefreshOcrTextBox();
        _ocrTextBox = new TextBox
        {
            ReadOnly = true,
            Multiline = true,
            WordWrap = true,
            ScrollBars = ScrollBars.None,
            Dock = DockStyle.Top,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font(FontFamily.GenericMonospace, 9f),
            Visible = false
        };
        _channelLabel = MakeSubSectionLabel("Captured channels and vendor evidence");
        _channelGrid = MakeGrid(
            ("Channel", 30f, false),
            ("Present", 10f, false),
            ("Bytes", 10f, false),
            ("Notes", 50f, true));
        _ocrSection.Content.Controls.Add(BuildStackPanel([
            _channelGrid, _channelLabel,
            _ocrTextBox, _showOcrTextCheck,
            _ocrGrid, _ocrProjectionLabel]));
        _sectionsPanel.Controls.Add(_ocrSection, 0, 4);

        _decodeSection = new CollapsibleSection("Section 6 - Orientation and Decode");
        _orientationSummaryLabel = MakeReadOnlyLabel();
        _orientationVotesGrid = MakeGrid(
            ("Signal", 35f, false),
            ("Rotation", 25f, false),
            ("Confidence", 20f, false),
            ("Notes", 20f, true));
        _decodeGrid = MakeGrid(
            ("Field", 38f, false),
            ("Value", 62f, true));
        _decodeSection.Content.Controls.Add(BuildStackPanel([_decodeGrid, _orientationVotesGrid, _orientationSummaryLabel]));
        _sectionsPanel.Controls.Add(_decodeSection, 0, 5);
    }

    /// <summary>
    /// Subscribes before reading Current, so a snapshot replaced after subscription still raises
    /// the handler. A snapshot already present when the form loads is rendered at once instead of
    /// leaving the placeholder up until the next scan.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The feed may raise the event on any thread, so the handler goes through TryBeginRender,
        // which handles thread marshalling and disposal.
        _snapshotHandler = (_, snapshot) => TryBeginRender(snapshot);
        _feed.SnapshotReplaced += _snapshotHandler;
        var current = _feed.Current;
        if (current is not null)
        {
            Render(current);
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Runs after the form is shown, so the fit is applied to the final window size, including
        // any UI scaling applied in the constructor.
        ScreenFit.Apply(this, 0.9f);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Detaches from the feed so the feed no longer calls into a closed form. Clearing the
        // field makes a second close a no-op.
        if (_snapshotHandler is not null)
        {
            _feed.SnapshotReplaced -= _snapshotHandler;
            _snapshotHandler = null;
        }
        base.OnFormClosed(e);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape)
        {
            Close();
            // Returning true marks Escape as handled, so it does not also reach the focused
            // control.
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Entry point for feed events. It renders directly on the UI thread or queues Render with
    /// BeginInvoke from any other thread, and skips forms that are already disposed.
    /// </summary>
    private void TryBeginRender(ScanAnalysisSnapshot snapshot)
    {
        if (IsDisposed)
        {
            return;
        }

        try
        {
            // Snapshots from another thread must be moved to the UI thread, because WinForms
            // controls may only be touched on the thread that created them.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Render(snapshot)));
            }
            else
            {
                Render(snapshot);
            }
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            // Only failures raised while queueing the call or during a direct, same-thread render
            // reach this handler. The session is identified in the log only by its suffix.
            _logger.LogWarning(ex, "ScanAnalysisConsoleForm render failed for {SessionIdSuffix}", snapshot.SessionIdSuffix);
        }
    }

    /// <summary>
    /// Each section renderer clears and refills its own controls, so the order of these calls does
    /// not carry state from one section to the next. All sections always reflect the same snapshot.
    /// </summary>
    private void Render(ScanAnalysisSnapshot snapshot)
    {
        _placeholder.Visible = false;
        _sectionsPanel.Visible = true;

        RenderVerdictBar(snapshot);
        RenderSummarySection(snapshot);
        RenderFraudSection(snapshot);
        RenderDecisionSection(snapshot);
        RenderEvidenceSection(snapshot);
        RenderOcrChannelsSection(snapshot);
        RenderOrientationDecodeSection(snapshot);
    }

    private void RenderVerdictBar(ScanAnalysisSnapshot snap)
    {
        string verdictText;
        VisualStatus headerStatus;

        // A failed stage takes precedence over any verdict. For example, a snapshot failed at OCR
        // that also carries a Deny verdict shows "FAILED @ <stage>" with Failed colours.
        if (snap.FailedAtStage is { } failed)
        {
            verdictText = $"FAILED @ {failed}";
            headerStatus = VisualStatus.Failed;
        }
        else if (snap.Verdict is { } verdict)
        {
            // Shows the enum name in capitals, for example ManualReview becomes "MANUALREVIEW".
            // Verdict values outside the four mapped ones get NotApplicable colours.
            verdictText = verdict.ToString().ToUpperInvariant();
            headerStatus = verdict switch
            {
                DecisionVerdict.Allow => VisualStatus.Good,
                DecisionVerdict.ManualReview => VisualStatus.Marginal,
                DecisionVerdict.Deny => VisualStatus.Failed,
                DecisionVerdict.Error => VisualStatus.Error,
                _ => VisualStatus.NotApplicable
            };
        }
        else
        {
            verdictText = "NO DECISION";
            headerStatus = VisualStatus.NotApplicable;
        }

        // Both labels take the header text colour, so they stay readable on every status fill,
        // including the white NotApplicable bar.
        var (headerBack, headerFore) = GetHeaderColors(headerStatus);
        _verdictBar.BackColor = headerBack;
        _verdictLabel.ForeColor = headerFore;
        _subHeaderLabel.ForeColor = headerFore;
        _verdictLabel.Text = verdictText;
        // The "u" format gives the universal sortable pattern ending in Z. Invariant formatting
        // keeps it independent of the machine's culture.
        _subHeaderLabel.Text = FormattableString.Invariant(
            $"Scanner: {snap.ScannerFamily} | Session: .{snap.SessionIdSuffix} | Captured: {snap.CapturedAtUtc:u}");
    }

    private void RenderSummarySection(ScanAnalysisSnapshot snap)
    {
        _summaryIdentityLabel.Text = FormattableString.Invariant(
            $"Scanner: {snap.ScannerFamily} | Session: .{snap.SessionIdSuffix} | Captured: {snap.CapturedAtUtc:u}");

        var verdictText = snap.Verdict?.ToString() ?? "(no decision)";
        // An empty reason list shows "(none)" rather than an empty field.
        var reasonsText = snap.Reasons.Count == 0
            ? "(none)"
            : string.Join(", ", snap.Reasons);
        _summaryOutcomeLabel.Text = $"Verdict: {verdictText} | Review reasons: {reasonsText}";

        _summaryDecodeLabel.Text =
            $"Decode source: {snap.Decode.Source} | Barcode: {ToYesNo(snap.Decode.HasBarcodeData)} | MRZ: {ToYesNo(snap.Decode.HasMrzData)}";

        // The 5000 ms budget appears only as fixed text here; no value is compared against it.
        // FormatPhaseList supplies its own leading " | " only when a phase is present.
        _summaryTimingLabel.Text = (
            $"Scan time: {snap.MachineMs:F0} ms machine (budget 5000 ms) | {snap.TotalMs:F0} ms stage sum" +
            $"{FormatPhaseList(snap)} | " +
            $"Stages: {FormatStageList(snap.StageDurationsMs)}");

        if (snap.FailedAtStage is { } failure)
        {
            _summaryFailureLabel.Visible = true;
            _summaryFailureLabel.Text = $"Failed at {failure}: {snap.FailureReason ?? "(no reason)"}";
        }
        else
        {
            _summaryFailureLabel.Visible = false;
            _summaryFailureLabel.Text = string.Empty;
        }

        // BuildWhyLines returns at most four lines. Any label past the last line is hidden and
        // emptied, so bullets from an earlier scan do not remain.
        var whyLines = BuildWhyLines(snap);
        for (var i = 0; i < _whyLines.Length; i++)
        {
            var hasText = i < whyLines.Count;
            _whyLines[i].Visible = hasText;
            _whyLines[i].Text = hasText ? "- " + whyLines[i] : string.Empty;
        }

        // The section header takes the same status as the verdict bar, and the title repeats the
        // verdict text, for example "Section 1 - Summary - Allow" or "(no decision)".
        _summarySection.SetStatus(GetVerdictStatus(snap));
        _summarySection.SetTitle("Section 1 - Summary - " + verdictText);
    }

    /// <summary>
    /// Builds up to four plain-language reasons, in a fixed order: pipeline failure, decision
    /// reasons, fraud band (or the handheld note), and the top two fraud contributors. The fallback
    /// line appears only when none of these apply.
    /// </summary>
    private List<string> BuildWhyLines(ScanAnalysisSnapshot snap)
    {
        var lines = new List<string>(4);

        if (snap.FailedAtStage is { } failedStage)
        {
            lines.Add($"Pipeline stopped at {failedStage}, so downstream sections are partial.");
        }

        if (snap.Reasons.Count > 0)
        {
            lines.Add($"Decision reasons: {string.Join(", ", snap.Reasons)}.");
        }

        // The fraud band is given only for scans that are not handheld-only and have a score. A
        // non-handheld scan with a null score adds no fraud line at all.
        if (snap.FraudScore is { } fraud && !snap.Capture.IsHandheldOnly)
        {
            // Deny is checked before review, so a score at or above both thresholds reports deny.
            // For example, with review 50 and deny 80, a score of 62.4 reads "Fraud score 62.4 is
            // at/above review threshold 50.0."
            if (fraud >= _fraudThresholds.DenyThreshold)
            {
                lines.Add(FormattableString.Invariant( $"Fraud score {fraud:F1} is at/above deny threshold {_fraudThresholds.DenyThreshold:F1}."));
            }
            else if (fraud >= _fraudThresholds.ReviewThreshold)
            {
                lines.Add(FormattableString.Invariant( $"Fraud score {fraud:F1} is at/above review threshold {_fraudThresholds.ReviewThreshold:F1}."));
            }
            else
            {
                lines.Add(FormattableString.Invariant( $"Fraud score {fraud:F1} is below review threshold {_fraudThresholds.ReviewThreshold:F1}."));
            }
        }
        else if (snap.Capture.IsHandheldOnly)
        {
            lines.Add("Handheld scan: image-based fraud checks do not apply.");
        }

        // Contributors come from the breakdown whatever the scan type, so a handheld scan can
        // still list them if its breakdown has applicable rows.
        var topContributors = GetTopFraudContributors(snap.FraudBreakdown, take: 2);
        if (topContributors.Count > 0)
        {
            lines.Add($"Top fraud contributors: {string.Join(", ", topContributors)}");
        }

        if (lines.Count == 0)
        {
            lines.Add("No decisive signal yet; waiting for complete pipeline evidence.");
        }

        // At most four lines can be added above, so this trim only keeps the list within the four
        // bullet labels if more are ever added.
        if (lines.Count > 4)
        {
            lines.RemoveRange(4, lines.Count - 4);
        }

        return lines;
    }

    /// <summary>
    /// Ranks applicable checks by Score times Weight and returns up to take entries as "Name
    /// (value)". For example, A with score 40 and weight 0.5 gives 20.0, B with 10 and 1.0 gives
    /// 10.0, and C with a contribution of 0 is skipped, so take 2 yields "A (20.0)" and "B (10.0)".
    /// </summary>
    private static List<string> GetTopFraudContributors(IReadOnlyList<FraudCheckBreakdown> rows, int take)
    {
        var ranked = new List<(string Name, float Contribution)>(rows.Count);
        foreach (var row in rows)
        {
            if (!row.Applicable)
            {
                continue;
            }

            var contribution = row.Score * row.Weight;
            // Zero and negative contributions are dropped, so a scan with no positive
            // contributions yields an empty list and no contributors line.
            if (contribution <= 0)
            {
                continue;
            }

            ranked.Add((row.Name, contribution));
        }

        // Sorts in descending order of contribution. List.Sort is not stable, so the relative
        // order of checks with equal contributions is not guaranteed.
        ranked.Sort((a, b) => b.Contribution.CompareTo(a.Contribution));

        var output = new List<string>(take);
        for (var i = 0; i < ranked.Count && i < take; i++)
        {
            output.Add(FormattableString.Invariant( $"{ranked[i].Name} ({ranked[i].Contribution:F1})"));
        }
        return output;
    }

    private void RenderFraudSection(ScanAnalysisSnapshot snap)
    {
        // Every grid and label is reset before the branches below, because the early returns leave
        // the sub-grids hidden and must not show rows from the previous scan.
        _fraudGrid.Rows.Clear();
        _fieldComparerGrid.Rows.Clear();
        _fraudSupportGrid.Rows.Clear();
        _fraudBanner.Visible = false;
        _fraudGrid.Visible = true;
        _fieldComparerLabel.Visible = false;
        _fieldComparerGrid.Visible = false;
        _fraudSupportLabel.Visible = false;
        _fraudSupportGrid.Visible = false;

        if (snap.Capture.IsHandheldOnly)
        {
            _fraudBanner.Visible = true;
            _fraudBanner.Text = "Fraud score section is not applicable for handheld barcode-only scans.";
            _fraudGrid.Visible = false;
            _fraudSection.SetStatus(VisualStatus.NotApplicable);
            SetBannerStyle(_fraudBanner, VisualStatus.NotApplicable);
            return;
        }

        // Scoring counts as run when it has a stage timing. A failure after ScoringFraud still
        // shows the breakdown, but a failure with no ScoringFraud timing shows only the banner.
        if (snap.FailedAtStage is { } failedStage && !StageCompleted(snap.StageDurationsMs, PipelineStage.ScoringFraud))
        {
            _fraudBanner.Visible = true;
            _fraudBanner.Text = $"Fraud stage did not run because the pipeline failed at {failedStage}.";
            _fraudGrid.Visible = false;
            _fraudSection.SetStatus(VisualStatus.NotApplicable);
            SetBannerStyle(_fraudBanner, VisualStatus.NotApplicable);
            return;
        }

        string? fieldComparerDetail = null;
        // Sorts a copy, so the snapshot's list keeps its order. The order is by contribution,
        // highest first, with ties broken by ordinal name so the row order is repeatable between
        // renders.
        var rows = new List<FraudCheckBreakdown>(snap.FraudBreakdown);
        rows.Sort((a, b) =>
        {
            var compareContribution = (b.Score * b.Weight).CompareTo(a.Score * a.Weight);
            return compareContribution != 0 ? compareContribution : string.CompareOrdinal(a.Name, b.Name);
        });

        foreach (var row in rows)
        {
            var contribution = row.Score * row.Weight;
            // The grid shows at most 180 characters of the detail JSON plus a trailing ".". The
            // untruncated JSON is kept separately for the FieldComparer parse below.
            var detail = Truncate(row.DetailJson, 180) ?? string.Empty;
            var rowIndex = _fraudGrid.Rows.Add(
                row.Name,
                ToYesNo(row.Applicable),
                row.Score.ToString("F1", CultureInfo.InvariantCulture),
                row.Weight.ToString("F2", CultureInfo.InvariantCulture),
                contribution.ToString("F1", CultureInfo.InvariantCulture),
                row.Status.ToString(),
                row.ElapsedMs.ToString(CultureInfo.InvariantCulture),
                detail);
            var rowStatus = GetFraudRowStatus(row, contribution);
            ApplyRowStatus(_fraudGrid.Rows[rowIndex], rowStatus);

            // The FieldComparer check's detail JSON feeds the mismatch grid. If several rows share
            // that name, the last one in sorted order is used.
            if (string.Equals(row.Name, "FieldComparer", StringComparison.Ordinal))
            {
                fieldComparerDetail = row.DetailJson;
            }
        }

        FitGridHeightToRows(_fraudGrid);
        RenderFieldComparerRows(fieldComparerDetail);
        RenderFraudSupportRows(snap);
        _fraudSection.SetStatus(GetFraudSectionStatus(snap));
    }

    /// <summary>
    /// Expects detail JSON whose root object has a "fields" array, with one grid row per element.
    /// The label and grid are shown only when at least one row was added.
    /// </summary>
    private void RenderFieldComparerRows(string? detailJson)
    {
        _fieldComparerGrid.Rows.Clear();
        if (string.IsNullOrWhiteSpace(detailJson))
        {
            _fieldComparerLabel.Visible = false;
            _fieldComparerGrid.Visible = false;
            return;
        }

        try
        {
            // Any parse error is caught below and hides the sub-grid. A root that is not a JSON
            // object makes TryGetProperty throw and ends in the same catch.
            using var doc = JsonDocument.Parse(detailJson);
            if (!doc.RootElement.TryGetProperty("fields", out var fieldsElement) ||
                fieldsElement.ValueKind != JsonValueKind.Array)
            {
                _fieldComparerLabel.Visible = false;
                _fieldComparerGrid.Visible = false;
                return;
            }

            foreach (var item in fieldsElement.EnumerateArray())
            {
                // The verdict string both fills a cell and picks the row colour. A missing verdict
                // reads "-", which colours the row Marginal.
                var verdict = ReadJsonField(item, "verdict");
                var rowIndex = _fieldComparerGrid.Rows.Add(
                    ReadJsonField(item, "field"),
                    ReadJsonField(item, "tier"),
                    verdict,
                    ReadJsonField(item, "reason"),
                    ReadJsonField(item, "barcode"),
                    ReadJsonField(item, "ocr"),
                    ReadJsonField(item, "mrz"));
                ApplyRowStatus(_fieldComparerGrid.Rows[rowIndex], GetFieldComparerRowStatus(verdict));
            }

            _fieldComparerLabel.Visible = _fieldComparerGrid.Rows.Count > 0;
            _fieldComparerGrid.Visible = _fieldComparerGrid.Rows.Count > 0;
            if (_fieldComparerGrid.Visible)
            {
                FitGridHeightToRows(_fieldComparerGrid);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse FieldComparer diagnostic detail.");
            _fieldComparerLabel.Visible = false;
            _fieldComparerGrid.Visible = false;
        }
    }

    /// <summary>
    /// A missing property, JSON null or undefined reads "-". Strings are shown unquoted, and
    /// numbers, booleans, arrays and objects use JsonElement.ToString, so a number 2 shows as "2".
    /// </summary>
    private static string ReadJsonField(JsonElement element, string propertyName)
        => element.TryGetProperty(propertyName, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.Undefined => "-",
                JsonValueKind.String => value.GetString() ?? "-",
                JsonValueKind.Null => "-",
                _ => value.ToString()
            }
            : "-";

    /// <summary>
    /// Lists the tamper sub-scores when tamper data is present, then five rows that are always
    /// added: the composite score with its threshold band, the demo-card and degraded-OCR flags,
    /// and both configured thresholds.
    /// </summary>
    private void RenderFraudSupportRows(ScanAnalysisSnapshot snap)
    {
        _fraudSupportGrid.Rows.Clear();
        if (snap.Tamper is { } tamper)
        {
            // Only a tamper verdict named "Clean", in any letter case, is coloured Good; every
            // other verdict is coloured Marginal.
            AddSupportRow(
                "Tamper verdict",
                tamper.Verdict.ToString(),
                "Composite tamper interpretation.",
                string.Equals(tamper.Verdict.ToString(), "Clean", StringComparison.OrdinalIgnoreCase)
                    ? VisualStatus.Good
                    : VisualStatus.Marginal);
            AddSupportRow("Tamper composite", tamper.TamperScore.ToString("F3", CultureInfo.InvariantCulture), string.Empty, VisualStatus.Info);
            AddSupportRow("Tamper: sharpness", tamper.SharpnessAnomalyScore.ToString("F3", CultureInfo.InvariantCulture), string.Empty, VisualStatus.Info);
            AddSupportRow("Tamper: photo boundary", tamper.PhotoBoundaryScore.ToString("F3", CultureInfo.InvariantCulture), string.Empty, VisualStatus.Info);
            AddSupportRow("Tamper: compression", tamper.CompressionArtifactScore.ToString("F3", CultureInfo.InvariantCulture), string.Empty, VisualStatus.Info);
            AddSupportRow("Tamper: text consistency", tamper.TextConsistencyScore.ToString("F3", CultureInfo.InvariantCulture), string.Empty, VisualStatus.Info);
        }

        // A null fraud score shows "(null)" and is coloured NotApplicable. Otherwise the band uses
        // the same deny-first comparison as the why-lines.
        var fraudBandStatus = VisualStatus.NotApplicable;
        if (snap.FraudScore.HasValue)
        {
            var score = snap.FraudScore.Value;
            fraudBandStatus =
                score >= _fraudThresholds.DenyThreshold ? VisualStatus.Failed :
                score >= _fraudThresholds.ReviewThreshold ? VisualStatus.Marginal :
                VisualStatus.Good;
        }

        AddSupportRow("Composite fraud score", snap.FraudScore?.ToString("F1", CultureInfo.InvariantCulture) ?? "(null)", "Overall weighted score used by decision policy.", fraudBandStatus);
        AddSupportRow("Demo-card sentinel", ToYesNo(snap.IsDemoCardSentinel), string.Empty, snap.IsDemoCardSentinel ? VisualStatus.Failed : VisualStatus.Good);
        AddSupportRow("Degraded-OCR fraud floor", ToYesNo(snap.IsFraudFloorFromDegradedOcr), string.Empty, snap.IsFraudFloorFromDegradedOcr ? VisualStatus.Marginal : VisualStatus.Good);
        AddSupportRow("Review threshold (configured)", _fraudThresholds.ReviewThreshold.ToString("F1", CultureInfo.InvariantCulture), string.Empty, VisualStatus.Info);
        AddSupportRow("Deny threshold (configured)", _fraudThresholds.DenyThreshold.ToString("F1", CultureInfo.InvariantCulture), string.Empty, VisualStatus.Info);

        // The five unconditional rows mean the count is never zero here, so the label and grid are
        // always shown when this method runs.
        _fraudSupportLabel.Visible = _fraudSupportGrid.Rows.Count > 0;
        _fraudSupportGrid.Visible = _fraudSupportGrid.Rows.Count > 0;
        if (_fraudSupportGrid.Visible)
        {
            FitGridHeightToRows(_fraudSupportGrid);
        }

        void AddSupportRow(string metric, string value, string notes, VisualStatus status)
        {
            var index = _fraudSupportGrid.Rows.Add(metric, value, notes);
            ApplyRowStatus(_fraudSupportGrid.Rows[index], status);
        }
    }

    /// <summary>
    /// Lists the decision policy checks rebuilt by DecisionLogicInference from the evidence, the
    /// reasons and the snapshot. Applicable checks come first, and each row keeps its original
    /// position in the Order column.
    /// </summary>
    private void RenderDecisionSection(ScanAnalysisSnapshot snap)
    {
        _decisionPathGrid.Rows.Clear();
        // Both the verdict and the EvidenceProfile are needed to rebuild the path; without either,
        // the section shows only the banner.
        if (snap.Verdict is null || snap.Evidence is null)
        {
            _decisionBanner.Visible = true;
            _decisionBanner.Text = "Decision policy did not execute because the pipeline ended before Decided.";
            _decisionPathGrid.Visible = false;
            _decisionSection.SetStatus(VisualStatus.NotApplicable);
            SetBannerStyle(_decisionBanner, VisualStatus.NotApplicable);
            return;
        }

        _decisionBanner.Visible = false;
        _decisionPathGrid.Visible = true;

        var fullPath = DecisionLogicInference.Infer(snap.Evidence, snap.Reasons, snap);
        var rankedRows = new List<(int Original, DecisionLogicInference.DecisionCheckRow Row)>(fullPath.Count);
        for (var i = 0; i < fullPath.Count; i++)
        {
            // Positions are numbered from 1, to match the Order column.
            rankedRows.Add((i + 1, fullPath[i]));
        }

        // Comparing b with a on the booleans puts applicable rows first, and position breaks ties.
        // For example, original rows 1 (not applicable), 2 (applicable) and 3 (not applicable)
        // display as 2, 1, 3.
        rankedRows.Sort((a, b) =>
        {
            var applicable = b.Row.Applicable.CompareTo(a.Row.Applicable);
            return applicable != 0 ? applicable : a.Original.CompareTo(b.Original);
        });

        foreach (var item in rankedRows)
        {
            var row = item.Row;
            var rowIndex = _decisionPathGrid.Rows.Add(
                item.Original.ToString(CultureInfo.InvariantCulture),
                row.Check,
                ToYesNo(row.Applicable),
                row.EscalatedTo ?? "-",
                row.ReasonAdded ?? "-",
                row.Notes ?? string.Empty);
            ApplyRowStatus(_decisionPathGrid.Rows[rowIndex], GetDecisionRowStatus(row));
        }

        FitGridHeightToRows(_decisionPathGrid);
        _decisionSection.SetStatus(GetDecisionSectionStatus(snap));
    }

    /// <summary>
    /// Dumps the EvidenceProfile as field and value rows, adds the watch or ban and duplicate-alert
    /// rows when present, then colours each row from its text.
    /// </summary>
    private void RenderEvidenceSection(ScanAnalysisSnapshot snap)
    {
        _evidenceGrid.Rows.Clear();
        if (snap.Evidence is null)
        {
            _evidenceBanner.Visible = true;
            _evidenceBanner.Text = "No EvidenceProfile is available for this scan.";
            _evidenceGrid.Visible = false;
            _evidenceSection.SetStatus(VisualStatus.NotApplicable);
            SetBannerStyle(_evidenceBanner, VisualStatus.NotApplicable);
            return;
        }

        _evidenceBanner.Visible = false;
        _evidenceGrid.Visible = true;

        var evidence = snap.Evidence;
        AddEvidenceRow("ScannerFamily", evidence.ScannerFamily);
        AddEvidenceRow("HasBarcodeData", evidence.HasBarcodeData);
        AddEvidenceRow("HasMrzData", evidence.HasMrzData);
        AddEvidenceRow("HasOcrData", evidence.HasOcrData);
        AddEvidenceRow("HasFraudScore", evidence.HasFraudScore);
        AddEvidenceRow("HasFaceCrop", evidence.HasFaceCrop);
        AddEvidenceRow("HasIrImages", evidence.HasIrImages);
        AddEvidenceRow("HasUvImages", evidence.HasUvImages);
        AddEvidenceRow("HasWebcamPhoto", evidence.HasWebcamPhoto);
        AddEvidenceRow("OcrConfidence", evidence.OcrConfidence.ToString("F3", CultureInfo.InvariantCulture));
        AddEvidenceRow("FraudScore", evidence.FraudScore.ToString("F2", CultureInfo.InvariantCulture));
        AddEvidenceRow("BanListFreshness.IsStale", evidence.BanListFreshness.IsStale);
        AddEvidenceRow("BanListFreshness.LastSyncUtc", evidence.BanListFreshness.LastSyncUtc.ToString("u", CultureInfo.InvariantCulture));
        AddEvidenceRow("WatchListFreshness.IsStale", evidence.WatchListFreshness.IsStale);
        AddEvidenceRow("WatchListFreshness.LastSyncUtc", evidence.WatchListFreshness.LastSyncUtc.ToString("u", CultureInfo.InvariantCulture));
        AddEvidenceRow("OrientationConfidence", evidence.OrientationConfidence.ToString("F3", CultureInfo.InvariantCulture));
        AddEvidenceRow("IsNetworkOffline", evidence.IsNetworkOffline);
        AddEvidenceRow("RequiresWebcam", evidence.RequiresWebcam);
        AddEvidenceRow("HasBackImage", evidence.HasBackImage);
        AddEvidenceRow("IsMilitaryDocument", evidence.IsMilitaryDocument);
        AddEvidenceRow("IsDemoCardSentinel", evidence.IsDemoCardSentinel);
        // A null cloud verdict shows "(null)"; otherwise the row shows only the outcome name.
        AddEvidenceRow("CloudVerdict", (evidence.CloudVerdict?.Outcome.ToString() ?? "(null)"));
        AddEvidenceRow("IsFraudFloorFromDegradedOcr", evidence.IsFraudFloorFromDegradedOcr);
        if (snap.WatchBan is { } watchBan)
        {
            AddEvidenceRow("[WatchBan] IsBanMatch", watchBan.IsBanMatch);
            AddEvidenceRow("[WatchBan] IsWatchMatch", watchBan.IsWatchMatch);
        }

        if (!string.IsNullOrEmpty(snap.RecentDuplicateAlert))
        {
            AddEvidenceRow("[Duplicate] Alert", snap.RecentDuplicateAlert);
        }

        HighlightEvidenceRows();
        FitGridHeightToRows(_evidenceGrid);
        _evidenceSection.SetStatus(VisualStatus.Info);

        // Values go through ToString, so booleans appear as "True" or "False" and null shows
        // "(null)". HighlightEvidenceRows depends on that text.
        void AddEvidenceRow(string field, object? value)
        {
            _evidenceGrid.Rows.Add(field, value?.ToString() ?? "(null)");
        }

        // Colours rows by matching their field name and value text, so renaming a field above
        // changes its colour. True on a demo-card or ban field is Failed; true on watch-match,
        // offline, stale or degraded-OCR fields is Marginal; any other true is Good; false is
        // NotApplicable; and other values such as numbers and dates stay Info.
        void HighlightEvidenceRows()
        {
            foreach (DataGridViewRow row in _evidenceGrid.Rows)
            {
                var field = row.Cells[0].Value?.ToString() ?? string.Empty;
                var value = row.Cells[1].Value?.ToString() ?? string.Empty;
                var status = VisualStatus.Info;

                if (string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
                {
                    if (field.Contains("IsDemoCardSentinel", StringComparison.Ordinal) ||
                        field.Contains("IsBanMatch", StringComparison.Ordinal))
                    {
                        status = VisualStatus.Failed;
                    }
                    else if (field.Contains("IsWatchMatch", StringComparison.Ordinal) ||
                             field.Contains("IsNetworkOffline", StringComparison.Ordinal) ||
                             field.Contains("IsStale", StringComparison.Ordinal) ||
                             field.Contains("IsFraudFloorFromDegradedOcr", StringComparison.Ordinal))
                    {
                        status = VisualStatus.Marginal;
                    }
                    else
                    {
                        status = VisualStatus.Good;
                    }
                }
                else if (string.Equals(value, "no", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
                {
                    status = VisualStatus.NotApplicable;
                }

                ApplyRowStatus(row, status);
            }
        }
    }

    /// <summary>
    /// Fills the OCR candidate grid and the projection line, then the channel grid with image byte
    /// counts, raw and vendor payload flags, the face crop tier, the vendor security check and the
    /// normalisation rotation. The section status comes from OCR quality and can be raised to
    /// Failed by the vendor security check.
    /// </summary>
    private void RenderOcrChannelsSection(ScanAnalysisSnapshot snap)
    {
        _ocrGrid.Rows.Clear();
        _channelGrid.Rows.Clear();

        var ocrSectionStatus = VisualStatus.NotApplicable;

        if (snap.OcrCandidates.Count == 0)
        {
            _ocrProjectionLabel.Text = snap.Capture.IsHandheldOnly
                ? "OCR is not applicable for handheld barcode scans."
                : "No OCR candidates are available (pipeline did not reach OcrComplete).";
            // With no candidates, the status is NotApplicable for handheld scans or when a failure
            // happened before ParsingMrz had a timing; otherwise missing OCR is Marginal.
            ocrSectionStatus = snap.Capture.IsHandheldOnly || (snap.FailedAtStage is { } failedStage && !StageCompleted(snap.StageDurationsMs, PipelineStage.ParsingMrz))
                ? VisualStatus.NotApplicable
                : VisualStatus.Marginal;
        }
        else
        {
            var bestConfidence = 0d;
            foreach (var candidate in snap.OcrCandidates)
            {
                var rowIndex = _ocrGrid.Rows.Add(
                    candidate.Index.ToString(CultureInfo.InvariantCulture),
                    candidate.Engine.ToString(),
                    (candidate.Confidence * 100f).ToString("F1", CultureInfo.InvariantCulture) + "%",
                    candidate.TextLength.ToString(CultureInfo.InvariantCulture),
                    candidate.Duration.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture),
                    candidate.IsWinner ? "yes" : "no",
                    Truncate(candidate.Text, 160) ?? string.Empty);

                // Only the winning candidate is judged: it is Good at 0.75 or above and Marginal
                // below. Losing candidates stay Info.
                var rowStatus = candidate.IsWinner
                    ? (candidate.Confidence >= 0.75f ? VisualStatus.Good : VisualStatus.Marginal)
                    : VisualStatus.Info;
                ApplyRowStatus(_ocrGrid.Rows[rowIndex], rowStatus);

                bestConfidence = Math.Max(bestConfidence, candidate.Confidence);
            }

            if (_ocrGrid.Rows.Count > 0 && _ocrGrid.SelectedRows.Count == 0)
            {
                _ocrGrid.Rows[0].Selected = true;
            }

            var projection = snap.OcrFieldsProjection;
            _ocrProjectionLabel.Text = (
                $"OcrFieldsProjection (winner vs barcode): " +
                $"First={ToYesNo(projection.HasFirstName)}, Last={ToYesNo(projection.HasLastName)}, " +
                $"DOB={ToYesNo(projection.HasDateOfBirth)}, Expiry={ToYesNo(projection.HasExpirationDate)}, " +
                $"ID={ToYesNo(projection.HasIdNumber)} | {projection.FieldsFound}/5 fields found");
            // Needs both a candidate at 0.75 or above and at least three of the five projected
            // fields. For example, a best of 0.82 with 3 fields is Good, while 0.82 with 2 fields
            // or 0.70 with 5 fields is Marginal.
            ocrSectionStatus = bestConfidence >= 0.75 && projection.FieldsFound >= 3
                ? VisualStatus.Good
                : VisualStatus.Marginal;
        }

        FitGridHeightToRows(_ocrGrid);
        // Runs after the grid is rebuilt, so the text box follows the new candidate rows.
        RefreshOcrTextBox();

        AppendChannelRow("IR-Front (optical head A)", snap.Capture.IrFrontBytes, string.Empty);
        AppendChannelRow("IR-Back (optical head B)", snap.Capture.IrBackBytes, string.Empty);
        AppendChannelRow("VIS-Front", snap.Capture.VisFrontBytes, "Used for visual checks only; never OCR candidate input.");
        AppendChannelRow("VIS-Back", snap.Capture.VisBackBytes, "Used for visual checks only; never OCR candidate input.");
        AppendChannelRow("UV-Front", snap.Capture.UvFrontBytes, string.Empty);
        AppendChannelRow("UV-Back", snap.Capture.UvBackBytes, string.Empty);

        AddChannelStatusRow(
            "Raw barcode",
            ToYesNo(snap.Capture.HasRawBarcode),
            "-",
            "Captured scanner barcode payload.",
            snap.Capture.HasRawBarcode ? VisualStatus.Good : VisualStatus.NotApplicable);
        AddChannelStatusRow(
            "Raw MRZ",
            ToYesNo(snap.Capture.HasRawMrz),
            "-",
            "Captured scanner MRZ payload.",
            snap.Capture.HasRawMrz ? VisualStatus.Good : VisualStatus.NotApplicable);
        AddChannelStatusRow(
            "Vendor parsed (barcode)",
            ToYesNo(snap.Capture.HasVendorBarcode),
            "-",
            "Norvevo SDK vendor evidence.",
            snap.Capture.HasVendorBarcode ? VisualStatus.Info : VisualStatus.NotApplicable);
        AddChannelStatusRow(
            "Vendor parsed (MRZ)",
            ToYesNo(snap.Capture.HasVendorMrz),
            "-",
            "Norvevo SDK vendor evidence.",
            snap.Capture.HasVendorMrz ? VisualStatus.Info : VisualStatus.NotApplicable);
        AddChannelStatusRow(
            "Vendor photo (Norvevo SDK crop)",
            ToYesNo(snap.Capture.HasVendorPhoto),
            "-",
            "Used as face image short-circuit when enabled.",
            snap.Capture.HasVendorPhoto ? VisualStatus.Info : VisualStatus.NotApplicable);

        if (snap.Face is { } face)
        {
            var faceStatus = face.HasFace
                ? face.TierUsed switch
                {
                    FaceDetectionTier.VendorPhotoCrop => VisualStatus.Good,
                    FaceDetectionTier.DnnIrChannel => VisualStatus.Good,
                    FaceDetectionTier.BackChannel => VisualStatus.Good,
                    FaceDetectionTier.DnnVisChannel => VisualStatus.Good,
                    FaceDetectionTier.DuplicatePhotoLocalization => VisualStatus.Marginal,
                    FaceDetectionTier.InnerLargestLeftCenter => VisualStatus.Marginal,
                    FaceDetectionTier.YunetFallback => VisualStatus.Marginal,
                    _ => VisualStatus.Info
                }
                : VisualStatus.Failed;

            var faceNote = face.HasFace
                ? FormattableString.Invariant( $"Confidence: {face.Confidence:F3} | Rotation: {face.AppliedRotation} | FromIR: {ToYesNo(face.IsFromIr)} | FromBack: {ToYesNo(face.IsFromBackChannel)}")
                : "No face crop produced.";

            AddChannelStatusRow(
                "Face crop tier",
                face.HasFace ? "yes" : "no",
                face.TierUsed.ToString(),
                faceNote,
                faceStatus);
        }
        else
        {
            AddChannelStatusRow(
                "Face crop tier",
                "no",
                "-",
                "Face stage did not run on this session.",
                VisualStatus.NotApplicable);
        }

        if (snap.Capture.VendorSecurityRaw is { } vendorSecurityRaw)
        {
            // A failure on either the IR or the UV vendor check marks the row Failed and raises
            // the whole OCR section to Failed, overriding the OCR-based status.
            var checkStatus = snap.Capture.VendorIrCheckFailed || snap.Capture.VendorUvCheckFailed
                ? VisualStatus.Failed
                : VisualStatus.Good;
            var row = _channelGrid.Rows.Add(
                "Vendor security check",
                snap.Capture.VendorIrCheckFailed || snap.Capture.VendorUvCheckFailed ? "failed" : "yes",
                vendorSecurityRaw.ToString("X", CultureInfo.InvariantCulture),
                $"IR failed: {snap.Capture.VendorIrCheckFailed}, UV failed: {snap.Capture.VendorUvCheckFailed}");
            ApplyRowStatus(_channelGrid.Rows[row], checkStatus);
            if (checkStatus == VisualStatus.Failed)
            {
                ocrSectionStatus = VisualStatus.Failed;
            }
        }

        var rotationRowIndex = _channelGrid.Rows.Add(
            "Normalization rotation",
            "info",
            snap.Capture.NormalizationAppliedRotation.ToString(),
            "Applied by ScanAccumulator before pipeline consumption.");
        ApplyRowStatus(_channelGrid.Rows[rotationRowIndex], VisualStatus.Info);

        FitGridHeightToRows(_channelGrid);
        _ocrSection.SetStatus(ocrSectionStatus);
    }

    /// <summary>
    /// A channel counts as present only when its byte count is positive; zero shows "no" and "0"
    /// with NotApplicable colours.
    /// </summary>
    private void AppendChannelRow(string label, int bytes, string notes)
    {
        var rowIndex = _channelGrid.Rows.Add(label, bytes > 0 ? "yes" : "no", bytes > 0 ? bytes.ToString(CultureInfo.InvariantCulture) : "0", notes);
        ApplyRowStatus(_channelGrid.Rows[rowIndex], bytes > 0 ? VisualStatus.Good : VisualStatus.NotApplicable);
    }

    private void AddChannelStatusRow(string channel, string present, string bytes, string notes, VisualStatus status)
    {
        var rowIndex = _channelGrid.Rows.Add(channel, present, bytes, notes);
        ApplyRowStatus(_channelGrid.Rows[rowIndex], status);
    }

    private void OnOcrSelectionChanged(object? sender, EventArgs e) => RefreshOcrTextBox();

    /// <summary>
    /// Shows the full text of the selected OCR candidate when the checkbox is ticked. It reads the
    /// feed's current snapshot at the time of the call and maps the selected grid row index to the
    /// candidate at the same position.
    /// </summary>
    private void RefreshOcrTextBox()
    {
        var snap = _feed.Current;
        if (snap is null || !_showOcrTextCheck.Checked || snap.OcrCandidates.Count == 0)
        {
            _ocrTextBox.Visible = false;
            _ocrTextBox.Text = string.Empty;
            return;
        }

        // Grid rows are added in candidate order and the columns cannot be sorted, so a row index
        // is also a candidate index. With no selection, the first candidate is used.
        var selected = _ocrGrid.SelectedRows.Count > 0 ? _ocrGrid.SelectedRows[0].Index : 0;
        if (selected < 0 || selected >= snap.OcrCandidates.Count)
        {
            selected = 0;
        }

        var candidate = snap.OcrCandidates[selected];
        // Keeps at most 1200 characters, adding a trailing "." when the text is cut.
        var text = candidate.Text.Length > 1200 ? candidate.Text[..1200] + "." : candidate.Text;
        _ocrTextBox.Text = FormattableString.Invariant(
            $"Engine: {candidate.Engine} | Confidence: {candidate.Confidence * 100f:F1}% | Length: {candidate.TextLength}\r\n---\r\n{text}");
        _ocrTextBox.Visible = true;
        // Sized to between 5 and 16 estimated lines; the text box has no scroll bars.
        FitTextBoxHeightToContent(_ocrTextBox, minLines: 5, maxLines: 16);
    }

    /// <summary>
    /// Shows the orientation result and its per-signal votes, then one row per decoded field flag
    /// or value. The decode section status combines the decode source with the orientation status.
    /// </summary>
    private void RenderOrientationDecodeSection(ScanAnalysisSnapshot snap)
    {
        _orientationVotesGrid.Rows.Clear();
        _decodeGrid.Rows.Clear();

        var orientationStatus = VisualStatus.NotApplicable;
        if (snap.Orientation is { } orientation)
        {
            _orientationSummaryLabel.Text = FormattableString.Invariant(
                $"Rotation: {orientation.Rotation} | Aggregate confidence: {orientation.AggregateConfidence:F3} | High confidence: {ToYesNo(orientation.IsHighConfidence)} | Votes: {orientation.Votes.Length}");
            // The aggregate status is Good only when the orientation reports high confidence; a
            // missing orientation leaves it NotApplicable.
            orientationStatus = orientation.IsHighConfidence ? VisualStatus.Good : VisualStatus.Marginal;
            foreach (var vote in orientation.Votes)
            {
                var rowIndex = _orientationVotesGrid.Rows.Add(
                    vote.Source.ToString(),
                    vote.Rotation.ToString(),
                    vote.Confidence.ToString("F3", CultureInfo.InvariantCulture),
                    string.Empty);
                // Each vote is coloured on its own: 0.75 or above is Good, 0.5 up to 0.75 is
                // Marginal, and anything lower is Failed. For example, 0.6 is Marginal.
                ApplyRowStatus(_orientationVotesGrid.Rows[rowIndex], vote.Confidence >= 0.75f ? VisualStatus.Good : vote.Confidence >= 0.5f ? VisualStatus.Marginal : VisualStatus.Failed);
            }
        }
        else
        {
            _orientationSummaryLabel.Text = "Orientation stage did not run.";
        }

        FitGridHeightToRows(_orientationVotesGrid);

        var decode = snap.Decode;
        // A source of None is the only decode value coloured Failed; missing field flags are only
        // NotApplicable.
        AddDecodeRow("BarcodeSource", decode.Source.ToString(), decode.Source == BarcodeDataSource.None ? VisualStatus.Failed : VisualStatus.Good);
        AddDecodeBoolean("HasBarcodeData", decode.HasBarcodeData);
        AddDecodeBoolean("HasMrzData", decode.HasMrzData);
        AddDecodeBoolean("HasFirstName", decode.HasFirstName);
        AddDecodeBoolean("HasLastName", decode.HasLastName);
        AddDecodeBoolean("HasMiddleName", decode.HasMiddleName);
        AddDecodeBoolean("HasDateOfBirth", decode.HasDateOfBirth);
        AddDecodeBoolean("HasExpirationDate", decode.HasExpirationDate);
        AddDecodeBoolean("HasIssueDate", decode.HasIssueDate);
        AddDecodeBoolean("HasIdNumber", decode.HasIdNumber);
        AddDecodeBoolean("HasAddress", decode.HasAddress);
        AddDecodeBoolean("HasCity", decode.HasCity);
        AddDecodeBoolean("HasState", decode.HasState);
        AddDecodeBoolean("HasPostalCode", decode.HasPostalCode);
        AddDecodeRow("JurisdictionCode", decode.JurisdictionCode ?? "(null)", VisualStatus.Info);
        AddDecodeRow("Sex", decode.Sex ?? "(null)", VisualStatus.Info);
        AddDecodeRow("DocumentType", decode.DocumentType ?? "(null)", VisualStatus.Info);
        AddDecodeRow("Nationality", decode.Nationality ?? "(null)", VisualStatus.Info);
        AddDecodeBoolean("IsMilitaryDocument", decode.IsMilitaryDocument);
        AddDecodeRow("MilitaryCardFormat", decode.MilitaryCardFormat ?? "(null)", VisualStatus.Info);
        AddDecodeRow("Rank", decode.Rank ?? "(null)", VisualStatus.Info);
        AddDecodeRow("Branch", decode.Branch ?? "(null)", VisualStatus.Info);

        FitGridHeightToRows(_decodeGrid);
        _decodeSection.SetStatus(GetDecodeSectionStatus(snap, orientationStatus));

        // A true flag is Good and a false flag NotApplicable, so absent optional fields are greyed
        // rather than flagged.
        void AddDecodeBoolean(string field, bool value)
        {
            AddDecodeRow(field, ToYesNo(value), value ? VisualStatus.Good : VisualStatus.NotApplicable);
        }

        void AddDecodeRow(string field, string value, VisualStatus status)
        {
            var rowIndex = _decodeGrid.Rows.Add(field, value);
            ApplyRowStatus(_decodeGrid.Rows[rowIndex], status);
        }
    }

    /// <summary>
    /// Uses the same precedence as the verdict bar: a failed stage overrides any verdict, and no
    /// verdict gives NotApplicable.
    /// </summary>
    private VisualStatus GetVerdictStatus(ScanAnalysisSnapshot snap)
    {
        if (snap.FailedAtStage is not null)
        {
            return VisualStatus.Failed;
        }

        if (snap.Verdict is null)
        {
            return VisualStatus.NotApplicable;
        }

        return snap.Verdict switch
        {
            DecisionVerdict.Allow => VisualStatus.Good,
            DecisionVerdict.ManualReview => VisualStatus.Marginal,
            DecisionVerdict.Deny => VisualStatus.Failed,
            DecisionVerdict.Error => VisualStatus.Error,
            _ => VisualStatus.NotApplicable
        };
    }

    /// <summary>
    /// Checks in order: handheld-only, scoring not reached, demo-card sentinel, no score, deny
    /// band, then review band or degraded-OCR floor. The sentinel gives Failed even when there is
    /// no score, and a score below review with the degraded floor set, such as 30 against review
    /// 50, is Marginal.
    /// </summary>
    private VisualStatus GetFraudSectionStatus(ScanAnalysisSnapshot snap)
    {
        if (snap.Capture.IsHandheldOnly)
        {
            return VisualStatus.NotApplicable;
        }

        if (snap.FailedAtStage is { } failedStage && !StageCompleted(snap.StageDurationsMs, PipelineStage.ScoringFraud))
        {
            return VisualStatus.NotApplicable;
        }

        if (snap.IsDemoCardSentinel)
        {
            return VisualStatus.Failed;
        }

        if (!snap.FraudScore.HasValue)
        {
            return VisualStatus.NotApplicable;
        }

        var score = snap.FraudScore.Value;
        if (score >= _fraudThresholds.DenyThreshold)
        {
            return VisualStatus.Failed;
        }

        if (score >= _fraudThresholds.ReviewThreshold || snap.IsFraudFloorFromDegradedOcr)
        {
            return VisualStatus.Marginal;
        }

        return VisualStatus.Good;
    }

    /// <summary>
    /// Compares each check's own score and its weighted contribution with the composite review and
    /// deny thresholds. Inapplicable checks are greyed before anything else is looked at.
    /// </summary>
    private VisualStatus GetFraudRowStatus(FraudCheckBreakdown row, float contribution)
    {
        if (!row.Applicable)
        {
            return VisualStatus.NotApplicable;
        }
        // A check whose Status is not Completed is shown as Info before its score is examined, so its
        // score never colours the row.
        if (row.Status != FraudCheckStatus.Completed)
        {
            return VisualStatus.Info;
        }
        // Only the raw score can make a row Failed. A weighted contribution at or above the deny
        // threshold makes the row Marginal at most.
        if (row.Score >= _fraudThresholds.DenyThreshold)
        {
            return VisualStatus.Failed;
        }
        // For example, with review 50, a score of 40 with weight 1.5 gives a contribution of 60,
        // so the row is Marginal even though its score is below review.
        if (row.Score >= _fraudThresholds.ReviewThreshold || contribution >= _fraudThresholds.ReviewThreshold)
        {
            return VisualStatus.Marginal;
        }
        return VisualStatus.Good;
    }

    /// <summary>
    /// Verdicts are matched ignoring case. Any text other than match, mismatch or unavailable,
    /// including "-" for a missing verdict, is Marginal.
    /// </summary>
    private static VisualStatus GetFieldComparerRowStatus(string verdict)
    {
        if (string.Equals(verdict, "match", StringComparison.OrdinalIgnoreCase))
        {
            return VisualStatus.Good;
        }
        if (string.Equals(verdict, "mismatch", StringComparison.OrdinalIgnoreCase))
        {
            return VisualStatus.Failed;
        }
        if (string.Equals(verdict, "unavailable", StringComparison.OrdinalIgnoreCase))
        {
            return VisualStatus.NotApplicable;
        }
        return VisualStatus.Marginal;
    }

    /// <summary>
    /// Shares the guard of RenderDecisionSection, so the header and the banner agree on when the
    /// policy path is unavailable.
    /// </summary>
    private VisualStatus GetDecisionSectionStatus(ScanAnalysisSnapshot snap)
    {
        if (snap.Verdict is null || snap.Evidence is null)
        {
            return VisualStatus.NotApplicable;
        }

        return GetVerdictStatus(snap);
    }

    /// <summary>
    /// An inapplicable row is greyed. An applicable row is coloured by EscalatedTo, compared by
    /// exact name with Deny, ManualReview and Error. A "(collapsed)" escalation or any added reason
    /// gives Info, and an applicable row with neither is Good.
    /// </summary>
    private static VisualStatus GetDecisionRowStatus(DecisionLogicInference.DecisionCheckRow row)
    {
        if (!row.Applicable)
        {
            return VisualStatus.NotApplicable;
        }

        if (string.Equals(row.EscalatedTo, "Deny", StringComparison.Ordinal))
        {
            return VisualStatus.Failed;
        }

        if (string.Equals(row.EscalatedTo, "ManualReview", StringComparison.Ordinal))
        {
            return VisualStatus.Marginal;
        }

        if (string.Equals(row.EscalatedTo, "Error", StringComparison.Ordinal))
        {
            return VisualStatus.Error;
        }

        if (string.Equals(row.EscalatedTo, "(collapsed)", StringComparison.Ordinal) || row.ReasonAdded is not null)
        {
            return VisualStatus.Info;
        }

        return VisualStatus.Good;
    }

    /// <summary>
    /// The order of checks matters: a failure before decoding that left no decode timing gives
    /// NotApplicable, then no barcode source gives Failed, then a Marginal or Failed orientation is
    /// passed through, then having neither barcode nor MRZ data gives Marginal.
    /// </summary>
    private static VisualStatus GetDecodeSectionStatus(ScanAnalysisSnapshot snap, VisualStatus orientationStatus)
    {
        // Uses the order of the PipelineStage values, so only stages declared before
        // DecodingBarcode count as early failures.
        if (snap.FailedAtStage is { } failedStage && failedStage < PipelineStage.DecodingBarcode &&
            !StageCompleted(snap.StageDurationsMs, PipelineStage.DecodingBarcode))
        {
            return VisualStatus.NotApplicable;
        }

        if (snap.Decode.Source == BarcodeDataSource.None)
        {
            return VisualStatus.Failed;
        }

        // A missing orientation (NotApplicable) does not lower the decode status; only Marginal or
        // Failed votes pass through.
        if (orientationStatus is VisualStatus.Marginal or VisualStatus.Failed)
        {
            return orientationStatus;
        }

        if (!snap.Decode.HasBarcodeData && !snap.Decode.HasMrzData)
        {
            return VisualStatus.Marginal;
        }

        return VisualStatus.Good;
    }

    /// <summary>
    /// Banners use the row palette, not the header palette, so a NotApplicable banner shows grey
    /// text on white.
    /// </summary>
    private static void SetBannerStyle(Label banner, VisualStatus status)
    {
        var (back, fore) = GetRowColors(status);
        banner.BackColor = back;
        banner.ForeColor = fore;
    }

    private static void ApplyRowStatus(DataGridViewRow row, VisualStatus status)
    {
        var (back, fore) = GetRowColors(status);
        row.DefaultCellStyle.BackColor = back;
        row.DefaultCellStyle.ForeColor = fore;
        // The selection colours match the normal ones, so selecting a row does not hide its status
        // colour.
        row.DefaultCellStyle.SelectionBackColor = back;
        row.DefaultCellStyle.SelectionForeColor = fore;
    }

    /// <summary>
    /// Palette for the section headers and the verdict bar: white text on each status fill, except
    /// NotApplicable, which is black on white.
    /// </summary>
    private static (Color Back, Color Fore) GetHeaderColors(VisualStatus status)
        => status switch
        {
            VisualStatus.Good => (Color.FromArgb(0x15, 0x80, 0x3D), Color.White),
            VisualStatus.Marginal => (Color.FromArgb(0xB4, 0x53, 0x09), Color.White),
            VisualStatus.Failed => (Color.FromArgb(0x99, 0x1B, 0x1B), Color.White),
            VisualStatus.NotApplicable => (Color.White, Color.Black),
            VisualStatus.Info => (Color.FromArgb(0x25, 0x63, 0xEB), Color.White),
            VisualStatus.Error => (Color.FromArgb(0x6B, 0x21, 0xA8), Color.White),
            _ => (Color.White, Color.Black)
        };

    /// <summary>
    /// Palette for grid rows and banners: black text on a light tint for each status, except
    /// NotApplicable, which uses the system grey text colour on white.
    /// </summary>
    private static (Color Back, Color Fore) GetRowColors(VisualStatus status)
        => status switch
        {
            VisualStatus.Good => (Color.FromArgb(0xE8, 0xF5, 0xE9), Color.Black),
            VisualStatus.Marginal => (Color.FromArgb(0xFF, 0xF8, 0xE1), Color.Black),
            VisualStatus.Failed => (Color.FromArgb(0xFF, 0xEB, 0xEE), Color.Black),
            VisualStatus.NotApplicable => (Color.White, SystemColors.GrayText),
            VisualStatus.Info => (Color.FromArgb(0xE8, 0xF0, 0xFE), Color.Black),
            VisualStatus.Error => (Color.FromArgb(0xF3, 0xE5, 0xF5), Color.Black),
            _ => (Color.White, Color.Black)
        };

    /// <summary>
    /// A stage counts as completed when it has any timing entry, whatever its value.
    /// </summary>
    private static bool StageCompleted(IReadOnlyDictionary<PipelineStage, double> durations, PipelineStage stage)
        => durations.ContainsKey(stage);

    /// <summary>
    /// Returns an empty string or a part that starts with " | ", so it can be joined directly after
    /// the stage-sum text. For example, 812.4 ms of MRZ recovery and no operator wait give " | MRZ
    /// recovery 812 ms".
    /// </summary>
    private static string FormatPhaseList(ScanAnalysisSnapshot snap)
    {
        var parts = new List<string>(capacity: 2);
        if (snap.MrzRecoveryMs > 0)
        {
            parts.Add(FormattableString.Invariant( $"MRZ recovery {snap.MrzRecoveryMs:F0} ms"));
        }
        if (snap.OperatorWaitMs > 0)
        {
            parts.Add(FormattableString.Invariant( $"operator wait {snap.OperatorWaitMs:F0} ms (excluded)"));
        }
        return parts.Count == 0 ? "" : " | " + string.Join(", ", parts);
    }

    /// <summary>
    /// Lists the timings in s_stageOrder order as "Stage=NNms", joined by spaces. An empty
    /// dictionary gives a placeholder; a dictionary whose stages are all outside s_stageOrder gives
    /// an empty string.
    /// </summary>
    private static string FormatStageList(IReadOnlyDictionary<PipelineStage, double> durations)
    {
        if (durations.Count == 0)
        {
            return "(no stage timings)";
        }

        var parts = new List<string>(durations.Count);
        foreach (var stage in s_stageOrder)
        {
            if (durations.TryGetValue(stage, out var ms))
            {
                parts.Add(FormattableString.Invariant( $"{stage}={ms:F0}ms"));
            }
        }
        return string.Join(" ", parts);
    }

    private static string ToYesNo(bool value) => value ? "yes" : "no";

    /// <summary>
    /// Null and empty values are returned unchanged. Longer values are cut and given a trailing
    /// ".", so a 200-character value with a limit of 180 comes back as 181 characters.
    /// </summary>
    private static string? Truncate(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
        {
            return value;
        }
        return value[..maxLength] + ".";
    }

    /// <summary>
    /// AutoSize is off and the height is fixed at one 24-pixel line, so a label keeps its slot in
    /// the stack and text longer than its width is clipped rather than wrapped.
    /// </summary>
    private static Label MakeReadOnlyLabel()
    {
        return new Label
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 24,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = SystemFonts.DefaultFont,
            Margin = new Padding(0),
            Padding = new Padding(4, 2, 4, 2)
        };
    }

    private static Label MakeBannerLabel()
    {
        var label = MakeReadOnlyLabel();
        label.ForeColor = SystemColors.GrayText;
        return label;
    }

    /// <summary>
    /// Starts hidden; each render method shows its sub-section label only when the grid below it
    /// has rows.
    /// </summary>
    private static Label MakeSubSectionLabel(string text)
    {
        var label = MakeReadOnlyLabel();
        label.Text = text;
        label.Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold);
        label.Visible = false;
        return label;
    }

    private static Panel BuildStackPanel(params Control[] children)
    {
        var panel = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };

        // Adds children from last to first. Each child is docked Top, so this add order, not the
        // array order alone, decides their vertical order in the panel.
        for (var i = children.Length - 1; i >= 0; i--)
        {
            panel.Controls.Add(children[i]);
        }

        return panel;
    }

    /// <summary>
    /// Builds a read-only, unsortable, full-row-select grid with no scroll bars. Each tuple gives a
    /// column header, a relative fill weight and whether that column's cells wrap.
    /// </summary>
    private static DataGridView MakeGrid(params (string Name, float FillWeight, bool Wrap)[] columns)
    {
        var grid = new DataGridView
        {
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            AllowUserToResizeColumns = false,
            ReadOnly = true,
            MultiSelect = false,
            RowHeadersVisible = false,
            Dock = DockStyle.Top,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            ScrollBars = ScrollBars.None,
            BorderStyle = BorderStyle.FixedSingle,
            BackgroundColor = SystemColors.Window,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            DefaultCellStyle =
            {
                WrapMode = DataGridViewTriState.False
            }
        };

        foreach (var (name, fillWeight, wrap) in columns)
        {
            var column = new DataGridViewTextBoxColumn
            {
                HeaderText = name,
                FillWeight = fillWeight,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle =
                {
                    WrapMode = wrap ? DataGridViewTriState.True : DataGridViewTriState.False
                }
            };
            grid.Columns.Add(column);
        }

        return grid;
    }

    /// <summary>
    /// Sizes the grid to show every visible row without scrolling, so the outer body panel handles
    /// scrolling. For example, a 23-pixel header plus three 22-pixel rows plus 2 gives 91; an empty
    /// grid with the same header gives 25, raised to the 56-pixel minimum.
    /// </summary>
    private static void FitGridHeightToRows(DataGridView grid)
    {
        if (grid.Rows.Count > 0)
        {
            // Row heights are recalculated first so wrapped cells count at their full height in
            // the sum below.
            grid.AutoResizeRows(DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders);
        }

        var total = grid.ColumnHeadersVisible ? grid.ColumnHeadersHeight : 0;
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (row.Visible)
            {
                total += row.Height;
            }
        }

        grid.Height = Math.Max(total + 2, 56);
        // Clears any selection made while rows were added, so no row shows as picked after a
        // render.
        grid.ClearSelection();
    }

    /// <summary>
    /// Estimates wrapped lines at about 110 characters per line for each text line and clamps the
    /// result to the given range. For example, a short header, the "---" line and a 300-character
    /// body give 1 + 1 + 3 = 5 lines, while a single 1200-character body gives 11, for 13 lines in
    /// all.
    /// </summary>
    private static void FitTextBoxHeightToContent(TextBox box, int minLines, int maxLines)
    {
        var lines = minLines;
        var segments = box.Text.Split(["\r\n", "\n"], StringSplitOptions.None);
        var estimated = 0;
        foreach (var segment in segments)
        {
            estimated += Math.Max(1, segment.Length / 110 + 1);
        }

        lines = Math.Max(lines, estimated);
        lines = Math.Min(lines, maxLines);
        // The height of the sample text "Ag" in the box's font is used as the line height; the 12
        // extra pixels allow for the border and internal margins.
        var lineHeight = TextRenderer.MeasureText("Ag", box.Font).Height;
        box.Height = (lineHeight * lines) + 12;
    }
}
