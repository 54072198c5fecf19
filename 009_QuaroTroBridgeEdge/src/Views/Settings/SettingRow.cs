/*
 * A WinForms row panel that shows a bold title, a wrapping helper text, a value line with a status
 * next to it, and an optional action button on the right. Relayout pins the button to the right
 * edge and narrows the text labels to the space left of it. It then places the value and status
 * below the measured description and grows the row to fit. When the parent is a FlowLayoutPanel,
 * the row follows that panel's client width. Public setters go through RunOnUi so worker threads
 * can update the row.
 */
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Views.Settings;

public sealed class SettingRow : Panel
{
    /// <summary>
    /// Only the starting width; SyncWidthToFlowParent and the host can resize the row later.
    /// </summary>
    private const int DesignRowWidth = 680;
    private const int MinRowWidth = 320;
    private const int LeftPad = 16;
    private const int RightPad = 16;
    private const int TextButtonGap = 16;
    private const int TitleTop = 12;
    private const int DescTop = 36;
    private const int ButtonTop = 30;
    private const int MinDescWidth = 120;
    /// <summary>
    /// Shared x position for the status label, so it sits on the same line as the value label.
    /// </summary>
    private const int StatusOffsetX = 180;

    private readonly Label _titleLabel;
    private readonly Label _descLabel;
    private readonly Label _valueLabel;
    private readonly Button _actionButton;
    private readonly Label _statusLabel;

    private FlowLayoutPanel? _flowParent;
    /// <summary>
    /// Reentry guard: Relayout sets Height, which raises size and layout events that call Relayout
    /// again.
    /// </summary>
    private bool _relayouting;
    /// <summary>
    /// Assigning Size in the constructor raises OnSizeChanged before the label fields exist; this
    /// flag keeps Relayout from running until they are built and added.
    /// </summary>
    private bool _layoutReady;

    public SettingRow(
        IThemeProvider theme,
        string labelText,
        string helperText,
        string? actionText = null,
        bool isDanger = false,
        bool sensitive = false)
    {
        BackColor = theme.Colors.Surface;
        Margin = new Padding(0, 0, 0, 8);
        Padding = new Padding(16);
        Size = new Size(DesignRowWidth, 104);

        _titleLabel = new Label
        {
            Text = labelText,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            AutoSize = true,
            Location = new Point(LeftPad, TitleTop)
        };

        _descLabel = new Label
        {
            Text = helperText,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall),
            ForeColor = theme.Colors.TextSecondary,
            AutoSize = true,
            Location = new Point(LeftPad, DescTop)
        };

        _valueLabel = new Label
        {
            Text = string.Empty,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall, FontStyle.Bold),
            ForeColor = theme.Colors.AccentPrimary,
            AutoSize = true,
            Location = new Point(LeftPad, 72)
        };

        _statusLabel = new Label
        {
            Text = string.Empty,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall),
            ForeColor = theme.Colors.TextSecondary,
            AutoSize = true,
            Location = new Point(StatusOffsetX, 72)
        };

        _actionButton = new Button
        {
            Text = actionText ?? "Change...",
            Font = new Font(theme.FontFamily, theme.FontSizeSmall, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = isDanger || sensitive ? theme.Colors.HealthRed : theme.Colors.AccentPrimary,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(140, DescTop),
            Cursor = Cursors.Hand,
            Location = new Point(520, ButtonTop),
            Anchor = AnchorStyles.None,
            Visible = actionText is not null
        };
        _actionButton.FlatAppearance.BorderSize = 0;

        Controls.AddRange([_titleLabel, _descLabel, _valueLabel, _statusLabel, _actionButton]);
        _layoutReady = true;
        Relayout();
        // Subscribing after construction means width syncing starts only once the row is placed in
        // a parent.
        ParentChanged += OnParentChanged;
    }

    public void SetValue(string value) =>
        RunOnUi(() => _valueLabel.Text = value);

    /// <summary><paramref name="sensitive"/> marks the status as a failure, as <paramref name="isError"/> does.</summary>
    public void SetStatus(string status, bool isError = false, bool sensitive = false) =>
        RunOnUi(() =>
        {
            _statusLabel.Text = status;
            _statusLabel.ForeColor = isError || sensitive
                ? Color.FromArgb(255, 100, 100)
                : Color.FromArgb(130, 200, 130);
        });

    public event EventHandler? ActionClicked
    {
        // Handlers are attached directly to the button's Click, so the sender they receive is the
        // button, not the row.
        add => _actionButton.Click += value;
        remove => _actionButton.Click -= value;
    }

    public void SetActionEnabled(bool enabled) =>
        RunOnUi(() => _actionButton.Enabled = enabled);

    public bool IsActionEnabled => _actionButton.Enabled;

    public void SetActionText(string text) =>
        RunOnUi(() => _actionButton.Text = text);

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        Relayout();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        Relayout();
    }

    private void Relayout()
    {
        if (!_layoutReady || _relayouting || IsDisposed)
            return;

        _relayouting = true;

        try
        {
            var hasAction = _actionButton.Visible;
            var rowWidth = ClientSize.Width;
            // With a 680 px client width and a 140 px button, this gives 680 - 16 - 140 = 524.
            var actionX = rowWidth - RightPad - _actionButton.Width;

            if (hasAction)
            {
                // On very narrow rows the clamp keeps the button at the left padding. For example,
                // a client width of 150 gives -6, which becomes 16.
                _actionButton.Location = new Point(
                    Math.Max(LeftPad, actionX),
                    ButtonTop);
            }

            var textRight = hasAction
                ? _actionButton.Left - TextButtonGap
                : rowWidth - RightPad;

            // Continuing 680: the text ends at 524 - 16 = 508, so labels may be 492 px wide. A
            // MaximumSize height of 0 leaves height unbounded, so AutoSize labels wrap instead of
            // clipping.
            var descWidth = Math.Max(MinDescWidth, textRight - LeftPad);

            _titleLabel.MaximumSize = new Size(descWidth, 0);
            _descLabel.MaximumSize = new Size(descWidth, 0);
            _titleLabel.Location = new Point(LeftPad, TitleTop);
            _descLabel.Location = new Point(LeftPad, DescTop);

            var descHeight = Math.Max(
                32,
                _descLabel.PreferredSize.Height);

            // A one-line description still reserves 32 px, so valueTop is at least 36 + 32 + 8 =
            // 76.
            var valueTop = DescTop + descHeight + 8;
            _valueLabel.Location = new Point(LeftPad, valueTop);
            _statusLabel.Location = new Point(StatusOffsetX, valueTop);

            var valueHeight = Math.Max(16, _valueLabel.Font.Height);
            // With valueTop 76 and a 16 px value font, 76 + 16 + 12 = 104, which is the floor
            // height.
            var requiredHeight = Math.Max(104, valueTop + valueHeight + TitleTop);

            // Assigning only on change avoids raising another size event when nothing moved.
            if (Height != requiredHeight)
                Height = requiredHeight;
        }
        finally
        {
            _relayouting = false;
        }
    }

    private void OnParentChanged(object? sender, EventArgs e)
    {
        // Detach from the previous parent first so a reparented row stops reacting to the old
        // panel.
        if (_flowParent is not null)
            _flowParent.ClientSizeChanged -= OnFlowParentClientSizeChanged;

        _flowParent = Parent as FlowLayoutPanel;

        if (_flowParent is not null)
            _flowParent.ClientSizeChanged += OnFlowParentClientSizeChanged;

        SyncWidthToFlowParent();
    }

    private void OnFlowParentClientSizeChanged(object? sender, EventArgs e) =>
        SyncWidthToFlowParent();

    private void SyncWidthToFlowParent()
    {
        if (_flowParent is null || IsDisposed)
            return;

        // The row fills the panel width minus its own horizontal margin, which is 0 from the
        // constructor's Margin, but never drops below 320 px.
        var minClientWidth = Math.Max(
            MinRowWidth,
            _flowParent.ClientSize.Width - Margin.Horizontal);

        if (Width != minClientWidth)
            Width = minClientWidth;
    }

    private void RunOnUi(Action apply)
    {
        if (IsDisposed)
            return;

        // BeginInvoke posts the update and returns at once, so a setter called from a worker
        // returns before the label changes.
        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(apply);
            }
            catch (ObjectDisposedException)
            {
                // Form/control disposed while a worker posted a final status update.
            }
            catch (InvalidOperationException)
            {
                // Control handle is gone, skip the stale UI update.
            }
        }
        else
        {
            apply();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Removing the handler stops the parent panel from keeping a reference to this
            // disposed row.
            if (_flowParent is not null)
                _flowParent.ClientSizeChanged -= OnFlowParentClientSizeChanged;

            _flowParent = null;
        }

        base.Dispose(disposing);
    }
}
