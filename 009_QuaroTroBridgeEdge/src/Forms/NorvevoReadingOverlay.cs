/*
 * Shows a fixed-size, borderless, topmost window while an ID is being read. It has a spinner
 * glyph, a headline whose trailing dots animate, a progress bar and a force-stop button. A
 * WinForms timer started in the Shown handler advances the spinner and the dots every 200 ms,
 * unless reduce-motion is on, in which case the bar is drawn as a static full bar and the timer is
 * never started. Clicking force-stop calls RaiseCancelOnce, which stops the timer and raises
 * CancelRequested at most once, and then closes the form. Other threads close it through
 * CloseFromAnyThread, and the timer is stopped on FormClosed and disposed in Dispose, with
 * failures logged as warnings instead of thrown.
 */
using System.Runtime.InteropServices;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FontStyle = System.Drawing.FontStyle;

namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>
/// Borderless always-on-top dark overlay shown while an ID is being read. Exposes a
/// "✕ Force Stop &amp; Reset Scanners" button so the operator has an escape hatch if the scan
/// cannot complete.
/// </summary>
public sealed class NorvevoReadingOverlay : Form
{
    /// <summary>
    /// These are the SetWindowPos arguments: an insert-after value of -1 puts the window in the
    /// topmost band, and NOMOVE with NOSIZE keeps its current position and size, so the call only
    /// changes z-order and shows the window.
    /// </summary>
    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_SHOWWINDOW = 0x0040;

    private static readonly Color Backdrop = Color.FromArgb(22, 27, 34);
    private static readonly Color Blue = Color.FromArgb(40, 160, 240);
    private static readonly Color Separator = Color.FromArgb(40, 48, 56);
    private static readonly Color SubText = Color.FromArgb(140, 155, 165);
    private static readonly Color ForceStopBack = Color.FromArgb(40, 22, 22);
    private static readonly Color ForceStopText = Color.FromArgb(220, 80, 80);
    private static readonly Color ForceStopBorder = Color.FromArgb(90, 40, 40);

    private const int DialogWidth = 420;
    private const int DialogHeight = 118;
    private const int AnimationIntervalMs = 200;

    /// <summary>
    /// The four frames are cycled one per tick, so at 200 ms per tick the glyph completes a turn
    /// every 800 ms.
    /// </summary>
    private static readonly string[] SpinFrames = ["/", "—", "\\", "|"];

    private readonly ILogger<NorvevoReadingOverlay> _logger;
    private readonly bool _reduceMotion;
    private readonly Label _headlineLabel;
    private readonly Label _spinLabel;
    private readonly System.Windows.Forms.Timer _animationTimer;
    private int _spinIdx;
    private int _dotCount;
    /// <summary>
    /// Set by the first RaiseCancelOnce call and never reset, so CancelRequested fires at most once
    /// for the life of this overlay.
    /// </summary>
    private bool _cancelRaised;

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    /// <summary>
    /// Fired once when the operator clicks ✕ Force Stop. Subscribers MUST marshal back onto the
    /// overlay UI thread before producing user-visible side effects.
    /// </summary>
    public event EventHandler? CancelRequested;

    public NorvevoReadingOverlay(
        ILogger<NorvevoReadingOverlay> logger,
        IOptions<UiOptions> uiOptions)
    {
        // The logger is required, but a null options wrapper is accepted and falls back to full
        // animation (reduce-motion false).
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _reduceMotion = uiOptions?.Value.ReduceMotion ?? false;

        Text = "Reading ID";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Width = DialogWidth;
        Height = DialogHeight;
        BackColor = Backdrop;
        ForeColor = Color.White;
        ShowInTaskbar = false;
        TopMost = true;
        Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
        DoubleBuffered = true;

        // Blue left edge accent bar (5px wide, full height).
        Controls.Add(new Panel
        {
            Location = new Point(0, 0),
            Size = new Size(5, DialogHeight),
            BackColor = Blue
        });

        // Spinning glyph at top-left.
        _spinLabel = new Label
        {
            Text = SpinFrames[0],
            Location = new Point(16, 14),
            Size = new Size(28, 28),
            Font = new Font("Courier New", 14F, FontStyle.Bold),
            ForeColor = Blue,
            TextAlign = ContentAlignment.MiddleCenter
        };
        Controls.Add(_spinLabel);

        // Bold headline.
        _headlineLabel = new Label
        {
            Text = "Reading ID",
            Location = new Point(52, 10),
            Size = new Size(DialogWidth - 65, 22),
            Font = new Font("Segoe UI Semibold", 10.5F, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft
        };
        Controls.Add(_headlineLabel);

        // Sub-copy.
        Controls.Add(new Label
        {
            Text = "Processing scanned document — please wait...",
            Location = new Point(52, 36),
            Size = new Size(DialogWidth - 65, 18),
            Font = new Font("Segoe UI", 8.5F),
            ForeColor = SubText,
            TextAlign = ContentAlignment.TopLeft
        });

        // Progress bar — Marquee style normally; Continuous static bar with reduce_motion.
        var bar = new ProgressBar
        {
            Style = _reduceMotion ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = _reduceMotion ? 0 : 20,
            Location = new Point(52, 62),
            Size = new Size(DialogWidth - 65, 7),
            BackColor = Separator,
            ForeColor = Blue
        };
        // In reduce-motion mode the Continuous bar is pinned at its maximum so it reads as full
        // without moving.
        if (_reduceMotion)
        {
            bar.Minimum = 0;
            bar.Maximum = 100;
            bar.Value = 100;
        }
        Controls.Add(bar);

        // Top separator.
        Controls.Add(new Panel
        {
            Location = new Point(5, 79),
            Size = new Size(DialogWidth - 5, 1),
            BackColor = Separator
        });

        // ✕ Force Stop & Reset Scanners button.
        var cancelButton = new Button
        {
            Text = "✕  Force Stop & Reset Scanners",
            Location = new Point(52, 88),
            Size = new Size(DialogWidth - 105, 22),
            FlatStyle = FlatStyle.Flat,
            BackColor = ForceStopBack,
            ForeColor = ForceStopText,
            Font = new Font("Segoe UI", 8.0F, FontStyle.Regular),
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand,
            TabStop = false,
            UseMnemonic = false
        };
        cancelButton.FlatAppearance.BorderColor = ForceStopBorder;
        cancelButton.FlatAppearance.BorderSize = 1;
        cancelButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(60, 30, 30);
        cancelButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(80, 20, 20);
        // The click both raises the cancel event and closes the form (see OnForceStopClicked).
        cancelButton.Click += OnForceStopClicked;
        Controls.Add(cancelButton);

        // A WinForms timer raises Tick on the UI thread, so the tick handler can write to the
        // labels without marshalling.
        _animationTimer = new System.Windows.Forms.Timer { Interval = AnimationIntervalMs };
        _animationTimer.Tick += OnAnimationTick;

        // The animation starts only once the form is shown, so IsAnimating is false before Show
        // and after close.
        Shown += OnShown;
        FormClosed += OnFormClosed;
    }

    /// <summary>True while the spinner timer is running.</summary>
    public bool IsAnimating => _animationTimer.Enabled;

    /// <summary>
    /// Cross-thread close entry point. Safe to call from any thread; off the UI thread the close
    /// is marshalled onto the UI thread.
    /// </summary>
    public void CloseFromAnyThread()
    {
        // Does nothing once disposed. Otherwise BeginInvoke queues CloseSafely on the UI thread
        // and returns without waiting, so the form may still be open when this call returns.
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
            _logger.LogWarning(ex, "NorvevoReadingOverlay CloseFromAnyThread failed");
        }
    }

    /// <summary>
    /// Raise <see cref="CancelRequested"/> exactly once. Idempotent: only the first call fires
    /// the event; all subsequent calls are swallowed. Stops the spinner timer before raising
    /// so a slow subscriber observes no further animation ticks. Subscriber exceptions are
    /// caught and logged.
    /// </summary>
    public void RaiseCancelOnce()
    {
        // A second call, for example a button click after a programmatic cancel, returns here
        // without touching the timer or the event.
        if (_cancelRaised) return;
        _cancelRaised = true;
        // The timer is stopped before subscribers run, so no tick can change the labels while a
        // handler is still executing.
        _animationTimer.Stop();
        try
        {
            // Runs on the caller's thread; when reached from the button click that is the UI
            // thread.
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NorvevoReadingOverlay CancelRequested subscriber threw");
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                _animationTimer.Stop();
                // The handler is detached before disposal so a tick already queued cannot reach
                // OnAnimationTick after teardown.
                _animationTimer.Tick -= OnAnimationTick;
                _animationTimer.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "NorvevoReadingOverlay animation timer dispose failed");
            }
        }
        base.Dispose(disposing);
    }

    private void OnShown(object? sender, EventArgs e)
    {
        Infrastructure.ScreenFit.Apply(this, 0.9f);
        try
        {
            // The topmost z-order is reasserted through Win32 once the handle exists; a failure is
            // logged and the overlay still shows.
            SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NorvevoReadingOverlay SetWindowPos(HWND_TOPMOST) failed");
        }

        // In reduce-motion mode the timer stays off, so the spinner keeps its first frame and the
        // headline stays as "Reading ID".
        if (!_reduceMotion)
        {
            _animationTimer.Start();
        }
    }

    private void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        try
        {
            _animationTimer.Stop();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NorvevoReadingOverlay FormClosed stop failed");
        }
    }

    private void OnAnimationTick(object? sender, EventArgs e)
    {
        try
        {
            // Starting from 0, successive ticks give spinner frames 1, 2, 3, 0 and dot counts 1,
            // 2, 3, 0, so the headline reads "Reading ID.", "Reading ID..", "Reading ID...", then
            // "Reading ID" again.
            _spinIdx = (_spinIdx + 1) % SpinFrames.Length;
            _spinLabel.Text = SpinFrames[_spinIdx];

            _dotCount = (_dotCount + 1) % 4;
            _headlineLabel.Text = "Reading ID" + new string('.', _dotCount);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NorvevoReadingOverlay animation tick failed");
        }
    }

    private void OnForceStopClicked(object? sender, EventArgs e)
    {
        _logger.LogInformation("NorvevoReadingOverlay Force Stop clicked");
        // The event is raised before the close, so subscribers run while the form is still open.
        RaiseCancelOnce();
        CloseSafely();
    }

    private void CloseSafely()
    {
        try
        {
            // The IsDisposed check lets this run safely from a queued BeginInvoke that lands after
            // disposal.
            if (!IsDisposed) Close();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NorvevoReadingOverlay Close failed");
        }
    }
}
