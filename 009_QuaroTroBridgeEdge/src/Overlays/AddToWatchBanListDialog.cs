using QuaroTro.Bridge.Edge.Core.WatchBan;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Overlays;

/// <summary>
/// Form for adding a person by hand to the watch or ban list: identity typed in, reason from the
/// list's catalog, retention days or permanent, and a note.
/// </summary>
public sealed class AddToWatchBanListDialog : UserControl, IOverlayDismissible
{
    private readonly IThemeProvider _theme;
    private readonly Label _titleLabel;
    private readonly TextBox _idBox;
    private readonly TextBox _firstNameBox;
    private readonly TextBox _lastNameBox;
    private readonly TextBox _dobBox;
    private readonly ComboBox _reasonCombo;
    private readonly NumericUpDown _retentionDays;
    private readonly CheckBox _permanentCheck;
    private readonly TextBox _notesBox;
    private readonly Label _validationLabel;
    private readonly Button _okButton;
    private WatchBanListType _listType;
    /// <summary>
    /// Stays null until GetResultAsync is called. Until then, Add and Cancel complete nothing.
    /// </summary>
    private TaskCompletionSource<AddToWatchBanListResult?>? _tcs;

    public AddToWatchBanListDialog(IThemeProvider theme)
    {
        _theme = theme;
        BackColor = theme.Colors.SurfaceElevated;
        MinimumSize = new Size(620, 560);
        Size = MinimumSize;

        var column = OverlayLayout.Column(theme);
        _titleLabel = OverlayLayout.Title(theme);
        _idBox = OverlayLayout.Input(theme, 380);
        _firstNameBox = OverlayLayout.Input(theme, 380);
        _lastNameBox = OverlayLayout.Input(theme, 380);
        _dobBox = OverlayLayout.Input(theme, 180);
        _reasonCombo = new ComboBox
        {
            Width = 380,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            BackColor = theme.Colors.Surface,
            ForeColor = theme.Colors.TextPrimary,
            FlatStyle = FlatStyle.Flat,
        };
        // Range is 0 to 3650 days. The default of 30 is restored on every Show.
        _retentionDays = new NumericUpDown { Minimum = 0, Maximum = 3650, Value = 30, Width = 120 };
        ThemedDialogChrome.StyleNumericInput(_retentionDays, theme);
        _permanentCheck = new CheckBox { Text = "Permanent", AutoSize = true, ForeColor = theme.Colors.TextPrimary, Margin = new Padding(16, 6, 0, 0) };
        // Ticking Permanent only disables the days field; its value is still submitted. Whether
        // the pair is valid is decided at Submit.
        _permanentCheck.CheckedChanged += (_, _) => _retentionDays.Enabled = !_permanentCheck.Checked;
        _notesBox = OverlayLayout.Input(theme, 380);
        _notesBox.Multiline = true;
        _notesBox.Height = 70;
        _notesBox.MaxLength = 500;
        _validationLabel = OverlayLayout.Text(theme);
        _validationLabel.ForeColor = theme.Colors.VerdictDeny;
        _validationLabel.Visible = false;
        // Label beside field, so the whole form fits the shell's overlay area.
        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
        // Each call adds two cells. With two columns the label lands on the left and its fields on
        // the right, and the order of calls is the row order.
        void Row(string label, params Control[] fields)
        {
            grid.Controls.Add(OverlayLayout.Text(theme, label, secondary: true));
            var cell = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            cell.Controls.AddRange(fields);
            grid.Controls.Add(cell);
        }
        Row("ID Number", _idBox);
        Row("First Name", _firstNameBox);
        Row("Last Name", _lastNameBox);
        Row("Date of Birth", _dobBox, OverlayLayout.Text(theme, "YYYY-MM-DD", secondary: true));
        Row("Reason", _reasonCombo);
        Row("Retention (days)", _retentionDays, _permanentCheck);
        Row("Notes", _notesBox);
        column.Controls.AddRange(new Control[] { _titleLabel, grid, _validationLabel });

        var buttons = OverlayLayout.ButtonRow(theme);
        _okButton = OverlayLayout.Button(theme, "Add", theme.Colors.AccentPrimary);
        _okButton.Width = 180;
        _okButton.Click += (_, _) => Submit();
        var cancel = OverlayLayout.Button(theme, "Cancel", theme.Colors.Surface, theme.Colors.TextPrimary);
        cancel.Click += (_, _) => _tcs?.TrySetResult(null);
        buttons.Controls.AddRange(new Control[] { _okButton, cancel });

        Controls.Add(column);
        Controls.Add(buttons);
    }

    /// <summary>Resets the form for a new entry on the given list.</summary>
    public void Show(WatchBanListType listType)
    {
        _listType = listType;
        var isBan = listType == WatchBanListType.Ban;
        _titleLabel.Text = isBan ? "Add to Ban List" : "Add to Watch List";
        _okButton.Text = _titleLabel.Text;
        _okButton.BackColor = isBan ? _theme.Colors.BadgeBan : _theme.Colors.BadgeWatch;
        // Every Show clears the fields, so text from a previous entry does not carry over to the
        // next list.
        foreach (var box in new[] { _idBox, _firstNameBox, _lastNameBox, _dobBox, _notesBox }) box.Text = string.Empty;
        _reasonCombo.Items.Clear();
        foreach (var reason in WatchBanReasonCatalog.GetReasons(listType)) _reasonCombo.Items.Add(reason);
        // An empty catalog leaves nothing selected, and Submit then reports "Select a reason."
        if (_reasonCombo.Items.Count > 0) _reasonCombo.SelectedIndex = 0;
        _retentionDays.Value = 30;
        _permanentCheck.Checked = false;
        _validationLabel.Visible = false;
        _validationLabel.Text = string.Empty;
    }

    /// <summary>The entry typed in, or null when cancelled.</summary>
    public Task<AddToWatchBanListResult?> GetResultAsync()
    {
        // A second request completes the earlier waiter with null, so that waiter never hangs.
        _tcs?.TrySetResult(null);
        _tcs = new TaskCompletionSource<AddToWatchBanListResult?>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _tcs.Task;
    }

    /// <summary>
    /// A null ID or date of birth shows as an empty box.
    /// </summary>
    internal void Fill(string? idNumber, string firstName, string lastName, string? dateOfBirth, string notes)
    {
        _idBox.Text = idNumber ?? string.Empty;
        _firstNameBox.Text = firstName;
        _lastNameBox.Text = lastName;
        _dobBox.Text = dateOfBirth ?? string.Empty;
        _notesBox.Text = notes;
    }

    internal string ValidationText => _validationLabel.Text;

    internal void Submit()
    {
        var reason = _reasonCombo.SelectedItem?.ToString();
        // The NumericUpDown range of 0 to 3650 always fits in an int.
        var days = (int)_retentionDays.Value;
        var isPermanent = _permanentCheck.Checked;
        // Only the reason and retention are checked here. The identity, date of birth and notes
        // pass through trimmed but unvalidated.
        string? problem = !WatchBanReasonCatalog.IsValidReason(_listType, reason) ? "Select a reason."
            : !WatchBanWireHelper.IsValidRetentionForSubmit(days, isPermanent) ? "Set retention days or mark the entry as permanent."
            : null;
        // On failure the pending result stays open, so the operator can correct the entry and
        // press Add again.
        if (problem is not null)
        {
            _validationLabel.Text = problem;
            _validationLabel.Visible = true;
            return;
        }

        // After the first successful Add, later clicks find the result already set and do nothing.
        _tcs?.TrySetResult(new AddToWatchBanListResult(
            _listType,
            _idBox.Text.Trim(),
            _firstNameBox.Text.Trim(),
            _lastNameBox.Text.Trim(),
            _dobBox.Text.Trim(),
            reason!,
            days,
            isPermanent,
            _notesBox.Text.Trim()));
    }

    /// <summary>
    /// A backdrop click never closes the form, so a half-typed entry is not lost. Cancel is the
    /// only way out.
    /// </summary>
    bool IOverlayDismissible.AllowBackdropDismiss => false;

    void IOverlayDismissible.CancelPendingResult() => _tcs?.TrySetResult(null);

    protected override void Dispose(bool disposing)
    {
        // Disposal completes a pending waiter with null, so awaiting code does not hang.
        if (disposing) _tcs?.TrySetResult(null);
        base.Dispose(disposing);
    }
}
