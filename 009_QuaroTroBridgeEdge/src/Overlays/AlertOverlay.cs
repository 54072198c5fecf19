using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Overlays;

/// <summary>
/// Themed alert card: a title, a message, an optional photo and either one OK button or two
/// action buttons whose result the caller awaits.
/// </summary>
public sealed class AlertOverlay : UserControl
{
    /// <summary>An alert that asks with actions closes itself with the left action after this long, unless told not to.</summary>
    internal static readonly TimeSpan AutoDismissAfter = TimeSpan.FromSeconds(30);

    public enum AlertIcon
    {
        Info,
        Success,
        Warning,
        Error,
        Ban,
    }

    private readonly IThemeProvider _theme;
    private readonly Label _iconLabel;
    private readonly Label _titleLabel;
    private readonly Label _messageLabel;
    private readonly PictureBox _photo;
    private readonly Label _photoCaption;
    private readonly FlowLayoutPanel _buttons;
    private TaskCompletionSource<string>? _tcs;
    private System.Windows.Forms.Timer? _autoDismissTimer;

    public AlertOverlay(IThemeProvider theme)
    {
        _theme = theme;
        BackColor = theme.Colors.SurfaceElevated;
        MinimumSize = new Size(460, 260);
        Size = MinimumSize;

        var column = OverlayLayout.Column(theme);
        _iconLabel = new Label { AutoSize = true, Font = new Font(theme.FontFamily, theme.FontSizeTitle, FontStyle.Bold), Margin = new Padding(0, 0, 0, 4) };
        _titleLabel = OverlayLayout.Title(theme);
        _messageLabel = OverlayLayout.Text(theme);
        _photo = new PictureBox { Size = new Size(160, 160), SizeMode = PictureBoxSizeMode.Zoom, Visible = false, Margin = new Padding(0, 8, 0, 0) };
        _photoCaption = OverlayLayout.Text(theme, secondary: true);
        _photoCaption.Visible = false;
        column.Controls.AddRange(new Control[] { _iconLabel, _titleLabel, _messageLabel, _photo, _photoCaption });
        _buttons = OverlayLayout.ButtonRow(theme);
        Controls.Add(column);
        Controls.Add(_buttons);
    }

    /// <summary>Raised when the operator closes the alert or picks an action.</summary>
    public event EventHandler? DismissRequested;

    internal IEnumerable<Button> Buttons => _buttons.Controls.OfType<Button>();

    public void ShowAlert(string title, string message, AlertIcon icon, Image? photo = null, string? photoCaption = null)
    {
        SetContent(title, message, icon, photo, photoCaption);
        var ok = OverlayLayout.Button(_theme, "OK", _theme.Colors.AccentPrimary);
        ok.Click += (_, _) => Dismiss();
        _buttons.Controls.Add(ok);
    }

    /// <summary>
    /// Shows two actions and completes with the result string of the one picked. With
    /// <paramref name="autoDismiss"/> the left action is taken when nobody answers in time; a
    /// cancelled token also takes it.
    /// </summary>
    public Task<string> ShowWithActionsAsync(
        string title,
        string message,
        AlertIcon icon,
        string leftLabel,
        Color leftColor,
        string leftResult,
        string rightLabel,
        Color rightColor,
        string rightResult,
        bool autoDismiss = true,
        CancellationToken ct = default)
    {
        SetContent(title, message, icon, null, null);
        _tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var right = OverlayLayout.Button(_theme, rightLabel, rightColor);
        right.Click += (_, _) => Complete(rightResult);
        var left = OverlayLayout.Button(_theme, leftLabel, leftColor);
        left.Click += (_, _) => Complete(leftResult);
        _buttons.Controls.Add(right);
        _buttons.Controls.Add(left);
        if (autoDismiss)
        {
            _autoDismissTimer = new System.Windows.Forms.Timer { Interval = (int)AutoDismissAfter.TotalMilliseconds };
            _autoDismissTimer.Tick += (_, _) => Complete(leftResult);
            _autoDismissTimer.Start();
        }
        if (ct.CanBeCanceled)
        {
            ct.Register(() => _tcs.TrySetResult(leftResult));
        }
        return _tcs.Task;
    }

    private void Complete(string result)
    {
        _autoDismissTimer?.Stop();
        if (_tcs is not null && _tcs.TrySetResult(result))
        {
            DismissRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>With no listener, the alert takes itself off the shell or closes the dialog that hosts it.</summary>
    private void Dismiss()
    {
        if (DismissRequested is { } handler)
        {
            handler(this, EventArgs.Empty);
            return;
        }
        if (FindForm() is Forms.ShellWindow shell) shell.HideOverlay();
        else FindForm()?.Close();
    }

    private void SetContent(string title, string message, AlertIcon icon, Image? photo, string? photoCaption)
    {
        _buttons.Controls.Clear();
        (_iconLabel.Text, _iconLabel.ForeColor) = icon switch
        {
            AlertIcon.Success => ("✔", _theme.Colors.VerdictAllow),
            AlertIcon.Warning => ("⚠", _theme.Colors.VerdictReview),
            AlertIcon.Error => ("✖", _theme.Colors.VerdictDeny),
            AlertIcon.Ban => ("⛔", _theme.Colors.BadgeBan),
            _ => ("ℹ", _theme.Colors.AccentPrimary),
        };
        _titleLabel.Text = title;
        _messageLabel.Text = message;
        _photo.Image = photo;
        _photo.Visible = photo is not null;
        _photoCaption.Text = photoCaption ?? string.Empty;
        _photoCaption.Visible = !string.IsNullOrEmpty(photoCaption);
        MinimumSize = new Size(460, photo is null ? 260 : 440);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _autoDismissTimer?.Dispose();
            // An alert torn down unanswered reads as no choice.
            _tcs?.TrySetResult(string.Empty);
        }
        base.Dispose(disposing);
    }
}
