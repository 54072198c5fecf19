/*
 * Yes/no confirmation overlay. ConfirmAsync shows a message and returns a task that completes with
 * true from Yes, or with false from No, a backdrop dismiss, CancelPendingResult or disposal.
 * Because every path uses TrySetResult, only the first outcome reaches the caller and later clicks
 * are ignored.
 */
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Overlays;

/// <summary>
/// Simple yes/no confirmation dialog overlay.
/// </summary>
public sealed class ConfirmOverlay : UserControl, IOverlayDismissible
{
    private readonly Label _messageLabel;
    private readonly Button _yesButton;
    private readonly Button _noButton;
    /// <summary>
    /// Null until ConfirmAsync is first called; until then the buttons complete nothing.
    /// </summary>
    private TaskCompletionSource<bool>? _tcs;

    public ConfirmOverlay(IThemeProvider theme)
    {
        BackColor = theme.Colors.SurfaceElevated;
        MinimumSize = new Size(380, 200);

        _messageLabel = new Label
        {
            Font = new Font(theme.FontFamily, theme.FontSizeLarge),
            ForeColor = theme.Colors.TextPrimary,
            AutoSize = true,
            MaximumSize = new Size(340, 0),
            TextAlign = ContentAlignment.MiddleCenter
        };

        _yesButton = new Button
        {
            Text = "Yes",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = theme.Colors.VerdictAllow,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(100, 48),
            Cursor = Cursors.Hand
        };
        _yesButton.FlatAppearance.BorderSize = 0;
        _yesButton.Click += (_, _) => _tcs?.TrySetResult(true);

        _noButton = new Button
        {
            Text = "No",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            BackColor = theme.Colors.Surface,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(100, 48),
            Cursor = Cursors.Hand
        };
        _noButton.FlatAppearance.BorderColor = theme.Colors.Border;
        _noButton.Click += (_, _) => _tcs?.TrySetResult(false);

        Controls.AddRange([_messageLabel, _yesButton, _noButton]);
        Resize += (_, _) => LayoutControls();
    }

    /// <summary>
    /// Creates a fresh completion source per call, so one instance can ask several questions in
    /// turn; the buttons always answer the latest one.
    /// </summary>
    public Task<bool> ConfirmAsync(string message)
    {
        _messageLabel.Text = message;
        _tcs = new TaskCompletionSource<bool>();
        LayoutControls();
        return _tcs.Task;
    }

    private void LayoutControls()
    {
        // Centers the message, then places the buttons symmetrically around the middle: with Width
        // 380, No spans x 86–186 and Yes starts at 194, leaving an 8 px gap.
        var centerX = Width / 2;
        _messageLabel.Location = new Point(centerX - (_messageLabel.Width / 2), 24);

        // Buttons sit 32 px below the message's actual bottom, so a message that wraps within the
        // 340 px limit pushes them down.
        var buttonY = _messageLabel.Bottom + 32;
        _noButton.Location = new Point(centerX - _noButton.Width - 4, buttonY);
        _yesButton.Location = new Point(centerX + 4, buttonY);
    }

    bool IOverlayDismissible.AllowBackdropDismiss => true;
    /// <summary>
    /// Dismissing the overlay without a choice is reported as No.
    /// </summary>
    void IOverlayDismissible.CancelPendingResult() => _tcs?.TrySetResult(false);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tcs?.TrySetResult(false);
        }

        base.Dispose(disposing);
    }
}
