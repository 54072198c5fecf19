using System.Runtime.InteropServices;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>
/// Customer-visible countdown overlay shown before a scheduled restart. Counts
/// down from <c>UiOptions.RestartCountdownSeconds</c> to 0 and closes when the
/// counter elapses. Operators can hit the "Restart Now" button to skip the
/// remaining wait or "Delay 5 Minutes" to postpone. Callers can override the
/// message and cancel-button label through <see cref="Configure"/>.
/// </summary>
public sealed class RestartCountdownOverlay : Form
{
    // SetWindowPos SWP_NOMOVE = 0x0002, SWP_NOSIZE = 0x0001, SWP_SHOWWINDOW = 0x0040.
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_SHOWWINDOW = 0x0040;
    /// <summary>
    /// Passing −1 as the insert-after handle places the window above every non-topmost window.
    /// </summary>
    private static readonly nint HWND_TOPMOST = new IntPtr(-1);

    private const int DialogWidth = 500;
    private const int DialogHeight = 280;
    private const int TickIntervalMs = 1000;
    /// <summary>
    /// Colors by seconds left: 1–10 uses the critical color, 11–20 uses amber, and anything above
    /// 20 uses the normal text color.
    /// </summary>
    private const int CriticalThresholdSeconds = 10;
    private const int WarningThresholdSeconds = 20;
    private const int MinCountdownSeconds = 1;
    private const int MaxCountdownSeconds = 30;

    private readonly ILogger<RestartCountdownOverlay> _logger;
    private readonly Color _amber;
    private readonly Color _critical;
    private readonly Color _normal;
    private readonly System.Windows.Forms.Timer _countdownTimer;
    private readonly Label _countdownLabel;
    private readonly Label _messageLabel;
    private readonly Button _restartNowButton;
    private readonly Button _cancelButton;
    private readonly int _initialSeconds;

    private int _secondsLeft;
    /// <summary>
    /// At most one of these three flags ever becomes true. Each Raise method checks all three, so
    /// only the first outcome is reported.
    /// </summary>
    private bool _restartNowRaised;
    private bool _delayRaised;
    private bool _elapsedRaised;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        nint hWnd, nint hWndInsertAfter,
        int X, int Y, int cx, int cy,
        uint uFlags);

    /// <summary>
    /// Raised exactly once if the operator clicks Restart Now before the
    /// countdown reaches zero. Mutually exclusive with <see cref="DelayRequested"/>.
    /// </summary>
    public event EventHandler? RestartNowRequested;
    /// <summary>
    /// Raised exactly once if the operator clicks the Delay (cancel) button.
    /// Mutually exclusive with <see cref="RestartNowRequested"/>.
    /// </summary>
    public event EventHandler? DelayRequested;
    /// <summary>
    /// Raised exactly once when the countdown reaches zero, just before the
    /// overlay closes.
    /// </summary>
    public event EventHandler? CountdownElapsed;

    public RestartCountdownOverlay(
        ILogger<RestartCountdownOverlay> logger,
        IOptions<UiOptions> uiOptions,
        IThemeProvider theme)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ArgumentNullException.ThrowIfNull(theme);

        var colors = theme.Colors;
        _amber = colors.AlertExpired;        // Warning countdown color
        _critical = colors.HealthRed;        // Critical countdown color
        _normal = colors.TextPrimary;        // Body copy / steady-state countdown

        // Null options fall back to UiOptions defaults instead of throwing.
        var uiValue = uiOptions?.Value ?? new UiOptions();
        // E.g. 0 → 1, 15 → 15, 45 → 30.
        _initialSeconds = Math.Clamp(uiValue.RestartCountdownSeconds, MinCountdownSeconds, MaxCountdownSeconds);
        _secondsLeft = _initialSeconds;

        Size = new Size(DialogWidth, DialogHeight);
        ThemedDialogChrome.ApplyBorderlessCard(this, theme, "Scheduled Restart");
        DoubleBuffered = true;

        _messageLabel = new Label
        {
            Text = "QuaroTro Bridge will restart in:",
            AutoSize = false,
            Size = new Size((DialogWidth - WarningThresholdSeconds * 2), 40),
            Location = new Point(WarningThresholdSeconds, WarningThresholdSeconds),
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = colors.TextPrimary,
            BackColor = Color.Transparent,
        };
        Controls.Add(_messageLabel);

        _countdownLabel = new Label
        {
            Text = FormatSeconds(_secondsLeft),
            AutoSize = false,
            Size = new Size((DialogWidth - WarningThresholdSeconds * 2), 80),
            Location = new Point(WarningThresholdSeconds, 70),
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(theme.FontFamily, theme.FontSizeVerdict, FontStyle.Bold),
            ForeColor = ColorForSeconds(_secondsLeft),
            BackColor = Color.Transparent,
        };
        Controls.Add(_countdownLabel);

        _restartNowButton = new Button
        {
            Text = "Restart Now",
            Size = new Size(200, 45),
            Location = new Point((DialogWidth - 400) / 2, 170),
            TabStop = false,
        };
        ThemedDialogChrome.StyleWarningButton(_restartNowButton, theme);
        _restartNowButton.Click += OnRestartNowClicked;
        Controls.Add(_restartNowButton);

        _cancelButton = new Button
        {
            Text = "Delay 5 Minutes",
            Size = new Size(200, 45),
            Location = new Point((DialogWidth - 200) / 2 + 100, 170),
            TabStop = false,
        };
        ThemedDialogChrome.StyleSecondaryButton(_cancelButton, theme);
        _cancelButton.Click += OnCancelClicked;
        Controls.Add(_cancelButton);

        _countdownTimer = new System.Windows.Forms.Timer { Interval = TickIntervalMs };
        _countdownTimer.Tick += OnCountdownTick;
        Shown += OnShown;
        FormClosed += OnFormClosed;
    }

    /// <summary>
    /// True while the countdown timer is running.
    /// </summary>
    public bool IsCountingDown => _countdownTimer.Enabled;

    /// <summary>
    /// Seconds remaining in the current countdown. Zero once elapsed.
    /// </summary>
    public int SecondsRemaining => _secondsLeft;

    /// <summary>
    /// Configures the overlay's primary message and cancel-button label. Call
    /// before <c>Show</c>.
    /// </summary>
    /// <param name="message">Primary message above the countdown. Null or
    /// blank leaves the constructor default.</param>
    /// <param name="cancelLabel">Cancel/delay button label. Null or blank
    /// leaves the constructor default ("Delay 5 Minutes").</param>
    /// <returns>The same overlay instance for chained Configure calls.</returns>
    public RestartCountdownOverlay Configure(string? message = null, string? cancelLabel = null)
    {
        if (!string.IsNullOrWhiteSpace(message)) _messageLabel.Text = message;
        if (!string.IsNullOrWhiteSpace(cancelLabel)) _cancelButton.Text = cancelLabel;
        return this;
    }

    /// <summary>
    /// Closes the overlay from any thread, marshaling to the UI thread when
    /// needed. No-op when the form has already been disposed.
    /// </summary>
    public void CloseFromAnyThread()
    {
        if (IsDisposed) return;
        try
        {
            if (InvokeRequired)
            {
                // BeginInvoke queues the close and returns without waiting. A failure to post it
                // is logged rather than thrown on the calling thread.
                BeginInvoke(new Action(CloseSafely));
                return;
            }
            CloseSafely();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "RestartCountdownOverlay CloseFromAnyThread failed");
        }
    }

    /// <summary>
    /// Marks the restart-now flag and raises <see cref="RestartNowRequested"/>.
    /// Mutually exclusive with the delay flag — once one fires, the other is
    /// locked out.
    /// </summary>
    public void RaiseRestartNowOnce()
    {
        if (_restartNowRaised || _delayRaised || _elapsedRaised) return;
        _restartNowRaised = true;
        // Stopping freezes the counter and label at the value shown when the choice was made.
        _countdownTimer.Stop();
        // A throwing subscriber is logged, not propagated, so the click handler still goes on to
        // close the overlay.
        try { RestartNowRequested?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { _logger.LogWarning(ex, "RestartCountdownOverlay RestartNowRequested subscriber threw"); }
    }

    /// <summary>
    /// Marks the delay flag and raises <see cref="DelayRequested"/>.
    /// Mutually exclusive with the restart-now flag.
    /// </summary>
    public void RaiseDelayOnce()
    {
        if (_restartNowRaised || _delayRaised || _elapsedRaised) return;
        _delayRaised = true;
        _countdownTimer.Stop();
        try { DelayRequested?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { _logger.LogWarning(ex, "RestartCountdownOverlay DelayRequested subscriber threw"); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                _countdownTimer.Stop();
                // Detach before disposing so the timer keeps no reference back to this form.
                _countdownTimer.Tick -= OnCountdownTick;
                _countdownTimer.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "RestartCountdownOverlay countdown timer dispose failed");
            }
        }
        base.Dispose(disposing);
    }

    private void OnShown(object? sender, EventArgs e)
    {
        ScreenFit.Apply(this, 0.9f);
        try
        {
            // With NOMOVE and NOSIZE, the zero coordinates are ignored; only z-order and
            // visibility change. On failure this is logged and the countdown still starts.
            SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
            Activate();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "RestartCountdownOverlay SetWindowPos(HWND_TOPMOST) failed");
        }
        // The countdown starts only once the window is shown, so no second is spent before it is
        // visible.
        _countdownTimer.Start();
    }

    private void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        // Closing by any route other than the buttons or the countdown only stops the timer and
        // raises none of the three events.
        try { _countdownTimer.Stop(); }
        catch (Exception ex) { _logger.LogWarning(ex, "RestartCountdownOverlay FormClosed stop failed"); }
    }

    private void OnCountdownTick(object? sender, EventArgs e)
    {
        try
        {
            // Decrement first: with a 1-second countdown, the first tick already reaches zero.
            _secondsLeft--;

            if (_secondsLeft <= 0)
            {
                // Clamping keeps SecondsRemaining at zero even if more ticks arrive after elapse,
                // for example from test ticks.
                _secondsLeft = 0;
                _countdownTimer.Stop();
                _countdownLabel.Text = "Restarting...";
                _countdownLabel.ForeColor = _critical;
                // Elapsed is raised before closing, so subscribers hear it while the form still
                // exists. It is skipped when a button outcome was already raised.
                RaiseElapsedOnce();
                CloseSafely();
                return;
            }

            _countdownLabel.Text = FormatSeconds(_secondsLeft);
            _countdownLabel.ForeColor = ColorForSeconds(_secondsLeft);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "RestartCountdownOverlay countdown tick failed");
        }
    }

    private void OnRestartNowClicked(object? sender, EventArgs e)
    {
        _logger.LogInformation(
            "RestartCountdownOverlay Restart Now clicked at {SecondsLeft}s remaining",
            _secondsLeft);
        // Raise before closing so subscribers hear the choice before FormClosed fires.
        RaiseRestartNowOnce();
        CloseSafely();
    }

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        _logger.LogInformation(
            "RestartCountdownOverlay cancel/delay clicked at {SecondsLeft}s remaining",
            _secondsLeft);
        RaiseDelayOnce();
        CloseSafely();
    }

    private void RaiseElapsedOnce()
    {
        if (_elapsedRaised || _restartNowRaised || _delayRaised) return;
        _elapsedRaised = true;
        try { CountdownElapsed?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { _logger.LogWarning(ex, "RestartCountdownOverlay CountdownElapsed subscriber threw"); }
    }

    private void CloseSafely()
    {
        try
        {
            if (!IsDisposed) Close();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "RestartCountdownOverlay Close failed");
        }
    }

    private static string FormatSeconds(int seconds) =>
        $"{seconds} second{(seconds == 1 ? string.Empty : "s")}";

    private Color ColorForSeconds(int seconds)
    {
        if (seconds <= CriticalThresholdSeconds) return _critical;
        if (seconds <= WarningThresholdSeconds) return _amber;
        return _normal;
    }

    // Test surface — keeps the wall-clock timer + elapsed event drivable in unit
    // tests that can't actually sleep through 15-30 seconds.
    internal bool ElapsedForTesting => _elapsedRaised;
    internal Color CountdownColorForTesting => _countdownLabel.ForeColor;
    internal string CountdownTextForTesting => _countdownLabel.Text;
    internal string MessageTextForTesting => _messageLabel.Text;
    internal string CancelLabelForTesting => _cancelButton.Text;

    internal void TickOneSecondForTesting() => OnCountdownTick(this, EventArgs.Empty);
}
