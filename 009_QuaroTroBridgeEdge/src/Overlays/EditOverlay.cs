/*
 * Edit dialog whose rows are built at run time. ShowEditor creates a label and text box for each
 * field definition. GetResultAsync creates the task that Save or Cancel completes. Save returns
 * every field's current text keyed by its Key, and Cancel, CancelPendingResult and disposal return
 * null. ShowEditor and GetResultAsync are separate calls, and the buttons act only on the source
 * from the most recent GetResultAsync.
 */
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Overlays;

/// <summary>
/// Multi-field edit dialog overlay.
/// </summary>
public sealed class EditOverlay : UserControl, IOverlayDismissible
{
    private readonly IThemeProvider _theme;
    private readonly Panel _fieldsPanel;
    private readonly Button _saveButton;
    private readonly Button _cancelButton;
    private readonly Label _titleLabel;
    /// <summary>
    /// Null until GetResultAsync is called; Save or Cancel before that complete nothing.
    /// </summary>
    private TaskCompletionSource<Dictionary<string, string>?>? _tcs;
    /// <summary>
    /// Keeps each field's key paired with its text box in definition order, so Submit can build the
    /// result without searching the panel.
    /// </summary>
    private readonly List<(string Key, TextBox Box)> _fields = [];

    public EditOverlay(IThemeProvider theme)
    {
        _theme = theme;

        BackColor = theme.Colors.SurfaceElevated;
        MinimumSize = new Size(420, 300);

        _titleLabel = new Label
        {
            Text = "Edit",
            Font = new Font(theme.FontFamily, theme.FontSizeTitle, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            Dock = DockStyle.Top,
            Height = 40,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 0, 0)
        };

        _fieldsPanel = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(8)
        };

        var buttonPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 60,
            BackColor = theme.Colors.SurfaceElevated
        };

        _saveButton = new Button
        {
            Text = "Save",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = theme.Colors.AccentPrimary,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(100, 48),
            Cursor = Cursors.Hand
        };
        _saveButton.FlatAppearance.BorderSize = 0;
        _saveButton.Click += (_, _) => Submit();

        _cancelButton = new Button
        {
            Text = "Cancel",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = theme.Colors.TextPrimary,
            BackColor = theme.Colors.Surface,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(100, 48),
            Cursor = Cursors.Hand
        };
        _cancelButton.FlatAppearance.BorderColor = theme.Colors.Border;
        _cancelButton.Click += (_, _) => _tcs?.TrySetResult(null);

        buttonPanel.Controls.AddRange([_cancelButton, _saveButton]);
        // The buttons are right-aligned only when the panel resizes: Save sits 8 px from the right
        // edge and Cancel 8 px left of Save.
        buttonPanel.Resize += (_, _) =>
        {
            _saveButton.Location = new Point(buttonPanel.Width - _saveButton.Width - 8, 6);
            _cancelButton.Location = new Point(_saveButton.Left - _cancelButton.Width - 8, 6);
        };

        // WinForms docks controls in reverse order of addition, so the Fill panel, added first, is
        // laid out last and takes only the space left by the Top title and the Bottom button
        // panel.
        Controls.Add(_fieldsPanel);
        Controls.Add(buttonPanel);
        Controls.Add(_titleLabel);
    }

    /// <summary>
    /// Shows the edit overlay with the given title and field definitions. Fields are populated with initial values.
    /// </summary>
    public void ShowEditor(string title, IReadOnlyList<(string Label, string Key, string Value)> fieldDefs)
    {
        _titleLabel.Text = title;
        // Clearing both collections lets ShowEditor be reused without rows from an earlier call
        // remaining.
        _fieldsPanel.Controls.Clear();
        _fields.Clear();

        var y = 8;
        foreach (var (label, key, value) in fieldDefs)
        {
            var lbl = new Label
            {
                Text = label,
                Font = new Font(_theme.FontFamily, _theme.FontSizeNormal),
                ForeColor = _theme.Colors.TextSecondary,
                Location = new Point(8, y),
                AutoSize = true
            };

            // Initial width is the panel width at build time minus 32; the left-right anchor then
            // stretches the box as the panel resizes.
            var box = new TextBox
            {
                Text = value,
                Font = new Font(_theme.FontFamily, _theme.FontSizeNormal),
                ForeColor = _theme.Colors.TextPrimary,
                BackColor = _theme.Colors.Surface,
                Location = new Point(8, y + lbl.Height + 2),
                Size = new Size(_fieldsPanel.Width - 32, 28),
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
            };

            _fieldsPanel.Controls.AddRange([lbl, box]);
            _fields.Add((key, box));
            // Each row advances by the label height plus the box height plus a 12 px gap, stacking
            // rows top to bottom from y = 8.
            y += lbl.Height + box.Height + 12;
        }
    }

    public Task<Dictionary<string, string>?> GetResultAsync()
    {
        _tcs = new TaskCompletionSource<Dictionary<string, string>?>();
        return _tcs.Task;
    }

    private void Submit()
    {
        // With no fields this yields an empty dictionary rather than null, so Save stays
        // distinguishable from Cancel. A duplicate key keeps the text of its last field because
        // the indexer overwrites.
        var result = new Dictionary<string, string>();
        foreach (var (key, box) in _fields)
        {
            result[key] = box.Text;
        }

        _tcs?.TrySetResult(result);
    }

    /// <summary>
    /// Clicking the backdrop does not close this overlay; only Save, Cancel or CancelPendingResult
    /// complete the task.
    /// </summary>
    bool IOverlayDismissible.AllowBackdropDismiss => false;
    void IOverlayDismissible.CancelPendingResult() => _tcs?.TrySetResult(null);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tcs?.TrySetResult(null);
        }

        base.Dispose(disposing);
    }
}
