using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Infrastructure;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>
/// Lightweight always-on-top borderless window shown while a scan is in progress.
/// Visual: 420x118 dark backdrop (22,27,34) with 5px green left accent strip,
/// animated spinner glyph + "Scanning ID..." headline, 8.5pt secondary subtitle,
/// marquee progress bar (replaced with determinate-full when reduceMotion=true),
/// thin separator, and an inline "Force Stop & Reset" outline button at the bottom.
///
/// Behavior contract:
///   - Clicking "Force Stop" raises <see cref="CancelRequested"/> exactly once
///     and closes the window.
///   - Auto-stops after the configured scan progress timeout via the internal
///     timer: raises <see cref="CancelRequested"/> and closes the window.
/// </summary>
public sealed class ScanProgressForm : Form
{
    /// <summary>
    /// Fired once when the operator clicks Force Stop or the auto-stop
    /// timeout elapses.
    /// </summary>
    public event EventHandler? CancelRequested;

    /// <summary>
    /// NOMOVE and NOSIZE make SetWindowPos ignore the zero X, Y, cx and cy passed with them, so
    /// only the z-order changes. SHOWWINDOW also makes the window visible.
    /// </summary>
    private const uint SWP_NOMOVE = 0x0002u;
    private const uint SWP_NOSIZE = 0x0001u;
    private const uint SWP_SHOWWINDOW = 0x0040u;

    /// <summary>
    /// The Win32 hWndInsertAfter value -1 places the window above all non-topmost windows.
    /// </summary>
    private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

    // Visual tokens.
    private static readonly Color Backdrop = Color.FromArgb(0x16, 0x1B, 0x22);
    private static readonly Color Accent = Color.FromArgb(0x3C, 0xC8, 0x78);
    private static readonly Color Separator = Color.FromArgb(0x28, 0x30, 0x38);
    private static readonly Color SubText = Color.FromArgb(0x8C, 0x9B, 0xA5);
    private static readonly Color ForceStopBack = Color.FromArgb(0x28, 0x16, 0x16);
    private static readonly Color ForceStopText = Color.FromArgb(0xDC, 0x50, 0x50);
    private static readonly Color ForceStopBorder = Color.FromArgb(0x5A, 0x28, 0x28);

    /// <summary>
    /// Every child control below is placed at fixed pixel coordinates that assume this 420x118
    /// size.
    /// </summary>
    private const int DialogWidth = 420;
    private const int DialogHeight = 118;
    /// <summary>
    /// This also sets the unit of the auto-stop budget, because each timer tick counts as 200 ms.
    /// </summary>
    private const int AnimationIntervalMs = 200;

    /// <summary>
    /// There is one frame per tick, so a full spinner turn takes 4 x 200 = 800 ms.
    /// </summary>
    private static readonly string[] SpinFrames = new[] { "/", "—", "\\", "|" };

    private readonly ILogger<ScanProgressForm> _logger;
    private readonly bool _reduceMotion;

    // Controls.
    private readonly Label _headlineLabel;
    private readonly Label _spinLabel;
    private readonly ProgressBar _progress;
    private readonly System.Windows.Forms.Timer _animationTimer;

    // Animation state.
    private int _spinIdx;
    private int _dotCount;
    /// <summary>
    /// This counts ticks since the timer started and is compared against _autoStopTicks.
    /// </summary>
    private int _tickCount;
    private readonly int _autoStopTicks;
    /// <summary>
    /// The flag is never reset, so one form instance raises CancelRequested at most once.
    /// </summary>
    private bool _cancelRaised;

    public ScanProgressForm(ILogger<ScanProgressForm> logger, IOptions<UiOptions> uiOptions)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // A null options wrapper falls back to the UiOptions defaults.
        var ui = uiOptions?.Value ?? new UiOptions();
        _reduceMotion = ui.ReduceMotion;
        // Zero or negative seconds are clamped to 1 (5 ticks). For example, a 30 s timeout gives
        // 30 * 1000 / 200 = 150 ticks. Whole seconds divide evenly by 200 ms, so no rounding
        // occurs.
        _autoStopTicks = Math.Max(1, ui.ScanProgressTimeoutSeconds) * 1000 / AnimationIntervalMs;

        Text = "Scanning";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Width = DialogWidth;
        Height = DialogHeight;
        BackColor = Backdrop;
        ForeColor = Color.White;
        ShowInTaskbar = false;
        TopMost = true;
        Font = new Font("Segoe UI", 9.5f);
        KeyPreview = true;
        DoubleBuffered = true;

        // 5px green accent strip on the left edge (no separate UserControl).
        var leftStrip = new Panel
        {
            Location = new Point(0, 0),
            Size = new Size(5, DialogHeight),
            BackColor = Accent,
        };
        Controls.Add(leftStrip);

        // Spin glyph in a 28x28 well starting at x=16.
        _spinLabel = new Label
        {
            Text = SpinFrames[0],
            Location = new Point(16, 14),
            Size = new Size(28, 28),
            Font = new Font("Courier New", 14f, FontStyle.Bold),
            ForeColor = Accent,
            TextAlign = ContentAlignment.MiddleCenter,
        };
        Controls.Add(_spinLabel);

        // Headline label, 10.5pt semibold, x=52 to leave space between spinner.
        _headlineLabel = new Label
        {
            Text = "Scanning ID",
            Location = new Point(52, 10),
            Size = new Size(355, 22),
            Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        Controls.Add(_headlineLabel);

        // Sub-label, 8.5pt secondary.
        var subLabel = new Label
        {
            Text = "Reading document...",
            Location = new Point(52, 36),
            Size = new Size(355, 18),
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = SubText,
            TextAlign = ContentAlignment.TopLeft,
        };
        Controls.Add(subLabel);

        // Progress bar starting at x=52 to clear the accent strip + spinner well.
        _progress = new ProgressBar
        {
            Style = _reduceMotion ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = _reduceMotion ? 0 : 20,
            Location = new Point(52, 62),
            Size = new Size(355, 7),
            BackColor = Separator,
            ForeColor = Accent,
        };
        // A full determinate bar stands in for the marquee, so the bar is visible without any
        // movement.
        if (_reduceMotion)
        {
            _progress.Minimum = 0;
            _progress.Maximum = 100;
            _progress.Value = 100;
        }
        Controls.Add(_progress);

        // Thin separator above the Force Stop button block.
        var sep = new Panel
        {
            Location = new Point(5, 79),
            Size = new Size(DialogWidth - 5, 1),
            BackColor = Separator,
        };
        Controls.Add(sep);

        // Inline destructive button.
        var forceStop = new Button
        {
            Text = "✕  Force Stop & Reset Scanners",
            Location = new Point(52, 88),
            Size = new Size(315, 22),
            FlatStyle = FlatStyle.Flat,
            BackColor = ForceStopBack,
            ForeColor = ForceStopText,
            Font = new Font("Segoe UI", 8f),
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand,
            TabStop = false,
            UseMnemonic = false,
        };
        forceStop.FlatAppearance.BorderColor = ForceStopBorder;
        forceStop.FlatAppearance.BorderSize = 1;
        forceStop.FlatAppearance.MouseOverBackColor = Color.FromArgb(0x3C, 0x1E, 0x1E);
        forceStop.FlatAppearance.MouseDownBackColor = Color.FromArgb(0x50, 0x14, 0x14);
        forceStop.Click += OnForceStopClicked;
        Controls.Add(forceStop);

        // The WinForms timer ticks on the UI thread, so the tick handler updates labels without
        // marshalling.
        _animationTimer = new System.Windows.Forms.Timer { Interval = AnimationIntervalMs };
        _animationTimer.Tick += OnAnimationTick;

        // The timer starts on Shown rather than here, so the auto-stop budget counts from when the
        // window appears.
        Shown += OnShown;
        FormClosed += OnFormClosed;
    }

    /// <summary>
    /// Closes the form from any thread, marshalling to the UI thread when
    /// needed. Does not raise <see cref="CancelRequested"/>.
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
                // BeginInvoke queues the close and returns at once, so the caller does not wait
                // for the window to close.
                BeginInvoke(new Action(CloseSafely));
            }
            else
            {
                CloseSafely();
            }
        }
        catch (Exception ex)
        {
            // Marshalling failures are logged and not rethrown, so callers on other threads never
            // see them.
            _logger.LogWarning(ex, "ScanProgressForm.CloseFromAnyThread failed");
        }
    }

    /// <summary>Test seam: true while the animation timer is running.</summary>
    public bool IsAnimating => _animationTimer.Enabled;

    /// <summary>
    /// Test seam: fire the cancel a single time without a real Force Stop
    /// click. Mirrors the behavior of the button-Click handler so unit
    /// tests can verify the once-only contract.
    /// </summary>
    public void RaiseCancelOnce()
    {
        if (_cancelRaised)
        {
            return;
        }

        // The flag is set before subscribers run, so a re-entrant call from a handler returns
        // early instead of raising again.
        _cancelRaised = true;
        // Stopping the timer first means no later tick can reach the auto-stop branch after a
        // cancel.
        _animationTimer.Stop();
        try
        {
            // A throwing subscriber is logged, so the caller still goes on to close the window.
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ScanProgressForm CancelRequested subscriber threw");
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                _animationTimer.Stop();
                // The handler is detached before disposal so a tick that is already queued cannot
                // run against disposed controls.
                _animationTimer.Tick -= OnAnimationTick;
                _animationTimer.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ScanProgressForm animation timer dispose failed");
            }
        }

        base.Dispose(disposing);
    }

    private void OnShown(object? sender, EventArgs e)
    {
        // Clamp the window's outer footprint to the working area. Applied
        // after Show() because the working area query needs a real window
        // handle.
        ScreenFit.Apply(this, 0.90f);

        // Force topmost every time the form is shown so it beats every other
        // topmost window we own.
        try
        {
            // This reasserts topmost z-order without moving or resizing the window.
            SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ScanProgressForm SetWindowPos(HWND_TOPMOST) failed");
        }

        if (_reduceMotion)
        {
            // The timer only counts the auto-stop budget; spinner stays on its
            // first frame and the bar is a determinate full bar.
            _logger.LogDebug("ScanProgressForm shown with ReduceMotion=true; animations skipped");
        }

        _animationTimer.Start();
    }

    private void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        try
        {
            _animationTimer.Stop();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ScanProgressForm FormClosed stop failed");
        }
    }

    private void OnAnimationTick(object? sender, EventArgs e)
    {
        try
        {
            if (!_reduceMotion)
            {
                // The modulo keeps the index within 0..3.
                _spinIdx = (_spinIdx + 1) % SpinFrames.Length;
                _spinLabel.Text = SpinFrames[_spinIdx];

                // The headline cycles through "Scanning ID", then one, two and three dots, and back
                // again.
                _dotCount = (_dotCount + 1) % 4;
                _headlineLabel.Text = "Scanning ID" + new string('.', _dotCount);
            }

            // Auto-stop budget — protects against the path where the reader
            // never produces a card. After the configured timeout, raise the
            // cancel path and close the window.
            _tickCount++;
            // The >= comparison still stops the dialog if the count passes the budget without
            // landing on it exactly.
            if (_tickCount >= _autoStopTicks)
            {
                _logger.LogInformation(
                    "ScanProgressForm auto-stop fired after {Seconds}s — no EV_BC_RDY received",
                    _tickCount * AnimationIntervalMs / 1000);
                // Cancel is raised before closing, so subscribers run while the form is still
                // open.
                RaiseCancelOnce();
                CloseFromAnyThread();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ScanProgressForm animation tick failed");
        }
    }

    private void OnForceStopClicked(object? sender, EventArgs e)
    {
        _logger.LogInformation("ScanProgressForm Force Stop clicked at tick {Tick}", _tickCount);
        // This is the same order as auto-stop. If cancel was already raised, the flag turns this
        // into a close only.
        RaiseCancelOnce();
        CloseFromAnyThread();
    }

    private void CloseSafely()
    {
        try
        {
            // This is checked again because a queued BeginInvoke may run after the form was
            // disposed.
            if (!IsDisposed)
            {
                Close();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ScanProgressForm Close failed");
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(
        IntPtr hWnd,
        IntPtr hWndInsertAfter,
        int X,
        int Y,
        int cx,
        int cy,
        uint uFlags);
}
