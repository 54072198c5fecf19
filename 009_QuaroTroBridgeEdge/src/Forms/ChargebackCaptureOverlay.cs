/*
 * Shows a small topmost card that walks the customer through a two-step scan, first the ID and
 * then the card, while a per-second countdown ends the capture if nothing finishes in time.
 * Callers on any thread drive it through the Report methods. These marshal onto the UI thread via
 * RunOnUi and update the step, labels, progress bar and Cancel button together. The form reports
 * back through CancelRequested and TimeoutElapsed, which share the _cancelRaised and
 * _timeoutRaised latches, so only the first of the two is ever raised. Cancel clicks, Escape,
 * window closes and timer expiry all converge on those latches and on CloseSafely, and the
 * countdown starts only once the form is shown.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>
/// Topmost in-app instruction overlay for the web-side "Start Chargeback
/// Documentation" capture flow (spec 04 §19 Q6 Option B, RULE-29.5).
///
/// The customer MUST see on-screen instructions telling them what to do
/// (feed the ID first, then the card) and SHOW that the scanner is reading.
/// The installed service can't pop UI across session 0 in edge/kiosk
/// deployments (spec 02 §5.4), so this overlay lives in the foreground
/// session process.
///
/// Lifecycle (driven via the IChargebackCaptureUi contract):
///   1. Open from the UI thread when chargeback.start arrives.
///   2. Step 1 ("Feed the ID") — Cancel enabled, timeout starts.
///   3. ID captured → step 2 ("Feed the credit card"). Cancel enabled.
///   4. Card scanned + processing → progress bar + Cancel disabled.
///   5. Completed → close (best-effort).
///   6. Failed → text + close button swap; user dismisses manually.
///
/// Threading model: all UI mutations dispatch via InvokeRequired/
/// BeginInvoke. The countdown timer uses System.Windows.Forms.Timer
/// (UI-thread tick).
/// </summary>
public sealed class ChargebackCaptureOverlay : Form, IChargebackCaptureUi
{
    // SetWindowPos hwnd flags. Re-asserted after Show() because Windows
    // silently demotes hwnds opened from a non-foreground thread.
    private static readonly IntPtr HWND_TOPMOST = new(-1);
    /// <summary>
    /// These flag bits are passed together to SetWindowPos. With NOMOVE and NOSIZE set, the zero
    /// position and size arguments in OnShown are ignored, so only the z-order changes.
    /// </summary>
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_SHOWWINDOW = 0x0040;

    /// <summary>
    /// Fixed card size in pixels, from which the Cancel button position below is derived.
    /// </summary>
    private const int DialogWidth = 480;
    private const int DialogHeight = 240;
    private const int TickIntervalMs = 1000;
    /// <summary>
    /// Bounds used by the constructor's clamp: a configured 10 runs as 30 seconds, and 600 runs as
    /// 300.
    /// </summary>
    private const int MinTimeoutSeconds = 30;
    private const int MaxTimeoutSeconds = 300;

    private readonly ILogger<ChargebackCaptureOverlay> _logger;
    private readonly Color _cancelBack;
    private readonly Color _cancelHover;
    private readonly Color _cancelDisabled;
    private readonly System.Windows.Forms.Timer _timeoutTimer;
    private readonly Label _iconLabel;
    private readonly Label _mainLabel;
    private readonly Label _stepLabel;
    private readonly ProgressBar _progressBar;
    private readonly Button _cancelButton;
    private readonly int _timeoutSeconds;
    /// <summary>
    /// Starts at _timeoutSeconds and drops by one per timer tick; reaching zero triggers the
    /// timeout path.
    /// </summary>
    private int _secondsLeft;
    /// <summary>
    /// Decides which close paths count as a cancel. OnFormClosing raises CancelRequested only when
    /// this is not Processing, Completed or Failed, and OnCancelClicked skips raising it only in
    /// Failed.
    /// </summary>
    private ChargebackCaptureStep _step = ChargebackCaptureStep.WaitingForId;
    /// <summary>
    /// One-shot latches. Each Raise method checks both, so once either is set, neither event fires
    /// again.
    /// </summary>
    private bool _cancelRaised;
    private bool _timeoutRaised;
    /// <summary>
    /// Records what the Report methods asked of the progress bar, because the bar's own Visible
    /// reads false while the form is not shown; tests read this field instead.
    /// </summary>
    private bool _progressIntendedVisible;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        IntPtr hWnd,
        IntPtr hWndInsertAfter,
        int X,
        int Y,
        int cx,
        int cy,
        uint uFlags);

    /// <summary>User clicked Cancel before a successful capture.</summary>
    public event System.EventHandler? CancelRequested;

    /// <summary>Capture window elapsed without a successful end-to-end capture.</summary>
    public event System.EventHandler? TimeoutElapsed;

    public ChargebackCaptureOverlay(
        ILogger<ChargebackCaptureOverlay> logger,
        IOptions<UiOptions> uiOptions,
        IThemeProvider theme)
    {
        // A null logger or theme throws here, but a null uiOptions, or a null Value, falls back to
        // a default UiOptions below.
        _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
        System.ArgumentNullException.ThrowIfNull(theme);
        ThemeColors t = theme.Colors;
        _cancelBack = t.Surface;
        // Hover colour is the surface lightened by 15 percent; the disabled colour is the page
        // background, so the button recedes while processing.
        _cancelHover = System.Windows.Forms.ControlPaint.Light(t.Surface, 0.15f);
        _cancelDisabled = t.Background;
        UiOptions ui = uiOptions?.Value ?? new UiOptions();
        // ChargebackCaptureTimeoutSeconds clamped to [30, 300] per spec 04 §19 Q4.
        _timeoutSeconds = System.Math.Clamp(ui.ChargebackCaptureTimeoutSeconds, MinTimeoutSeconds, MaxTimeoutSeconds);
        // The countdown starts full but only begins ticking in OnShown.
        _secondsLeft = _timeoutSeconds;

        Size = new System.Drawing.Size(DialogWidth, DialogHeight);
        ThemedDialogChrome.ApplyBorderlessCard(this, theme, "Chargeback Documentation");
        DoubleBuffered = true;

        _iconLabel = new Label
        {
            Text = "CB",
            Font = new System.Drawing.Font(theme.FontFamily, theme.FontSizeTitle, System.Drawing.FontStyle.Bold),
            AutoSize = false,
            Size = new System.Drawing.Size(52, 52),
            Location = new System.Drawing.Point(16, 18),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = t.AlertExpired,
            BackColor = System.Drawing.Color.Transparent,
        };
        Controls.Add(_iconLabel);

        _mainLabel = new Label
        {
            Text = "Feed the ID into the scanner slot",
            Font = new System.Drawing.Font(theme.FontFamily, theme.FontSizeNormal, System.Drawing.FontStyle.Bold),
            ForeColor = t.TextPrimary,
            AutoSize = false,
            AutoEllipsis = false,
            Size = new System.Drawing.Size(384, 60),
            Location = new System.Drawing.Point(78, 18),
            BackColor = System.Drawing.Color.Transparent,
        };
        Controls.Add(_mainLabel);

        _stepLabel = new Label
        {
            Text = "Step 1 of 2",
            Font = new System.Drawing.Font(theme.FontFamily, theme.FontSizeSmall),
            ForeColor = t.TextSecondary,
            AutoSize = true,
            Location = new System.Drawing.Point(78, 82),
            BackColor = System.Drawing.Color.Transparent,
        };
        Controls.Add(_stepLabel);

        // Starts hidden and is shown only during processing; the marquee style needs no progress
        // value.
        _progressBar = new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            Size = new System.Drawing.Size(384, 8),
            Location = new System.Drawing.Point(78, 112),
            MarqueeAnimationSpeed = 25,
            Visible = false,
        };
        Controls.Add(_progressBar);

        // Pinned near the bottom-right corner: x = 480 - 100 - 35 = 345 and y = 240 - 34 - 48 =
        // 158.
        _cancelButton = new Button
        {
            Text = "Cancel",
            Size = new System.Drawing.Size(100, 34),
            Location = new System.Drawing.Point(DialogWidth - 100 - 35, DialogHeight - 34 - 48),
            FlatStyle = FlatStyle.Flat,
            BackColor = _cancelBack,
            ForeColor = t.TextPrimary,
            Font = new System.Drawing.Font(theme.FontFamily, theme.FontSizeSmall),
            Cursor = Cursors.Hand,
            TabStop = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };
        _cancelButton.FlatAppearance.BorderSize = 0;
        // Hover recolouring is skipped while the button is disabled, so the disabled background
        // set by ReportProcessing is not overwritten.
        _cancelButton.MouseEnter += (_, _) => { if (_cancelButton.Enabled) _cancelButton.BackColor = _cancelHover; };
        _cancelButton.MouseLeave += (_, _) => { if (_cancelButton.Enabled) _cancelButton.BackColor = _cancelBack; };
        _cancelButton.Click += OnCancelClicked;
        Controls.Add(_cancelButton);

        // No AcceptButton — keyboard Enter must not race the cancel/timeout surface.
        CancelButton = _cancelButton;

        // A Windows Forms timer ticks on the UI thread, so OnTimeoutTick can touch fields and
        // controls without marshalling; it is created stopped.
        _timeoutTimer = new System.Windows.Forms.Timer { Interval = TickIntervalMs };
        _timeoutTimer.Tick += OnTimeoutTick;

        // Shown starts the countdown, FormClosing maps window closes to a cancel, and FormClosed
        // stops the timer.
        Shown += OnShown;
        FormClosed += OnFormClosed;
        FormClosing += OnFormClosing;
    }

    // ----- IChargebackCaptureUi -----

    /// <summary>True while the countdown timer is running.</summary>
    public bool IsCountingDown => _timeoutTimer.Enabled;

    /// <summary>Seconds remaining on the capture window (read-only for diagnostics).</summary>
    public int SecondsRemaining => _secondsLeft;

    /// <summary>Current overlay step (read-only for diagnostics/tests).</summary>
    public ChargebackCaptureStep CurrentStep => _step;

    /// <summary>
    /// Moves to step two, hides the progress bar and restores the button's enabled look; the
    /// countdown keeps running from where it was.
    /// </summary>
    public void ReportIdCaptured()
    {
        // Checked here and again inside the lambda, because a queued BeginInvoke can run after the
        // form has been disposed.
        if (IsDisposed) return;
        RunOnUi(() =>
        {
            if (IsDisposed) return;
            _step = ChargebackCaptureStep.WaitingForCard;
            _mainLabel.Text = "Now feed the credit card into the scanner slot";
            _stepLabel.Text = "Step 2 of 2";
            _progressIntendedVisible = false;
            _progressBar.Visible = false;
            _cancelButton.Enabled = true;
            _cancelButton.BackColor = _cancelBack;
        });
    }

    /// <summary>
    /// Enters processing: shows the marquee, disables Cancel and stops the countdown, so no timeout
    /// can fire while the capture is saving. A null or blank message falls back to the default
    /// text.
    /// </summary>
    public void ReportProcessing(string message = null)
    {
        if (IsDisposed) return;
        RunOnUi(() =>
        {
            if (IsDisposed) return;
            _step = ChargebackCaptureStep.Processing;
            _mainLabel.Text = string.IsNullOrWhiteSpace(message) ? "Processing — please wait…" : message;
            _stepLabel.Text = "Capturing webcam & saving";
            _progressIntendedVisible = true;
            _progressBar.Visible = true;
            _cancelButton.Enabled = false;
            _cancelButton.BackColor = _cancelDisabled;
            _timeoutTimer.Stop();
        });
    }

    public void ReportCompleted()
    {
        // Best-effort close.
        if (IsDisposed) return;
        RunOnUi(() =>
        {
            if (IsDisposed) return;
            // The step is set to Completed before closing, so OnFormClosing lets the close through
            // without raising CancelRequested.
            _step = ChargebackCaptureStep.Completed;
            _timeoutTimer.Stop();
            CloseSafely();
        });
    }

    /// <summary>
    /// Keeps the form open with the reason shown and the button relabelled Close. The countdown
    /// stops, and a click in this step closes without raising either event.
    /// </summary>
    public void ReportFailed(string reason)
    {
        if (IsDisposed) return;
        RunOnUi(() =>
        {
            if (IsDisposed) return;
            _step = ChargebackCaptureStep.Failed;
            _mainLabel.Text = string.IsNullOrWhiteSpace(reason)
                ? "Chargeback capture failed."
                : reason;
            _stepLabel.Text = "Press Cancel to dismiss";
            _progressIntendedVisible = false;
            _progressBar.Visible = false;
            _cancelButton.Enabled = true;
            _cancelButton.BackColor = _cancelBack;
            _cancelButton.Text = "Close";
            _timeoutTimer.Stop();
        });
    }

    /// <summary>
    /// Closes without changing the step. If the capture was still waiting for the ID or card,
    /// OnFormClosing therefore raises CancelRequested unless an event is already latched.
    /// </summary>
    public void CloseFromAnyThread()
    {
        if (IsDisposed) return;
        try
        {
            if (InvokeRequired)
            {
                BeginInvoke(new System.Action(CloseSafely));
            }
            else
            {
                CloseSafely();
            }
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "ChargebackCaptureOverlay CloseFromAnyThread failed");
        }
    }

    /// <summary>Raise <see cref="CancelRequested"/> at most once; used by Cancel click, Escape, and Alt+F4.</summary>
    public void RaiseCancelOnce()
    {
        // Returns early once either latch is set, so a second cancel, or a cancel after a timeout,
        // is dropped.
        if (_cancelRaised || _timeoutRaised) return;
        _cancelRaised = true;
        // Stopping the timer here keeps a later tick from reaching the timeout path.
        _timeoutTimer.Stop();
        try
        {
            // Subscriber exceptions are logged rather than propagated, so the close that usually
            // follows still runs.
            CancelRequested?.Invoke(this, System.EventArgs.Empty);
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "ChargebackCaptureOverlay CancelRequested subscriber threw");
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                // Stops, unhooks and disposes the timer before the base form disposes, so no tick
                // lands on a disposed form.
                _timeoutTimer.Stop();
                _timeoutTimer.Tick -= OnTimeoutTick;
                _timeoutTimer.Dispose();
            }
            catch (System.Exception ex)
            {
                _logger.LogWarning(ex, "ChargebackCaptureOverlay timeout timer dispose failed");
            }
        }
        base.Dispose(disposing);
    }

    private void OnShown(object? sender, System.EventArgs e)
    {
        ScreenFit.Apply(this, 0.9f);
        try
        {
            // Re-applies topmost z-order and shows the window, then tries to take focus; a failure
            // here is only logged.
            SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
            Activate();
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "ChargebackCaptureOverlay SetWindowPos(HWND_TOPMOST) failed");
        }
        // Sits outside the try, so a failed topmost call does not keep the countdown from
        // starting.
        _timeoutTimer.Start();
    }

    private void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        try
        {
            _timeoutTimer.Stop();
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "ChargebackCaptureOverlay FormClosed stop failed");
        }
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Treat Alt+F4 / system-menu Close as Cancel unless we've already
        // reached processing, completed or failed.
        if (_step == ChargebackCaptureStep.Processing ||
            _step == ChargebackCaptureStep.Completed ||
            _step == ChargebackCaptureStep.Failed)
        {
            // Already in a terminal/in-flight state; let the close proceed.
            return;
        }
        if (!_cancelRaised && !_timeoutRaised)
        {
            RaiseCancelOnce();
        }
    }

    /// <summary>
    /// Reached both by a mouse click and by Escape, since this button is the form's CancelButton.
    /// </summary>
    private void OnCancelClicked(object? sender, System.EventArgs e)
    {
        _logger.LogInformation("ChargebackCaptureOverlay Cancel clicked at step {Step}", _step);
        if (_step == ChargebackCaptureStep.Failed)
        {
            // In failed state the button is the user's manual dismiss, so
            // just close without raising CancelRequested.
            CloseSafely();
            return;
        }
        // Raises before closing. The close re-enters OnFormClosing, finds _cancelRaised set and
        // raises nothing more.
        RaiseCancelOnce();
        CloseSafely();
    }

    private void OnTimeoutTick(object? sender, System.EventArgs e)
    {
        try
        {
            // With a 30 second timeout, the thirtieth tick brings this to 0; resetting to 0 keeps
            // SecondsRemaining from going negative.
            _secondsLeft--;
            if (_secondsLeft <= 0)
            {
                _secondsLeft = 0;
                _timeoutTimer.Stop();
                _logger.LogWarning("ChargebackCaptureOverlay timed out after {Seconds}s at step {Step}",
                    _timeoutSeconds, _step);
                // Raised before closing, so OnFormClosing sees _timeoutRaised and does not also
                // raise CancelRequested.
                RaiseTimeoutOnce();
                CloseSafely();
            }
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "ChargebackCaptureOverlay timeout tick failed");
        }
    }

    private void RaiseTimeoutOnce()
    {
        // Mirrors RaiseCancelOnce: skipped if a cancel or an earlier timeout already latched.
        if (_timeoutRaised || _cancelRaised) return;
        _timeoutRaised = true;
        try
        {
            TimeoutElapsed?.Invoke(this, System.EventArgs.Empty);
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "ChargebackCaptureOverlay TimeoutElapsed subscriber threw");
        }
    }

    private void CloseSafely()
    {
        try
        {
            // Close raises FormClosing, so callers set the step or a latch beforehand to decide
            // whether a cancel gets reported.
            if (!IsDisposed) Close();
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "ChargebackCaptureOverlay Close failed");
        }
    }

    /// <summary>
    /// From another thread the action is queued and this returns at once; on the UI thread it runs
    /// synchronously. Marshalling errors are logged, and that update is dropped.
    /// </summary>
    private void RunOnUi(System.Action action)
    {
        try
        {
            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "ChargebackCaptureOverlay UI marshalling failed");
        }
    }

    // ----- Test surface -----
    // Internal seams so tests can drive timer / cancel without showing UI.
    internal ChargebackCaptureStep StepForTesting => _step;
    internal string MainTextForTesting => _mainLabel.Text;
    internal string StepTextForTesting => _stepLabel.Text;
    /// <summary>
    /// Returns the intended visibility, not the control's Visible property.
    /// </summary>
    internal bool ProgressVisibleForTesting => _progressIntendedVisible;
    internal bool CancelEnabledForTesting => _cancelButton.Enabled;
    internal string CancelLabelForTesting => _cancelButton.Text;
    internal int TimeoutSecondsForTesting => _timeoutSeconds;
    internal bool CancelRaisedForTesting => _cancelRaised;
    internal bool TimeoutRaisedForTesting => _timeoutRaised;

    /// <summary>
    /// Runs one tick directly, so tests need neither a running timer nor a shown form.
    /// </summary>
    internal void TickOneSecondForTesting()
    {
        OnTimeoutTick(this, System.EventArgs.Empty);
    }

    internal void FastForwardToTimeoutForTesting()
    {
        // Ticks until the count reaches zero or either event is latched. With a 30 second timeout
        // and no cancel, that is 30 ticks ending in TimeoutElapsed.
        while (_secondsLeft > 0 && !_timeoutRaised && !_cancelRaised)
        {
            OnTimeoutTick(this, System.EventArgs.Empty);
        }
    }
}
