using System.Runtime.InteropServices;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;
using FontStyle = System.Drawing.FontStyle;

namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>
/// Countdown shown before the bridge installs an update. Borderless always-on-top themed
/// dialog. Three transitions out of the dialog:
/// <list type="bullet">
/// <item><description><b>Install Now</b> — operator opts in early. Fires
/// <see cref="InstallNowRequested"/> once.</description></item>
/// <item><description><b>Later</b> — operator declines. Fires <see cref="LaterRequested"/> exactly
/// once. Only present when <c>allowCancel=true</c>; mandatory updates hide the button so the
/// only path forward is letting the countdown elapse.</description></item>
/// <item><description><b>Countdown elapses with no operator action</b> — the dialog accepts the
/// update and fires <see cref="CountdownElapsed"/> exactly once.</description></item>
/// </list>
/// Applying the update remains a host-side responsibility.
/// </summary>
public sealed class UpdateCountdownOverlay : Form
{
    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_SHOWWINDOW = 0x0040;

    private const int DialogWidth = 520;
    private const int DialogHeight = 300;
    private const int TickIntervalMs = 1000;
    /// <summary>
    /// Seconds remaining at or below which the countdown is drawn in the critical colour. This is
    /// checked before the warning threshold.
    /// </summary>
    private const int CriticalThresholdSeconds = 10;

    /// <summary>
    /// Seconds remaining at or below which the countdown is drawn in the warning colour.
    /// </summary>
    private const int WarningThresholdSeconds = 20;

    /// <summary>
    /// Bounds that Configure clamps to: 3 becomes 5, and 600 becomes 120.
    /// </summary>
    private const int MinCountdownSeconds = 5;
    private const int MaxCountdownSeconds = 120;

    private readonly ILogger<UpdateCountdownOverlay> _logger;
    private readonly Color _amber;
    private readonly Color _critical;
    private readonly Color _normal;
    private readonly System.Windows.Forms.Timer _countdownTimer;
    private readonly Label _countdownLabel;
    private readonly Label _messageLabel;
    private readonly Button _installNowButton;
    private readonly Button _laterButton;

    /// <summary>
    /// Each Raise method returns early if any of these three flags is set. At most one outcome
    /// event ever fires per dialog, and none fires if the form is closed another way.
    /// </summary>
    private bool _installNowRaised;
    private bool _laterRaised;
    private bool _elapsedRaised;
    /// <summary>
    /// Countdown used when Configure is never called.
    /// </summary>
    private int _secondsLeft = 30;
    private bool _laterAllowed = true;

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    /// <summary>
    /// Fired exactly once when the operator clicks the Install Now button before the countdown
    /// elapses.
    /// </summary>
    public event EventHandler? InstallNowRequested;

    /// <summary>
    /// Fired exactly once when the operator clicks the Later button. The button itself is gated
    /// by <see cref="Configure"/>'s <c>allowCancel</c> argument.
    /// </summary>
    public event EventHandler? LaterRequested;

    /// <summary>
    /// Fired exactly once when the countdown reaches zero with no operator action. Equivalent
    /// to "accept".
    /// </summary>
    public event EventHandler? CountdownElapsed;

    public UpdateCountdownOverlay(
        ILogger<UpdateCountdownOverlay> logger,
        IThemeProvider theme)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ArgumentNullException.ThrowIfNull(theme);
        // AlertExpired is the warning colour and HealthRed the critical colour. Both are fixed at
        // construction.
        var tc = theme.Colors;
        _amber = tc.AlertExpired;
        _critical = tc.HealthRed;
        _normal = tc.TextPrimary;

        Size = new Size(DialogWidth, DialogHeight);
        ThemedDialogChrome.ApplyBorderlessCard(this, theme, "Software Update");
        DoubleBuffered = true;

        _messageLabel = new Label
        {
            Text = "QuaroTro Bridge will update in:",
            AutoSize = false,
            Size = new Size(DialogWidth - WarningThresholdSeconds * 2, 60),
            Location = new Point(WarningThresholdSeconds, WarningThresholdSeconds),
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = tc.TextPrimary,
            BackColor = Color.Transparent
        };
        Controls.Add(_messageLabel);

        _countdownLabel = new Label
        {
            Text = FormatSeconds(_secondsLeft),
            AutoSize = false,
            Size = new Size(DialogWidth - WarningThresholdSeconds * 2, 80),
            Location = new Point(WarningThresholdSeconds, 90),
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(theme.FontFamily, theme.FontSizeVerdict, FontStyle.Bold),
            ForeColor = ColorForSeconds(_secondsLeft),
            BackColor = Color.Transparent
        };
        Controls.Add(_countdownLabel);

        // Install Now: primary action. Sits to the left of Later when both are visible.
        _installNowButton = new Button
        {
            Text = "Install Now",
            Size = new Size(200, 45),
            Location = new Point(60, 190),
            TabStop = false
        };
        ThemedDialogChrome.StyleWarningButton(_installNowButton, theme);
        _installNowButton.Click += OnInstallNowClicked;
        Controls.Add(_installNowButton);

        // Later: dismiss affordance. Hidden by Configure for mandatory updates so the only
        // path forward is the countdown elapsing.
        _laterButton = new Button
        {
            Text = "Later",
            Size = new Size(200, 45),
            Location = new Point(270, 190),
            TabStop = false
        };
        ThemedDialogChrome.StyleSecondaryButton(_laterButton, theme);
        _laterButton.Click += OnLaterClicked;
        Controls.Add(_laterButton);

        _countdownTimer = new System.Windows.Forms.Timer { Interval = TickIntervalMs };
        _countdownTimer.Tick += OnCountdownTick;

        Shown += OnShown;
        FormClosed += OnFormClosed;
    }

    /// <summary>True while the countdown timer is running. False before <see cref="Form.Show()"/>
    /// has been called or after the countdown elapses.</summary>
    public bool IsCountingDown => _countdownTimer.Enabled;

    /// <summary>Seconds remaining right now.</summary>
    public int SecondsRemaining => _secondsLeft;

    /// <summary>
    /// Configure the dialog before <see cref="Form.Show()"/>: update the countdown duration,
    /// the human-readable message, and whether the dismiss path is offered. Returns this for
    /// fluent chaining at the call site.
    /// </summary>
    /// <param name="countdownSeconds">Seconds before timeout-driven accept. Clamped to 5..120.</param>
    /// <param name="message">
    /// Headline copy displayed above the countdown. Pass empty/whitespace to keep the default text.
    /// </param>
    /// <param name="allowCancel">
    /// When <c>true</c>, the "Later" button is visible alongside Install Now. When <c>false</c>,
    /// only the Install Now button is shown.
    /// </param>
    public UpdateCountdownOverlay Configure(int countdownSeconds, string message, bool allowCancel)
    {
        // Clamped so the timer always runs between 5 and 120 ticks.
        _secondsLeft = Math.Clamp(countdownSeconds, MinCountdownSeconds, MaxCountdownSeconds);
        _countdownLabel.Text = FormatSeconds(_secondsLeft);
        _countdownLabel.ForeColor = ColorForSeconds(_secondsLeft);

        // A null or whitespace message keeps whatever text is currently shown. That is the
        // default, or the message from an earlier Configure call.
        if (!string.IsNullOrWhiteSpace(message))
        {
            _messageLabel.Text = message;
        }

        _laterAllowed = allowCancel;
        _laterButton.Visible = allowCancel;

        // Recentre Install Now based on whether Later is sharing the row. With Later visible
        // the pair sits side by side; without it, Install Now centres on the dialog.
        _installNowButton.Location = allowCancel
            ? new Point(60, 190)
            : new Point((DialogWidth - _installNowButton.Width) / 2, 190);

        Text = allowCancel ? "Software Update" : "Mandatory Update";
        return this;
    }

    /// <summary>
    /// Cross-thread close entry point. Safe to call from any thread; off the UI thread the close
    /// is marshalled onto the UI thread.
    /// </summary>
    public void CloseFromAnyThread()
    {
        if (IsDisposed) return;
        try
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(CloseSafely));
            }
            else
            {
                CloseSafely();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UpdateCountdownOverlay CloseFromAnyThread failed");
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                _countdownTimer.Stop();
                _countdownTimer.Tick -= OnCountdownTick;
                _countdownTimer.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "UpdateCountdownOverlay countdown timer dispose failed");
            }
        }
        base.Dispose(disposing);
    }

    private void OnShown(object? sender, EventArgs e)
    {
        Infrastructure.ScreenFit.Apply(this, 0.9f);
        try
        {
            SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
            // Steal foreground so the operator's click on Install Now / Later routes into this
            // dialog rather than the window they were working in when the bridge surfaced it.
            Activate();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UpdateCountdownOverlay SetWindowPos(HWND_TOPMOST) failed");
        }
        // Started even if SetWindowPos or Activate threw, so the countdown always runs once the
        // dialog is shown.
        _countdownTimer.Start();
    }

    private void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        try { _countdownTimer.Stop(); }
        catch (Exception ex) { _logger.LogWarning(ex, "UpdateCountdownOverlay FormClosed stop failed"); }
    }

    private void OnCountdownTick(object? sender, EventArgs e)
    {
        try
        {
            // Decrement comes before the check. From 30, the first tick shows 29 and the 30th tick
            // elapses, about 30 s after Shown.
            _secondsLeft--;
            if (_secondsLeft <= 0)
            {
                // Pinned at 0 so SecondsRemaining never reports a negative value.
                _secondsLeft = 0;
                // Stopped before raising, so no further tick runs while CountdownElapsed
                // subscribers execute.
                _countdownTimer.Stop();
                _countdownLabel.Text = "Installing...";
                _countdownLabel.ForeColor = _critical;
                // The dialog ran to completion without an operator decision, so the update is
                // accepted.
                RaiseElapsedOnce();
                // The close comes after the event, so subscribers see the form still open.
                CloseSafely();
                return;
            }
            _countdownLabel.Text = FormatSeconds(_secondsLeft);
            _countdownLabel.ForeColor = ColorForSeconds(_secondsLeft);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UpdateCountdownOverlay countdown tick failed");
        }
    }

    private void OnInstallNowClicked(object? sender, EventArgs e)
    {
        _logger.LogInformation("UpdateCountdownOverlay Install Now clicked at {SecondsLeft}s remaining", _secondsLeft);
        // The flag check inside returns early if Later or the elapse has already fired. In that
        // case the click only closes the dialog.
        RaiseInstallNowOnce();
        CloseSafely();
    }

    private void OnLaterClicked(object? sender, EventArgs e)
    {
        _logger.LogInformation("UpdateCountdownOverlay Later clicked at {SecondsLeft}s remaining", _secondsLeft);
        RaiseLaterOnce();
        CloseSafely();
    }

    /// <summary>
    /// Raise <see cref="InstallNowRequested"/> exactly once. Idempotent: the first firing
    /// captures the operator's "install now" choice; a later <see cref="CountdownElapsed"/>
    /// callback becomes a no-op. Stops the countdown timer before raising so a slow subscriber
    /// does not see subsequent ticks. Subscriber exceptions are caught and logged.
    /// </summary>
    public void RaiseInstallNowOnce()
    {
        // The three outcomes exclude one another. Any earlier outcome makes this call a no-op,
        // including an earlier Install Now.
        if (_installNowRaised || _laterRaised || _elapsedRaised) return;
        _installNowRaised = true;
        _countdownTimer.Stop();
        try
        {
            InstallNowRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UpdateCountdownOverlay InstallNowRequested subscriber threw");
        }
    }

    /// <summary>
    /// Raise <see cref="LaterRequested"/> exactly once. Idempotent and stops the timer so the
    /// dismiss click does not race a countdown tick firing post-dismissal. Subscriber exceptions
    /// are caught and logged.
    /// </summary>
    public void RaiseLaterOnce()
    {
        if (_installNowRaised || _laterRaised || _elapsedRaised) return;
        _laterRaised = true;
        _countdownTimer.Stop();
        try
        {
            LaterRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UpdateCountdownOverlay LaterRequested subscriber threw");
        }
    }

    private void RaiseElapsedOnce()
    {
        // This method does not stop the timer. Its only caller, the tick, has already stopped it.
        if (_elapsedRaised || _installNowRaised || _laterRaised) return;
        _elapsedRaised = true;
        try
        {
            CountdownElapsed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UpdateCountdownOverlay CountdownElapsed subscriber threw");
        }
    }

    private void CloseSafely()
    {
        try
        {
            if (!IsDisposed) Close();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UpdateCountdownOverlay Close failed");
        }
    }

    private static string FormatSeconds(int seconds)
        => $"{seconds} second{(seconds == 1 ? string.Empty : "s")}";

    private Color ColorForSeconds(int seconds)
    {
        // Ranges nest, so critical is tested first. For example, 30 gives TextPrimary, 15 gives
        // AlertExpired, and 10 gives HealthRed.
        if (seconds <= CriticalThresholdSeconds) return _critical;
        if (seconds <= WarningThresholdSeconds) return _amber;
        return _normal;
    }

    /// <summary>
    /// Drive one tick synchronously for tests, without a running timer.
    /// </summary>
    internal void TickOneSecondForTesting() => OnCountdownTick(this, EventArgs.Empty);

    /// <summary>Whether the Later button is offered, for tests.</summary>
    internal bool LaterVisibleForTesting => _laterAllowed;

    /// <summary>The displayed countdown text for assertion in tests.</summary>
    internal string CountdownTextForTesting => _countdownLabel.Text;

    /// <summary>The headline message text the operator sees above the countdown.</summary>
    internal string MessageTextForTesting => _messageLabel.Text;

    /// <summary>True once <see cref="CountdownElapsed"/> has been raised.</summary>
    internal bool ElapsedForTesting => _elapsedRaised;
}
