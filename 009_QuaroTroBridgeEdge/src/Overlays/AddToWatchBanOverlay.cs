/*
 * Collects the reason, retention and note for adding one person to the watch or ban list, in a
 * fixed-layout WinForms panel. Show fills the title, read-only ID and name, and the reason list
 * for the given list type, and resets every input. GetResultAsync hands out a task that Submit
 * completes with an AddToWatchBanResult once all checks pass. Cancel, CancelPendingResult, Dispose
 * or a newer GetResultAsync call completes it with null instead. Show does not touch the pending
 * task, so the two calls can come in either order.
 */
using System.ComponentModel;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Overlays;

/// <summary>
/// Full details of an individual being added to the watch list or ban list.
/// </summary>
public sealed record AddToWatchBanListResult(
    WatchBanListType ListType,
    string? IdNumber,
    string FirstName,
    string LastName,
    string? DateOfBirth,
    string Reason,
    int RetentionDays,
    bool IsPermanent,
    string? Notes = null);

/// <summary>
/// Result returned when the operator submits the Add-to-Watch/Ban form.
/// </summary>
public sealed record AddToWatchBanResult(
    WatchBanListType ListType,
    string Reason,
    int RetentionDays,
    bool IsPermanent,
    string? Notes = null);

/// <summary>
/// Modal overlay for adding a flagged individual to the watch list or ban list.
/// ID and name are pre-filled from the matched result; list type is fixed by
/// the entry-point the operator used.
/// </summary>
public sealed class AddToWatchBanOverlay : UserControl, IOverlayDismissible
{
    private readonly IThemeProvider _theme;
    private readonly Label _titleLabel;
    private readonly TextBox _idBox;
    private readonly TextBox _nameBox;
    private readonly ComboBox _reasonCombo;
    private readonly NumericUpDown _retentionDays;
    private readonly CheckBox _permanentCheck;
    private readonly TextBox _notesBox;
    private readonly Label _validationLabel;
    private readonly Button _okButton;
    private readonly Button _cancelButton;

    /// <summary>
    /// Used as the notes box MaxLength, which caps what the operator can type.
    /// </summary>
    private const int MaxNoteLength = 500;

    /// <summary>
    /// The pending result, which stays null until GetResultAsync is called. Every completion path
    /// uses TrySetResult, so the first to finish wins and later ones do nothing.
    /// </summary>
    private TaskCompletionSource<AddToWatchBanResult?>? _tcs;
    /// <summary>
    /// Set by Show. Submit uses it both to check the chosen reason and to stamp the result.
    /// </summary>
    private WatchBanListType _listType;

    public AddToWatchBanOverlay(IThemeProvider theme)
    {
        _theme = theme;
        BackColor = theme.Colors.SurfaceElevated;
        // The controls are placed at absolute points, so this minimum keeps the lowest ones (the
        // notes box ends at y 428) and the buttons inside the panel.
        MinimumSize = new Size(520, 560);
        Padding = new Padding(24);

        _titleLabel = new Label
        {
            Font = new Font(theme.FontFamily, theme.FontSizeTitle, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            AutoSize = true,
            Location = new Point(24, 20),
        };

        // Each read-only box sits at x 140. Its label sits at x 24, three pixels lower than the
        // box.
        _idBox = CreateReadOnlyBox(new Point(140, 70));
        var idLabel = CreateInlineLabel("ID Number:", new Point(24, 73));

        _nameBox = CreateReadOnlyBox(new Point(140, 110));
        var nameLabel = CreateInlineLabel("Name:", new Point(24, 113));

        // DropDownList blocks free typing, so SelectedItem can only be one of the catalog entries
        // that Show loads.
        _reasonCombo = new ComboBox
        {
            Location = new Point(140, 160),
            Size = new Size(360, 28),
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            BackColor = theme.Colors.Surface,
            ForeColor = theme.Colors.TextPrimary,
            FlatStyle = FlatStyle.Flat,
        };

        var reasonLabel = CreateInlineLabel("Reason:", new Point(24, 163));

        // Allows 0 to 3650 days. Show starts it at 30, and Submit has IsValidRetentionForSubmit
        // judge the day count together with the permanent flag.
        _retentionDays = new NumericUpDown
        {
            Location = new Point(190, 210),
            Size = new Size(100, 28),
            Minimum = 0,
            Maximum = 3650,
            Value = 0,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            BackColor = theme.Colors.Surface,
            ForeColor = theme.Colors.TextPrimary,
        };

        var retentionLabel = CreateInlineLabel("Retention Period:", new Point(24, 213));
        var retentionHint = new Label
        {
            Text = "days (required when not permanent)",
            Font = new Font(theme.FontFamily, theme.FontSizeSmall),
            ForeColor = theme.Colors.TextSecondary,
            AutoSize = true,
            Location = new Point(300, 215),
        };

        _permanentCheck = new CheckBox
        {
            Text = "Permanent (never auto-remove)",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = theme.Colors.TextPrimary,
            AutoSize = true,
            Location = new Point(24, 260),
        };

        // Checking Permanent disables the day count and zeroes it. Unchecking only re-enables it,
        // so the count stays 0 until the operator types a new one.
        _permanentCheck.CheckedChanged += (_, _) =>
        {
            _retentionDays.Enabled = !_permanentCheck.Checked;
            if (_permanentCheck.Checked)
            {
                _retentionDays.Value = 0;
            }
        };

        var notesLabel = new Label
        {
            Text = "Notes (required):",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = theme.Colors.TextPrimary,
            AutoSize = true,
            Location = new Point(24, 300),
        };

        _notesBox = new TextBox
        {
            Location = new Point(24, 328),
            Size = new Size(460, 100),
            Multiline = true,
            MaxLength = MaxNoteLength,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            BackColor = theme.Colors.Surface,
            ForeColor = theme.Colors.TextPrimary,
            BorderStyle = BorderStyle.FixedSingle,
            ScrollBars = ScrollBars.Vertical,
            AcceptsReturn = true,
        };

        // Stays hidden until a Submit check fails. It then shows the message of the first check
        // that failed.
        _validationLabel = new Label
        {
            Text = string.Empty,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall),
            ForeColor = theme.Colors.BadgeBan,
            AutoSize = true,
            Location = new Point(24, 432),
            Visible = false,
        };

        // The text and back colour are set per list type in Show, and the location is set in
        // LayoutButtons.
        _okButton = new Button
        {
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(170, 44),
            Cursor = Cursors.Hand,
        };
        _okButton.FlatAppearance.BorderSize = 0;
        _okButton.Click += (_, _) => Submit();

        _cancelButton = new Button
        {
            Text = "Cancel",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = theme.Colors.TextPrimary,
            BackColor = theme.Colors.Surface,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(110, 44),
            Cursor = Cursors.Hand,
        };
        _cancelButton.FlatAppearance.BorderColor = theme.Colors.Border;
        // Completes the pending task with null. If GetResultAsync has not been called yet, there
        // is nothing to complete.
        _cancelButton.Click += (_, _) => _tcs?.TrySetResult(null);

        Controls.AddRange([
            _titleLabel,
            idLabel,
            _idBox,
            nameLabel,
            _nameBox,
            reasonLabel,
            _reasonCombo,
            retentionLabel,
            _retentionDays,
            retentionHint,
            _permanentCheck,
            notesLabel,
            _notesBox,
            _validationLabel,
            _okButton,
            _cancelButton,
        ]);

        // Keeps the buttons anchored to the bottom-right corner whenever the panel size changes.
        Resize += (_, _) => LayoutButtons();
    }

    /// <summary>
    /// These internal accessors read or drive private controls directly, so tests do not need real
    /// clicks.
    /// </summary>
    internal string TitleTextForTesting => _titleLabel.Text;
    internal int ReasonCountForTesting => _reasonCombo.Items.Count;
    internal string? FirstReasonForTesting =>
        _reasonCombo.Items.Count > 0 ? _reasonCombo.Items[0]?.ToString() : null;
    internal string OkButtonTextForTesting => _okButton.Text;
    internal Color OkButtonColorForTesting => _okButton.BackColor;

    /// <summary>
    /// Hidden keeps the WinForms designer from serializing these settable test properties.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool PermanentCheckedForTesting
    {
        get => _permanentCheck.Checked;
        set => _permanentCheck.Checked = value;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal decimal RetentionDaysForTesting
    {
        get => _retentionDays.Value;
        set => _retentionDays.Value = value;
    }

    internal bool RetentionEnabledForTesting => _retentionDays.Enabled;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal string NotesTextForTesting
    {
        get => _notesBox.Text;
        set => _notesBox.Text = value;
    }

    internal int NotesMaxLengthForTesting => _notesBox.MaxLength;
    internal bool ValidationVisibleForTesting => _validationLabel.Visible;
    internal string ValidationTextForTesting => _validationLabel.Text;

    internal void SelectReasonForTesting(int index) => _reasonCombo.SelectedIndex = index;

    internal void CancelForTesting() => _tcs?.TrySetResult(null);

    internal void SubmitForTesting() => Submit();

    /// <summary>
    /// Prepares the form for one entry and resets all operator inputs, so nothing carries over from
    /// an earlier use of the same instance.
    /// </summary>
    public void Show(WatchBanListType listType, string? idNumber, string firstName, string lastName)
    {
        _listType = listType;
        var isBan = listType == WatchBanListType.Ban;
        _titleLabel.Text = isBan ? "Add to Ban List" : "Add to Watch List";
        _okButton.Text = isBan ? "Add to Ban List" : "Add to Watch List";
        _okButton.BackColor = isBan ? _theme.Colors.BadgeBan : _theme.Colors.BadgeWatch;
        _idBox.Text = idNumber ?? string.Empty;
        // Trimming removes the joining space when a part is empty. For example, "" and "Doe" give
        // " Doe", which becomes "Doe".
        _nameBox.Text = (firstName + " " + lastName).Trim();

        // The list is cleared first so that reusing the overlay for the other list type does not
        // mix the two catalogs.
        _reasonCombo.Items.Clear();
        foreach (var reason in WatchBanReasonCatalog.GetReasons(listType))
        {
            _reasonCombo.Items.Add(reason);
        }

        // Picks the first reason as the default. An empty catalog leaves nothing selected, and
        // Submit then passes null to IsValidReason.
        if (_reasonCombo.Items.Count > 0)
        {
            _reasonCombo.SelectedIndex = 0;
        }

        _retentionDays.Value = 30;
        _retentionDays.Enabled = true;
        _permanentCheck.Checked = false;
        _notesBox.Text = string.Empty;
        _validationLabel.Visible = false;
        _validationLabel.Text = string.Empty;
        LayoutButtons();
    }

    public Task<AddToWatchBanResult?> GetResultAsync()
    {
        // Completes any earlier pending task with null so its awaiter is not left waiting forever.
        _tcs?.TrySetResult(null);
        // RunContinuationsAsynchronously stops the awaiting code from running inline inside
        // TrySetResult, for example in the middle of the OK or Cancel click handler.
        _tcs = new TaskCompletionSource<AddToWatchBanResult?>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _tcs.Task;
    }

    /// <summary>
    /// The form is never dismissed by a backdrop click. The operator must use OK or Cancel.
    /// </summary>
    bool IOverlayDismissible.AllowBackdropDismiss => false;

    /// <summary>
    /// Lets the overlay host end the wait with null when it closes the overlay by some other route.
    /// </summary>
    void IOverlayDismissible.CancelPendingResult()
    {
        _tcs?.TrySetResult(null);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Completes the pending task with null on disposal so the caller's await still ends.
            _tcs?.TrySetResult(null);
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Runs three checks in order: reason, then notes, then retention. On a failure it shows the
    /// message, focuses the control at fault and returns without completing the task, so the
    /// operator can correct it and press OK again.
    /// </summary>
    private void Submit()
    {
        var selectedReason = _reasonCombo.SelectedItem?.ToString();
        if (!WatchBanReasonCatalog.IsValidReason(_listType, selectedReason))
        {
            _validationLabel.Text = "Select a reason.";
            _validationLabel.Visible = true;
            _reasonCombo.Focus();
            return;
        }

        // Whitespace-only text counts as empty. The trimmed text is what goes into the result.
        var notes = _notesBox.Text?.Trim();
        if (string.IsNullOrEmpty(notes))
        {
            _validationLabel.Text = "A note is required when adding to the watch or ban list.";
            _validationLabel.Visible = true;
            _notesBox.Focus();
            return;
        }

        // The cast drops any fraction of the control's decimal value.
        var days = (int)_retentionDays.Value;
        var isPermanent = _permanentCheck.Checked;
        if (!WatchBanWireHelper.IsValidRetentionForSubmit(days, isPermanent))
        {
            _validationLabel.Text = "Set retention days or mark the entry as permanent.";
            _validationLabel.Visible = true;
            _retentionDays.Focus();
            return;
        }

        // The validation label is not cleared here. It keeps whatever message an earlier failed
        // attempt left.
        var result = new AddToWatchBanResult(
            _listType,
            selectedReason!,
            days,
            isPermanent,
            notes);
        // Does nothing if GetResultAsync has not been called or the task has already been
        // completed.
        _tcs?.TrySetResult(result);
    }

    /// <summary>
    /// Builds one of the fixed-size, secondary-coloured boxes used for the pre-filled ID and name.
    /// </summary>
    private TextBox CreateReadOnlyBox(Point location)
    {
        return new TextBox
        {
            Location = location,
            Size = new Size(360, 28),
            ReadOnly = true,
            Font = new Font(_theme.FontFamily, _theme.FontSizeNormal),
            BackColor = _theme.Colors.Surface,
            ForeColor = _theme.Colors.TextSecondary,
            BorderStyle = BorderStyle.FixedSingle,
        };
    }

    private Label CreateInlineLabel(string text, Point location)
    {
        return new Label
        {
            Text = text,
            Font = new Font(_theme.FontFamily, _theme.FontSizeNormal),
            ForeColor = _theme.Colors.TextPrimary,
            AutoSize = true,
            Location = location,
        };
    }

    /// <summary>
    /// Right-aligns OK 24 pixels in from the right edge, with Cancel 12 pixels to its left. The
    /// floor of 452 keeps both below the validation label at y 432. For example, at 520 by 560 the
    /// OK button lands at x 326, y 492, and Cancel at x 204.
    /// </summary>
    private void LayoutButtons()
    {
        var rightX = Width - 24;
        var buttonsY = Math.Max(452, Height - _okButton.Height - 24);
        _okButton.Location = new Point(rightX - _okButton.Width, buttonsY);
        _cancelButton.Location = new Point(_okButton.Left - _cancelButton.Width - 12, buttonsY);
    }
}
