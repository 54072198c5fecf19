/*
 * Add Flag dialog. Flag types come from FlagTypeCatalog and feed a fixed drop-down list, and a
 * free-text description is capped at 500 characters. GetResultAsync resets the form and returns a
 * task that completes with a FlagResult when Add is pressed with a valid type. The task completes
 * with null on Cancel, CancelPendingResult, disposal, or when a later GetResultAsync call replaces
 * it. Continuations run asynchronously, so awaiting code does not execute inside the click handler
 * that sets the result. The internal members let tests drive the selection, description, submit
 * and cancel paths directly.
 */
using System.ComponentModel;
using QuaroTro.Bridge.Edge.Core.UserFlags;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Overlays;

/// <summary>
/// Flag type selector and optional description overlay for the Add Flag dialog.
/// </summary>
public sealed class FlagOverlay : UserControl, IOverlayDismissible
{
    private const int MaxDescriptionLength = 500;

    private readonly IThemeProvider _theme;
    private readonly Label _titleLabel;
    private readonly ComboBox _flagTypeCombo;
    private readonly TextBox _descriptionBox;
    private readonly Button _addButton;
    private readonly Button _cancelButton;
    /// <summary>
    /// Null until GetResultAsync runs; before that Add and Cancel complete nothing.
    /// </summary>
    private TaskCompletionSource<FlagResult?>? _tcs;

    public FlagOverlay(IThemeProvider theme)
    {
        _theme = theme;

        BackColor = theme.Colors.SurfaceElevated;
        MinimumSize = new Size(480, 340);
        Padding = new Padding(24);

        _titleLabel = new Label
        {
            Text = "Add Flag",
            Font = new Font(theme.FontFamily, theme.FontSizeTitle, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            AutoSize = true,
            Location = new Point(24, 20)
        };

        var flagTypeLabel = new Label
        {
            Text = "Flag Type:",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = theme.Colors.TextPrimary,
            AutoSize = true,
            Location = new Point(24, 70)
        };

        _flagTypeCombo = new ComboBox
        {
            Location = new Point(140, 66),
            Size = new Size(300, 28),
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            BackColor = theme.Colors.Surface,
            ForeColor = theme.Colors.TextPrimary,
            FlatStyle = FlatStyle.Flat
        };
        // Catalog entries are added as items, and Submit later reads the selected item's ToString
        // as the flag type.
        foreach (var flagType in FlagTypeCatalog.FlagTypes)
        {
            _flagTypeCombo.Items.Add(flagType);
        }

        // An empty catalog leaves no selection, so Submit fails validation and keeps the dialog
        // open.
        if (_flagTypeCombo.Items.Count > 0)
        {
            _flagTypeCombo.SelectedIndex = 0;
        }

        var descriptionLabel = new Label
        {
            Text = "Description (optional):",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = theme.Colors.TextPrimary,
            AutoSize = true,
            Location = new Point(24, 115)
        };

        _descriptionBox = new TextBox
        {
            Location = new Point(24, 145),
            Size = new Size(420, 90),
            Multiline = true,
            MaxLength = MaxDescriptionLength,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            BackColor = theme.Colors.Surface,
            ForeColor = theme.Colors.TextPrimary,
            BorderStyle = BorderStyle.FixedSingle,
            ScrollBars = ScrollBars.Vertical
        };

        _addButton = new Button
        {
            Text = "Add Flag",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = theme.Colors.BadgeWatch,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(120, 44),
            Cursor = Cursors.Hand
        };
        _addButton.FlatAppearance.BorderSize = 0;
        _addButton.Click += (_, _) => Submit();

        _cancelButton = new Button
        {
            Text = "Cancel",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = theme.Colors.TextPrimary,
            BackColor = theme.Colors.Surface,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(110, 44),
            Cursor = Cursors.Hand
        };
        _cancelButton.FlatAppearance.BorderColor = theme.Colors.Border;
        _cancelButton.Click += (_, _) => _tcs?.TrySetResult(null);

        Controls.AddRange([_titleLabel, flagTypeLabel, _flagTypeCombo, descriptionLabel, _descriptionBox, _addButton, _cancelButton]);

        Resize += (_, _) => LayoutButtons();
        LayoutButtons();
    }

    internal int FlagTypeCountForTesting => _flagTypeCombo.Items.Count;

    internal string? SelectedFlagTypeForTesting => _flagTypeCombo.SelectedItem?.ToString();

    internal void SelectFlagTypeForTesting(int index) => _flagTypeCombo.SelectedIndex = index;

    /// <summary>
    /// Hidden from designer serialization so the designer does not try to persist this test-only
    /// property.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal string DescriptionTextForTesting
    {
        get => _descriptionBox.Text;
        set => _descriptionBox.Text = value;
    }

    internal int DescriptionMaxLengthForTesting => _descriptionBox.MaxLength;

    internal void SubmitForTesting() => Submit();

    internal void CancelForTesting() => _tcs?.TrySetResult(null);

    public Task<FlagResult?> GetResultAsync()
    {
        // Any earlier pending task is finished with null before being replaced, so its awaiter is
        // not left waiting forever.
        _tcs?.TrySetResult(null);
        // RunContinuationsAsynchronously keeps the awaiting code from running synchronously inside
        // the Add or Cancel click handler.
        _tcs = new TaskCompletionSource<FlagResult?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Each request starts with an empty description and the first flag type, whatever the
        // previous showing left behind.
        _descriptionBox.Text = string.Empty;

        if (_flagTypeCombo.Items.Count > 0)
        {
            _flagTypeCombo.SelectedIndex = 0;
        }

        return _tcs.Task;
    }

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

    private void Submit()
    {
        // An invalid or missing selection moves focus to the combo and returns without completing
        // the task, so the dialog stays open.
        var flagType = _flagTypeCombo.SelectedItem?.ToString();
        if (!FlagTypeCatalog.IsValidFlagType(flagType))
        {
            _flagTypeCombo.Focus();
            return;
        }

        // Trimming turns a whitespace-only description into an empty string.
        var description = _descriptionBox.Text?.Trim() ?? string.Empty;
        // The null-forgiving operator relies on the validity check above having passed for this
        // value.
        _tcs?.TrySetResult(new FlagResult(flagType!, description));
    }

    private void LayoutButtons()
    {
        // Buttons are right-aligned 24 px from the edge and 24 px from the bottom. The bottom
        // value never rises above y = 255: Height 340 gives 340 − 44 − 24 = 272, while Height 300
        // would give 232 and is raised to 255, below the description box that ends at y = 235.
        var right = Width - 24;
        var bottom = Math.Max(255, Height - _addButton.Height - 24);
        _addButton.Location = new Point(right - _addButton.Width, bottom);
        _cancelButton.Location = new Point(_addButton.Left - _cancelButton.Width - 12, bottom);
    }
}

/// <summary>
/// Result of the Add Flag dialog.
/// </summary>
public sealed record FlagResult(string FlagType, string Description);
