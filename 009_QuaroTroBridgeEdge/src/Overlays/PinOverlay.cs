using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Overlays;

/// <summary>Supervisor PIN prompt: a masked entry, an optional "remember" tick, OK and Cancel.</summary>
public sealed class PinOverlay : UserControl, IOverlayDismissible
{
    private readonly Label _titleLabel;
    private readonly Label _bodyLabel;
    private readonly TextBox _pinBox;
    private readonly CheckBox _remember;
    private TaskCompletionSource<string?>? _tcs;

    public PinOverlay(IThemeProvider theme)
    {
        BackColor = theme.Colors.SurfaceElevated;
        MinimumSize = new Size(420, 300);
        Size = MinimumSize;

        var column = OverlayLayout.Column(theme);
        _titleLabel = OverlayLayout.Title(theme, "Supervisor PIN");
        _bodyLabel = OverlayLayout.Text(theme, "Enter your supervisor PIN.", secondary: true);
        _pinBox = OverlayLayout.Input(theme, 240);
        _pinBox.UseSystemPasswordChar = true;
        // The PIN box accepts at most 12 characters.
        _pinBox.MaxLength = 12;
        _pinBox.KeyDown += (_, e) =>
        {
            // SuppressKeyPress keeps the key out of the text box. Enter acts as OK and Escape acts
            // as Cancel.
            if (e.KeyCode == Keys.Enter) { Submit(); e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Escape) { _tcs?.TrySetResult(null); e.SuppressKeyPress = true; }
        };
        _remember = new CheckBox
        {
            Text = "Remember for this session",
            AutoSize = true,
            ForeColor = theme.Colors.TextSecondary,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall),
        };
        column.Controls.AddRange(new Control[] { _titleLabel, _bodyLabel, _pinBox, _remember });

        var buttons = OverlayLayout.ButtonRow(theme);
        var ok = OverlayLayout.Button(theme, "OK", theme.Colors.AccentPrimary);
        ok.Click += (_, _) => Submit();
        var cancel = OverlayLayout.Button(theme, "Cancel", theme.Colors.Surface, theme.Colors.TextPrimary);
        cancel.Click += (_, _) => _tcs?.TrySetResult(null);
        buttons.Controls.AddRange(new Control[] { ok, cancel });

        Controls.Add(column);
        Controls.Add(buttons);
        // Focus moves to the PIN box whenever the prompt becomes visible, so the operator can type
        // at once.
        VisibleChanged += (_, _) => { if (Visible) _pinBox.Focus(); };
    }

    public bool ShowRememberCheckbox
    {
        get => _remember.Visible;
        set => _remember.Visible = value;
    }

    /// <summary>True when the operator ticked "remember"; false while the tick is hidden.</summary>
    public bool RememberPin => _remember.Visible && _remember.Checked;

    internal string PinText
    {
        get => _pinBox.Text;
        set => _pinBox.Text = value;
    }

    public void ConfigureHeader(string title, string body)
    {
        _titleLabel.Text = title;
        _bodyLabel.Text = body;
    }

    /// <summary>The entered PIN, or null when the prompt is cancelled.</summary>
    public Task<string?> GetPinAsync()
    {
        // The earlier waiter is completed with null before being replaced, so it never hangs.
        _tcs?.TrySetResult(null);
        _tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _tcs.Task;
    }

    internal void Submit()
    {
        var pin = _pinBox.Text.Trim();
        // A blank or whitespace-only PIN is ignored and the prompt stays open.
        if (pin.Length == 0) return;
        _tcs?.TrySetResult(pin);
    }

    /// <summary>
    /// A backdrop click cannot close the prompt; Escape or Cancel yields null.
    /// </summary>
    bool IOverlayDismissible.AllowBackdropDismiss => false;

    void IOverlayDismissible.CancelPendingResult() => _tcs?.TrySetResult(null);

    protected override void Dispose(bool disposing)
    {
        // Disposal completes a pending waiter with null.
        if (disposing) _tcs?.TrySetResult(null);
        base.Dispose(disposing);
    }
}
