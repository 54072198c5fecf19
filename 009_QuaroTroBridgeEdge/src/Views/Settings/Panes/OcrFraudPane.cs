/*
 * Builds a settings pane with two dependent switches: a master flag for document fraud analysis
 * (OcrVisualEnabled) and a child flag for fraud feedback upload (FraudFeedbackEnabled).
 * RefreshValues reads the store and renders both rows, showing the child as blocked with its
 * button disabled whenever the master is off. Each click loads settings, passes them through an
 * OcrFraudSettingMutations method with the inverted flag, saves the returned record and re-renders
 * from the store. Load failures while rendering fall back to default settings; save failures are
 * logged and shown on the clicked row.
 */
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Views.Settings.Panes;

/// <summary>
/// "OCR &amp; Fraud" category. Surfaces the operator-impactful document-visual-fraud toggles:
/// the document fraud analysis master switch and the fraud feedback upload that depends on it.
/// </summary>
public sealed class OcrFraudPane : SettingsPane
{
    private readonly IThemeProvider _theme;
    private readonly IUserSettingsStore _userSettings;
    private readonly ILogger<OcrFraudPane> _logger;
    private readonly SettingRow _ocrVisualRow;
    private readonly SettingRow _fraudFeedbackRow;

    /// <summary>Initializes a new instance of the <see cref="OcrFraudPane"/> class.</summary>
    public OcrFraudPane(
        IThemeProvider theme,
        IUserSettingsStore userSettings,
        ILogger<OcrFraudPane> logger)
    {
        _theme = theme;
        _userSettings = userSettings;
        _logger = logger;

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

        flow.Controls.Add(BuildTitle("OCR & Fraud"));

        // Master: document fraud analysis (visual OCR, fraud scoring, fraud display).
        _ocrVisualRow = new SettingRow(theme,
            labelText: "Document Fraud Analysis",
            helperText: "Master switch for document fraud analysis: visual OCR, fraud scoring, and the fraud score " +
                        "display. Default OFF on new installs — enable when ready to test. When off, the pipeline " +
                        "skips visual OCR (barcode / MRZ still work), skips the composite fraud scorer, hides " +
                        "fraud UI, and turns off fraud feedback upload. Decision reasons (ban, age, expired, " +
                        "duplicate) still render.",
            actionText: "Toggle",
            sensitive: false);
        // Both rows route clicks to methods that read the store fresh, so the pane caches no flag
        // values.
        _ocrVisualRow.ActionClicked += (_, _) => ToggleOcrVisual();
        flow.Controls.Add(_ocrVisualRow);

        // Child: fraud feedback upload. Gated on the master; the UI surfaces the dependency
        // inline.
        _fraudFeedbackRow = new SettingRow(theme,
            labelText: "Fraud feedback upload",
            helperText: "When staff click Accept / Reject on a fraud-related scan, upload the labelled feedback to " +
                        "the cloud ML feedback endpoint so the fleet-wide fraud model improves. Requires Document " +
                        "Fraud Analysis. Default OFF on new installs.",
            actionText: "Toggle",
            sensitive: false);
        _fraudFeedbackRow.ActionClicked += (_, _) => ToggleFraudFeedback();
        flow.Controls.Add(_fraudFeedbackRow);

        Controls.Add(flow);

        // The first render happens on the Load event; later renders follow each successful save.
        Load += (_, _) => RefreshValues();
    }

    /// <inheritdoc />
    public override SettingsCategory Category => SettingsCategory.OcrFraud;

    /// <inheritdoc />
    public override string Title => "OCR & Fraud";

    /// <inheritdoc />
    public override string Icon => "⚙";

    private Label BuildTitle(string text) => new()
    {
        Text = text,
        Font = new Font(_theme.FontFamily, _theme.FontSizeTitle, FontStyle.Bold),
        ForeColor = _theme.Colors.TextPrimary,
        AutoSize = true,
        Margin = new Padding(0, 0, 0, 16),
    };

    private void RefreshValues()
    {
        var settings = SafeLoad();
        Apply(_ocrVisualRow, settings.OcrVisualEnabled);

        // The child row's action button is disabled while the master is off
        // so the operator sees the dependency rather than a perpetually-failing toggle.
        if (settings.OcrVisualEnabled)
        {
            // Example: master on and child off gives child value "Disabled" and button "Enable",
            // with the button enabled.
            Apply(_fraudFeedbackRow, settings.FraudFeedbackEnabled);
            _fraudFeedbackRow.SetActionEnabled(true);
        }
        else
        {
            // The child's stored value is ignored here; with the master off and
            // FraudFeedbackEnabled true, the row still shows this text.
            _fraudFeedbackRow.SetValue("Disabled — requires Document Fraud Analysis");
            _fraudFeedbackRow.SetActionText("Enable");
            _fraudFeedbackRow.SetActionEnabled(false);
        }
    }

    /// <summary>
    /// Shared rendering for a two-state row: the value reads Enabled or Disabled and the button
    /// names the opposite action.
    /// </summary>
    private static void Apply(SettingRow row, bool enabled)
    {
        row.SetValue(enabled ? "Enabled" : "Disabled");
        row.SetActionText(enabled ? "Disable" : "Enable");
    }

    private void ToggleOcrVisual()
    {
        try
        {
            // Uses Load rather than SafeLoad, so a read failure is reported as "Save failed"
            // instead of toggling from defaults.
            var current = _userSettings.Load();
            // Single mutation flips the master.
            var updated = OcrFraudSettingMutations.SetOcrVisualEnabled(current, !current.OcrVisualEnabled);
            // Only the record returned by the mutation helper is saved.
            _userSettings.Save(updated);
            // Re-rendering also updates the child row, since its button state depends on the
            // master value just saved.
            RefreshValues();
            _ocrVisualRow.SetStatus("Saved", sensitive: false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist OCR Visual toggle");
            _ocrVisualRow.SetStatus("Save failed", sensitive: true);
        }
    }

    private void ToggleFraudFeedback()
    {
        try
        {
            // Unlike the master toggle, this read falls back to defaults on failure, and those
            // defaults then go through the master check below.
            var current = SafeLoad();
            // Defensive: mirror the row's disabled-button signal so the child cannot be
            // toggled while the master is off.
            if (!current.OcrVisualEnabled)
            {
                // Returns without saving or setting a status; the refresh only re-renders the
                // child as blocked.
                RefreshValues();
                return;
            }
            var updated = OcrFraudSettingMutations.SetFraudFeedbackEnabled(
                current,
                !current.FraudFeedbackEnabled);
            _userSettings.Save(updated);
            RefreshValues();
            _fraudFeedbackRow.SetStatus("Saved", sensitive: false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist Fraud Feedback toggle");
            _fraudFeedbackRow.SetStatus("Save failed", sensitive: true);
        }
    }

    private UserSettings SafeLoad()
    {
        try
        {
            return _userSettings.Load();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load user settings; using defaults");
            // Defaults keep both rows renderable when the store cannot be read.
            return new UserSettings();
        }
    }
}
