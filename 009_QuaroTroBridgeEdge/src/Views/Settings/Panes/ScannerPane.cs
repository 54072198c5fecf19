/*
 * Builds the scanner settings page as one scrolling top-down column with three parts: a handheld
 * auto-start card, a card of flatbed vendor toggles, and a list of registered scanners. Each
 * toggle saves as soon as it changes. It loads the current user settings, overwrites only its own
 * fields and saves. If the save fails, the error is logged and the checkbox is set back to the
 * stored value, or to the configured default when none is stored. A handheld status label follows
 * the controller's EnabledChanged event, marshalled onto the UI thread. The scanner list is filled
 * once on Load and each row is drawn by PaintScannerRow.
 */
using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Theme;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Views.Settings.Panes;

public sealed class ScannerPane : SettingsPane
{
    private readonly IThemeProvider _theme;
    private readonly IHandheldScannerController _handheldController;
    private readonly IEnumerable<IScanner> _scanners;
    private readonly IOptions<ScannerOptions> _scannerOptions;
    private readonly IOptions<M500Options> _m500Options;
    private readonly IUserSettingsStore _userSettings;
    private readonly ILogger<ScannerPane> _logger;
    /// <summary>
    /// Inset applied to both sides of every cell, so a 140px Family column leaves 120px of text
    /// area starting 10px into the column.
    /// </summary>
    private const int CellHPaddingPx = 10;

    private readonly CheckBox _handheldToggle;
    private readonly Label _handheldStatus;
    private readonly CheckBox _norvevoToggle;
    private readonly CheckBox _m500Toggle;
    private readonly CheckBox _m500FaceUpToggle;
    private readonly CheckBox _belmezaToggle;
    private readonly Label _restartHint;
    private readonly RowListView _scannerList;
    /// <summary>
    /// The one font this pane keeps a reference to. The list and PaintScannerRow both use it, and
    /// Dispose releases it.
    /// </summary>
    private readonly Font _rowFont;

    public override SettingsCategory Category => SettingsCategory.Scanner;
    public override string Title => "Scanner";
    public override string Icon => "■";

    /// <summary>
    /// Suppresses the toggle change handlers while we are reverting a failed
    /// save. Without this gate, setting <c>Checked = !Checked</c> on a settings
    /// write failure would re-enter the exact failing persist loop and spam
    /// the log every time the (already broken) toggle was clicked again.
    /// </summary>
    private bool _suppressFlatbedToggleEvents;

    /// <summary>
    /// Every checkbox gets its starting Checked value inside its initializer and only then has its
    /// handler attached, so building the page never triggers a save.
    /// </summary>
    public ScannerPane(
        IThemeProvider theme,
        IHandheldScannerController handheldController,
        IEnumerable<IScanner> scanners,
        IOptions<ScannerOptions> scannerOptions,
        IOptions<M500Options> m500Options,
        IUserSettingsStore userSettings,
        ILogger<ScannerPane> logger)
    {
        _theme = theme;
        _handheldController = handheldController;
        _scanners = scanners;
        _scannerOptions = scannerOptions;
        _m500Options = m500Options;
        _userSettings = userSettings;
        _logger = logger;

        BackColor = theme.Colors.Background;
        Padding = new Padding(24);

        _rowFont = new Font(theme.FontFamily, theme.FontSizeSmall);

        var layout = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = theme.Colors.Background,
        };

        layout.Controls.Add(BuildTitle("Scanner"));

        var runtimeCard = new Panel
        {
            Size = new Size(680, 160),
            BackColor = theme.Colors.Surface,
            Margin = new Padding(0, 0, 0, 16),
            Padding = new Padding(16),
        };
        var autoStart = new Label
        {
            Text = "Handheld Scanner",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            AutoSize = true,
            Location = new Point(16, 12),
        };
        _handheldToggle = new CheckBox
        {
            Text = "Handheld Auto-Start",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = theme.Colors.TextPrimary,
            BackColor = theme.Colors.Surface,
            AutoSize = true,
            Location = new Point(16, 44),
            Checked = SafeLoad().HandheldAutoStartOnBoot,
        };
        // Attached after the initializer set Checked, so the initial assignment does not write the
        // settings back.
        _handheldToggle.CheckedChanged += OnHandheldAutoStartChanged;

        var help = new Label
        {
            Text = "Auto-connect the USB barcode wedge when Bridge starts. To arm or stop the scanner during this session, use Settings > Scanners > Handheld Scanner or the dock button.",
            Font = new Font(theme.FontFamily, theme.FontSizeSmall),
            ForeColor = theme.Colors.TextSecondary,
            AutoSize = false,
            Location = new Point(16, 76),
            Size = new Size(640, 48),
        };

        // This is only the state at construction time. Later changes arrive through
        // OnControllerEnabledChanged, which rewrites both the text and the colour.
        _handheldStatus = new Label
        {
            Text = _handheldController.IsEnabled ? "Runtime status: active" : "Runtime status: stopped",
            Font = new Font(theme.FontFamily, theme.FontSizeSmall, FontStyle.Bold),
            ForeColor = _handheldController.IsEnabled ? theme.Colors.HealthGreen : theme.Colors.TextSecondary,
            AutoSize = true,
            Location = new Point(16, 120),
        };

        runtimeCard.Controls.AddRange(new Control[] { autoStart, _handheldToggle, help, _handheldStatus });

        layout.Controls.Add(runtimeCard);

        // Flatbed scanner vendor gates: a saved user choice wins, otherwise the
        // configured scanner options supply the default.
        var userSettingsSnapshot = SafeLoad();

        var flatbedCard = new Panel
        {
            Size = new Size(680, 296),
            BackColor = theme.Colors.Surface,
            Margin = new Padding(0, 0, 0, 16),
            Padding = new Padding(16),
        };
        var flatbedSection = new Label
        {
            Text = "Flatbed Scanners",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            AutoSize = true,
            Location = new Point(16, 12),
        };
        // A stored value always beats configuration, including false. Stored false with
        // EnableNorvevo true in options starts unchecked, and only a stored null falls through to
        // the option.
        _norvevoToggle = new CheckBox
        {
            Text = "Enable Norvevo (MMM AT9000) scanner",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = theme.Colors.TextPrimary,
            BackColor = theme.Colors.Surface,
            AutoSize = true,
            Location = new Point(16, 44),
            Checked = userSettingsSnapshot.EnableNorvevo ?? scannerOptions.Value.EnableNorvevo,
        };
        // All four flatbed checkboxes share one handler, which saves all four values together.
        _norvevoToggle.CheckedChanged += OnFlatbedToggleChanged;
        _m500Toggle = new CheckBox
        {
            Text = "Enable E-Seek M500 scanner",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = theme.Colors.TextPrimary,
            BackColor = theme.Colors.Surface,
            AutoSize = true,
            Location = new Point(16, 76),
            Checked = userSettingsSnapshot.EnableM500 ?? scannerOptions.Value.EnableM500,
        };
        _m500Toggle.CheckedChanged += OnFlatbedToggleChanged;
        // Saves into UserSettings.M500FaceUpPlacement; falls back to
        // M500Options.FaceUpPlacement when no user choice is stored.
        _m500FaceUpToggle = new CheckBox
        {
            Text = "M500: cards inserted face-up (photo facing operator)",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = theme.Colors.TextPrimary,
            BackColor = theme.Colors.Surface,
            AutoSize = true,
            Location = new Point(16, 108),
            Checked = userSettingsSnapshot.M500FaceUpPlacement ?? m500Options.Value.FaceUpPlacement,
        };
        _m500FaceUpToggle.CheckedChanged += OnFlatbedToggleChanged;

        var m500FaceUpHelp = new Label
        {
            Text = "Match this to how staff are trained to insert IDs. Wrong choice will mis-label the photo side of every M500 scan.",
            Font = new Font(theme.FontFamily, theme.FontSizeSmall),
            ForeColor = theme.Colors.TextSecondary,
            AutoSize = false,
            Location = new Point(36, 134),
            Size = new Size(620, 36),
        };
        _belmezaToggle = new CheckBox
        {
            Text = "Enable Belmeza (SecureScan X-Mini) scanner",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = theme.Colors.TextPrimary,
            BackColor = theme.Colors.Surface,
            AutoSize = true,
            Location = new Point(16, 174),
            Checked = userSettingsSnapshot.EnableBelmeza ?? scannerOptions.Value.EnableBelmeza,
        };
        _belmezaToggle.CheckedChanged += OnFlatbedToggleChanged;
        // Starts hidden and empty and appears after the first flatbed save attempt. Success and
        // failure both use it, told apart by colour (AccentSecondary or HealthRed).
        _restartHint = new Label
        {
            Text = string.Empty,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall, FontStyle.Italic),
            ForeColor = theme.Colors.AccentSecondary,
            AutoSize = false,
            Location = new Point(16, 232),
            Size = new Size(640, 40),
            Visible = false,
        };
        flatbedCard.Controls.AddRange(new Control[]
        {
            flatbedSection,
            _norvevoToggle,
            _m500Toggle,
            _m500FaceUpToggle,
            m500FaceUpHelp,
            _belmezaToggle,
            _restartHint,
        });

        layout.Controls.Add(flatbedCard);

        var scannersHeader = new Label
        {
            Text = "Registered scanners",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 8),
        };
        layout.Controls.Add(scannersHeader);

        // The column widths add up to 640 (140 + 260 + 240), which fits inside the 680px list
        // width.
        _scannerList = new RowListView
        {
            Theme = theme,
            Logger = logger,
            RowHeight = 32,
            HeaderHeight = 32,
            Font = _rowFont,
            Width = 680,
            Height = 180,
            Columns = new[]
            {
                new RowListColumn { Text = "Family", Width = 140 },
                new RowListColumn { Text = "Type", Width = 260 },
                new RowListColumn { Text = "Status", Width = 240 },
            },
        };
        // Rows are drawn by PaintScannerRow, which reads a ScannerRow from each row's tag.
        _scannerList.PaintRowContent += PaintScannerRow;
        layout.Controls.Add(_scannerList);

        Controls.Add(layout);

        _handheldController.EnabledChanged += OnControllerEnabledChanged;
        // The only call to RefreshScanners in this class, so connection status shows the state
        // when the pane loaded and is not refreshed while it stays open.
        Load += (_, _) => RefreshScanners();
    }

    /// <summary>
    /// Reads _theme, so it only works after the constructor has assigned that field, which happens
    /// before the title is built.
    /// </summary>
    private Label BuildTitle(string text) => new()
    {
        Text = text,
        Font = new Font(_theme.FontFamily, _theme.FontSizeTitle, FontStyle.Bold),
        ForeColor = _theme.Colors.TextPrimary,
        AutoSize = true,
        Margin = new Padding(0, 0, 0, 16),
    };

    private void RefreshScanners()
    {
        // Each row is cast to object so the list and the array passed to SetItems hold object.
        // PaintScannerRow later recovers the record with a type pattern.
        var rows = _scanners.Select(scanner => (object)new ScannerRow(
            Family: scanner.Family.ToString(),
            TypeName: scanner.GetType().Name,
            Status: DescribeStatus(scanner),
            IsConnected: scanner.IsConnected,
            IsPlaceholder: false)).ToList();

        // An empty scanner sequence gives one placeholder row instead of a blank list. Its status
        // text depends on UseSimulated: true gives "Simulated scanner disabled", false gives "No
        // scanner SDK enabled".
        if (rows.Count == 0)
        {
            var reason = _scannerOptions.Value.UseSimulated ? "Simulated scanner disabled" : "No scanner SDK enabled";
            rows.Add(new ScannerRow(
                Family: "(none)",
                TypeName: "—",
                Status: reason,
                IsConnected: false,
                IsPlaceholder: true));
        }

        _scannerList.SetItems(rows.ToArray());
    }

    /// <summary>
    /// Reports only two states, based on IsConnected alone.
    /// </summary>
    private static string DescribeStatus(IScanner scanner)
    {
        if (!scanner.IsConnected)
        {
            return "Not connected";
        }

        return "Connected";
    }

    /// <summary>
    /// Does nothing for any row whose tag is not a ScannerRow. Placeholder rows use TextSecondary
    /// everywhere. Real rows draw the status in HealthGreen when connected and TextSecondary
    /// otherwise, so a connected scanner shows "Connected" in green beside primary-coloured family
    /// and type text.
    /// </summary>
    private void PaintScannerRow(in RowPaintContext ctx)
    {
        if (ctx.Tag is not ScannerRow row)
        {
            return;
        }

        var theme = ctx.Theme;
        var textColor = row.IsPlaceholder ? theme.Colors.TextSecondary : theme.Colors.TextPrimary;
        var statusColor = row.IsPlaceholder
            ? theme.Colors.TextSecondary
            : row.IsConnected ? theme.Colors.HealthGreen : theme.Colors.TextSecondary;

        for (var col = 0; col < ctx.ColumnRects.Length; col++)
        {
            var rect = ctx.ColumnRects[col];
            // A 32px-high column rectangle at X=140 with width 260 becomes a cell at X=150, width
            // 240, at the full row height.
            var cell = new Rectangle(rect.X + CellHPaddingPx, rect.Y, rect.Width - (CellHPaddingPx * 2), rect.Height);
            // Columns past index 2 get empty text, so extra columns draw nothing.
            var (text, color) = col switch
            {
                0 => (row.Family, textColor),
                1 => (row.TypeName, textColor),
                2 => (row.Status, statusColor),
                _ => (string.Empty, textColor),
            };
            DrawingHelper.DrawCellText(ctx.Graphics, cell, text, _rowFont, color, HorizontalAlignment.Left);
        }
    }

    /// <summary>
    /// Loads a fresh copy before the with-expression, so fields saved by the flatbed handler are
    /// kept and only HandheldAutoStartOnBoot changes.
    /// </summary>
    private void OnHandheldAutoStartChanged(object? sender, EventArgs e)
    {
        try
        {
            var updated = _userSettings.Load() with { HandheldAutoStartOnBoot = _handheldToggle.Checked };
            _userSettings.Save(updated);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist Handheld Auto-Start preference");
            // The handler is detached while the checkbox is reset to the stored value, so the
            // reset does not start another save attempt, then it is attached again.
            _handheldToggle.CheckedChanged -= OnHandheldAutoStartChanged;
            _handheldToggle.Checked = SafeLoad().HandheldAutoStartOnBoot;
            _handheldToggle.CheckedChanged += OnHandheldAutoStartChanged;
        }
    }

    /// <summary>
    /// May be raised off the UI thread. The disposed check comes first so nothing touches a
    /// disposed control.
    /// </summary>
    private void OnControllerEnabledChanged(object? sender, bool enabled)
    {
        if (IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            // Posts the same call to the UI thread and returns. The posted call checks IsDisposed
            // again before updating the label.
            BeginInvoke(new Action(() => OnControllerEnabledChanged(sender, enabled)));
            return;
        }

        _handheldStatus.Text = enabled ? "Runtime status: active" : "Runtime status: stopped";
        _handheldStatus.ForeColor = enabled ? _theme.Colors.HealthGreen : _theme.Colors.TextSecondary;
    }

    /// <summary>
    /// Whichever checkbox changed, all four current checkbox states are written in one save. Load
    /// runs first so every other field in the settings is kept.
    /// </summary>
    private void OnFlatbedToggleChanged(object? sender, EventArgs e)
    {
        if (_suppressFlatbedToggleEvents)
        {
            return;
        }

        try
        {
            var updated = _userSettings.Load() with
            {
                EnableNorvevo = _norvevoToggle.Checked,
                EnableM500 = _m500Toggle.Checked,
                M500FaceUpPlacement = _m500FaceUpToggle.Checked,
                EnableBelmeza = _belmezaToggle.Checked,
            };
            _userSettings.Save(updated);
            // Saving does not affect scanners that are already running, so the hint says the
            // change applies on the next restart.
            _restartHint.Text = "Saved. Scanner settings apply on the next app restart.";
            _restartHint.ForeColor = _theme.Colors.AccentSecondary;
            _restartHint.Visible = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist flatbed scanner enable toggles");
            // Roll back the toggle that failed to persist so the UI reflects
            // the actual on-disk state.
            if (sender is CheckBox changed)
            {
                RevertFlatbedToggle(changed);
            }

            _restartHint.Text = "Failed to save scanner toggles — check the diagnostics log.";
            _restartHint.ForeColor = _theme.Colors.HealthRed;
            _restartHint.Visible = true;
        }
    }

    /// <summary>
    /// Works out the value to restore with the same precedence as the constructor: the stored value
    /// first, then the configured default. A checkbox that matches none of the four keeps its
    /// current state.
    /// </summary>
    private void RevertFlatbedToggle(CheckBox toggle)
    {
        var snapshot = SafeLoad();
        var restored = toggle switch
        {
            var t when ReferenceEquals(t, _norvevoToggle) => snapshot.EnableNorvevo ?? _scannerOptions.Value.EnableNorvevo,
            var t when ReferenceEquals(t, _m500Toggle) => snapshot.EnableM500 ?? _scannerOptions.Value.EnableM500,
            var t when ReferenceEquals(t, _m500FaceUpToggle) => snapshot.M500FaceUpPlacement ?? _m500Options.Value.FaceUpPlacement,
            var t when ReferenceEquals(t, _belmezaToggle) => snapshot.EnableBelmeza ?? _scannerOptions.Value.EnableBelmeza,
            _ => toggle.Checked,
        };

        // Both guards are used together. The flag makes OnFlatbedToggleChanged return at once, and
        // detaching the handler keeps the assignment below from raising it. The finally block
        // clears the flag even if setting Checked throws.
        _suppressFlatbedToggleEvents = true;
        try
        {
            toggle.CheckedChanged -= OnFlatbedToggleChanged;
            toggle.Checked = restored;
            toggle.CheckedChanged += OnFlatbedToggleChanged;
        }
        finally
        {
            _suppressFlatbedToggleEvents = false;
        }
    }

    /// <summary>
    /// Never lets a load exception escape. It logs a warning and returns a new UserSettings, so
    /// callers always receive an object to read.
    /// </summary>
    private UserSettings SafeLoad()
    {
        try
        {
            return _userSettings.Load();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load user settings; using defaults");
            return new UserSettings();
        }
    }

    /// <summary>
    /// Unsubscribing stops the controller from calling into this pane after disposal. base.Dispose
    /// then releases the child controls in the usual WinForms way.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _handheldController.EnabledChanged -= OnControllerEnabledChanged;
            _rowFont.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// IsPlaceholder marks the single "(none)" row that RefreshScanners adds when there are no
    /// scanners, and makes the painter draw it entirely in the secondary colour.
    /// </summary>
    private sealed record ScannerRow(string Family, string TypeName, string Status, bool IsConnected, bool IsPlaceholder);
}
