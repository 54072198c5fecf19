/*
 * Shows a borderless, always-on-top prompt between the two sides of a Norvevo capture and counts
 * down from the configured number of seconds, with a minimum of 1. The WinForms timer starts only
 * once the form is shown, and it stops on any operator choice, on timeout or on close. Each button
 * routes through its Raise…Once method, which stops the timer and raises its event at most once,
 * and then the button closes the form. A countdown that reaches zero raises CountdownElapsed,
 * records the timeout and closes the form itself. Exceptions from subscribers, from closing and
 * from window calls are logged as warnings and not rethrown.
 */
using QuaroTro.Bridge.Edge.Infrastructure;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>Always-on-top dim backdrop shown during Norvevo two-sided capture as a visible barrier between sides, with a countdown, a "Scan Finished (1-sided ID)" choice and a "Force Stop" choice.</summary>
public sealed class NorvevoFlipOverlay : Form
{
    private const int DialogWidth = 480;
    private const int DialogHeight = 132;

    // Timer ticks at 100 ms; the visible 1 Hz countdown advances once per accumulated second.
    private const int TickIntervalMs = 100;
    private const int WarningThresholdSeconds = 5;

    /// <summary>
    /// Passed as the insert-after handle to SetWindowPos, -1 places the window in the topmost
    /// z-order band.
    /// </summary>
    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private static readonly Color Backdrop = Color.FromArgb(22, 27, 34);
    private static readonly Color Amber = Color.FromArgb(240, 160, 30);
    private static readonly Color AmberWarning = Color.FromArgb(220, 130, 40);
    private static readonly Color SubText = Color.FromArgb(140, 155, 165);
    private static readonly Color Separator = Color.FromArgb(40, 48, 56);
    private static readonly Color ForceStopBack = Color.FromArgb(40, 22, 22);
    private static readonly Color ForceStopText = Color.FromArgb(220, 80, 80);
    private static readonly Color ForceStopBorder = Color.FromArgb(90, 40, 40);
    private static readonly Color DoneBack = Color.FromArgb(22, 44, 30);
    private static readonly Color DoneText = Color.FromArgb(60, 200, 120);
    private static readonly Color DoneBorder = Color.FromArgb(40, 90, 50);

    private readonly ILogger<NorvevoFlipOverlay> _logger;
    private readonly System.Windows.Forms.Timer _countdownTimer;
    private readonly Label _countdownLabel;
    /// <summary>
    /// Clamped to at least 1 in the constructor and used to seed _secondsLeft.
    /// </summary>
    private readonly int _initialSeconds;
    /// <summary>
    /// Decremented once per accumulated second, clamped to 0 at timeout, and exposed through
    /// SecondsRemaining.
    /// </summary>
    private int _secondsLeft;
    /// <summary>
    /// Milliseconds collected since the last visible decrement; reset to 0 every time it reaches
    /// 1000.
    /// </summary>
    private int _tickAccumMs;
    /// <summary>
    /// Together with _singleSidedRaised, keeps each event to one raise even when a button click and
    /// an external call both reach the same method.
    /// </summary>
    private bool _cancelRaised;
    private bool _singleSidedRaised;
    /// <summary>
    /// Set only on the zero-reached path of the tick handler and read through TimedOutForTesting.
    /// </summary>
    private bool _timedOut;

    /// <summary>
    /// Raised by RaiseCancelOnce, either from the Force Stop button or from an external caller.
    /// </summary>
    public event EventHandler? CancelRequested;

    /// <summary>Operator clicked "Scan Finished (1-sided ID)": the ID has no second side to capture.</summary>
    public event EventHandler? SingleSidedConfirmed;

    /// <summary>
    /// Fires when the countdown reaches zero without an operator choice. The form closes itself
    /// via <see cref="CloseSafely"/> right after this is raised — subscribers must NOT attempt to
    /// close it.
    /// </summary>
    public event EventHandler? CountdownElapsed;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    /// <summary>
    /// OnShown combines these flags so that SetWindowPos changes only the z-order and visibility,
    /// never position or size.
    /// </summary>
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_SHOWWINDOW = 0x0040;

    public NorvevoFlipOverlay(
        ILogger<NorvevoFlipOverlay> logger,
        Microsoft.Extensions.Options.IOptions<QuaroTro.Bridge.Edge.Core.Configuration.UiOptions> uiOptions)
    {
        // A null logger throws. A null options object or a null Value falls back to a default
        // UiOptions.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Countdown budget comes from UiOptions.NorvevoFlipTimeoutSeconds.
        QuaroTro.Bridge.Edge.Core.Configuration.UiOptions ui =
            (uiOptions ?? Microsoft.Extensions.Options.Options.Create(new QuaroTro.Bridge.Edge.Core.Configuration.UiOptions())).Value
            ?? new QuaroTro.Bridge.Edge.Core.Configuration.UiOptions();
        // A configured value of 0 or -5 becomes 1, so the first full second after Shown already
        // reaches zero and times out.
        _initialSeconds = Math.Max(1, ui.NorvevoFlipTimeoutSeconds);
        _secondsLeft = _initialSeconds;

        Text = "Turn ID Over";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Width = DialogWidth;
        Height = DialogHeight;
        BackColor = Backdrop;
        ForeColor = Color.White;
        ShowInTaskbar = false;
        TopMost = true;
        Font = new Font("Segoe UI", 9.5f);
        DoubleBuffered = true;

        // Amber accent bar — 5px left edge
        Controls.Add(new Panel { Location = new Point(0, 0), Size = new Size(5, DialogHeight), BackColor = Amber });

        // ↺ glyph + title
        Controls.Add(new Label
        {
            Text = "↺",
            Location = new Point(14, 10),
            Size = new Size(32, 32),
            Font = new Font("Segoe UI", 16, FontStyle.Bold),
            ForeColor = Amber,
            TextAlign = ContentAlignment.MiddleCenter
        });

        Controls.Add(new Label
        {
            Text = "Side 1 Scanned — Turn ID Over",
            Location = new Point(54, 10),
            Size = new Size(300, 22),
            Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft
        });

        // Starts as the full budget, for example "20s" for 20 seconds, and is rewritten only on
        // whole-second ticks.
        _countdownLabel = new Label
        {
            Text = $"{_secondsLeft}s",
            Location = new Point(380, 10),
            Size = new Size(88, 22),
            Font = new Font("Segoe UI", 9, FontStyle.Regular),
            ForeColor = SubText,
            TextAlign = ContentAlignment.MiddleRight
        };
        Controls.Add(_countdownLabel);

        Controls.Add(new Label
        {
            Text = "Place the other side face-down on the scanner.",
            Location = new Point(54, 37),
            Size = new Size(415, 16),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
            ForeColor = SubText,
            TextAlign = ContentAlignment.TopLeft
        });

        // Separator line
        Controls.Add(new Panel { Location = new Point(5, 62), Size = new Size(475, 1), BackColor = Separator });

        // "Scan Finished (1-sided ID)" — only the operator affirms the other side is blank
        Button scanFinished = new Button
        {
            Text = "✓  Scan Finished  (1-sided ID)",
            Location = new Point(54, 73),
            Size = new Size(210, 24),
            FlatStyle = FlatStyle.Flat,
            BackColor = DoneBack,
            ForeColor = DoneText,
            Font = new Font("Segoe UI", 8f, FontStyle.Regular),
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand,
            TabStop = false
        };
        scanFinished.FlatAppearance.BorderColor = DoneBorder;
        scanFinished.FlatAppearance.BorderSize = 1;
        scanFinished.FlatAppearance.MouseOverBackColor = Color.FromArgb(28, 60, 38);
        scanFinished.FlatAppearance.MouseDownBackColor = Color.FromArgb(16, 40, 22);
        scanFinished.Click += OnSingleSidedClicked;
        Controls.Add(scanFinished);

        // "Force Stop" — red-tinted ghost button
        Button forceStop = new Button
        {
            Text = "✕  Force Stop",
            Location = new Point(274, 73),
            Size = new Size(130, 24),
            FlatStyle = FlatStyle.Flat,
            BackColor = ForceStopBack,
            ForeColor = ForceStopText,
            Font = new Font("Segoe UI", 8f, FontStyle.Regular),
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand,
            TabStop = false
        };
        forceStop.FlatAppearance.BorderColor = ForceStopBorder;
        forceStop.FlatAppearance.BorderSize = 1;
        forceStop.FlatAppearance.MouseOverBackColor = Color.FromArgb(60, 30, 30);
        forceStop.FlatAppearance.MouseDownBackColor = Color.FromArgb(80, 20, 20);
        forceStop.Click += OnForceStopClicked;
        Controls.Add(forceStop);

        // Created stopped; OnShown starts it, so no time elapses before the operator can see the
        // prompt.
        _countdownTimer = new System.Windows.Forms.Timer { Interval = TickIntervalMs };
        _countdownTimer.Tick += OnCountdownTick;

        Shown += OnShown;
        FormClosed += OnFormClosed;
    }

    /// <summary>
    /// False before Shown and after any choice, timeout or close, because each of those paths stops
    /// the timer.
    /// </summary>
    public bool IsCountingDown => _countdownTimer.Enabled;

    public int SecondsRemaining => _secondsLeft;

    /// <summary>
    /// Returns silently once the form is disposed. A call from another thread posts CloseSafely to
    /// the UI thread without waiting for it. Errors raised while marshalling or closing are logged.
    /// </summary>
    public void CloseFromAnyThread()
    {
        if (IsDisposed)
        {
            return;
        }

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
            _logger.LogWarning(ex, "NorvevoFlipOverlay CloseFromAnyThread failed");
        }
    }

    /// <summary>
    /// The flag is set before subscribers run, so a re-entrant call from a handler returns at once.
    /// This method stops the countdown but leaves closing to the caller.
    /// </summary>
    public void RaiseCancelOnce()
    {
        if (_cancelRaised)
        {
            return;
        }

        _cancelRaised = true;
        _countdownTimer.Stop();
        try
        {
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NorvevoFlipOverlay CancelRequested subscriber threw");
        }
    }

    /// <summary>
    /// Follows the same once-only, stop-then-raise order as RaiseCancelOnce, and it does not close
    /// the form either.
    /// </summary>
    public void RaiseSingleSidedOnce()
    {
        if (_singleSidedRaised)
        {
            return;
        }

        _singleSidedRaised = true;
        _countdownTimer.Stop();
        try
        {
            SingleSidedConfirmed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NorvevoFlipOverlay SingleSidedConfirmed subscriber threw");
        }
    }

    /// <summary>
    /// On the disposing path the timer is stopped, unhooked and disposed first, so a queued tick
    /// cannot reach a disposed form.
    /// </summary>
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
                _logger.LogWarning(ex, "NorvevoFlipOverlay countdown timer dispose failed");
            }
        }

        base.Dispose(disposing);
    }

    private void OnShown(object? sender, EventArgs e)
    {
        ScreenFit.Apply(this, 0.9f);
        try
        {
            // Topmost is asserted again here, after the handle exists and the window is visible. A
            // failure is only logged, and the countdown still starts.
            SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NorvevoFlipOverlay SetWindowPos(HWND_TOPMOST) failed");
        }

        _countdownTimer.Start();
    }

    private void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        try
        {
            // Stopping here covers closes that bypass the Raise…Once methods, such as
            // CloseFromAnyThread.
            _countdownTimer.Stop();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NorvevoFlipOverlay FormClosed stop failed");
        }
    }

    private void OnCountdownTick(object? sender, EventArgs e)
    {
        // 100 ms timer ticks accumulate to wall-clock 1 s before updating the visible label;
        // the label turns amber once the warning threshold is reached.
        try
        {
            _tickAccumMs += TickIntervalMs;
            if (_tickAccumMs < 1000)
            {
                return;
            }

            // With the 100 ms interval, ten ticks make one decrement. For example, from 7 the
            // label reads "5s" after two seconds and turns amber.
            _tickAccumMs = 0;
            _secondsLeft--;
            // Reaching 1 → 0 stops the timer before the event, so no further tick can raise
            // CountdownElapsed a second time.
            if (_secondsLeft <= 0)
            {
                _secondsLeft = 0;
                _countdownTimer.Stop();
                // On countdown completion, emit timeout and close so the operator does not
                // have to close the overlay.
                _timedOut = true;
                try
                {
                    // The event is raised while the form is still open, and the close follows
                    // immediately after it.
                    CountdownElapsed?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "NorvevoFlipOverlay CountdownElapsed subscriber threw");
                }

                CloseSafely();
                return;
            }

            _countdownLabel.Text = $"{_secondsLeft}s";
            // Nothing resets the colour, so once it turns amber at 5 seconds it stays amber for
            // the rest of the countdown.
            if (_secondsLeft <= WarningThresholdSeconds)
            {
                _countdownLabel.ForeColor = AmberWarning;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NorvevoFlipOverlay countdown tick failed");
        }
    }

    private void OnSingleSidedClicked(object? sender, EventArgs e)
    {
        // The remaining seconds are logged before the event, and the form closes only after
        // subscribers have run.
        _logger.LogInformation("NorvevoFlipOverlay single-sided confirmed at {SecondsLeft}s remaining", _secondsLeft);
        RaiseSingleSidedOnce();
        CloseSafely();
    }

    private void OnForceStopClicked(object? sender, EventArgs e)
    {
        _logger.LogInformation("NorvevoFlipOverlay Force Stop clicked at {SecondsLeft}s remaining", _secondsLeft);
        RaiseCancelOnce();
        CloseSafely();
    }

    /// <summary>
    /// Shared close path for the tick, both buttons and CloseFromAnyThread. It skips disposed forms
    /// and logs exceptions thrown by Close.
    /// </summary>
    private void CloseSafely()
    {
        try
        {
            if (!IsDisposed)
            {
                Close();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NorvevoFlipOverlay Close failed");
        }
    }

    internal bool TimedOutForTesting => _timedOut;
}
