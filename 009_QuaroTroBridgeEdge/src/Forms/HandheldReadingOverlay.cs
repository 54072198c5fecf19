/*
 * Shows a borderless, always-on-top "Reading scan" card while a handheld read is running. It
 * offers a cancel button that raises CancelRequested once and then closes the card. The
 * constructor builds every control at fixed pixel positions. OnShown then re-asserts top-most
 * z-order and starts the 200 ms animation timer, whose ticks cycle a spinner glyph and trailing
 * dots. When UiOptions.ReduceMotion is set, the timer never starts and the progress bar is drawn
 * full and static. Closing, cancelling and disposing each stop the timer, so no tick touches
 * labels after teardown.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Infrastructure;

namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>
/// Modeless "Reading scan" overlay shown while a handheld scanner read is in flight.
/// Closure from other threads always goes through Form.BeginInvoke back onto the
/// overlay's UI thread.
///
/// Construct via DI. Show the form from the UI thread, then call CloseFromAnyThread
/// to tear it down from a background scanner callback.
/// </summary>
public sealed class HandheldReadingOverlay : Form
{
    /// <summary>
    /// Win32 z-order call, used only in OnShown to push the card to the top-most band after it is
    /// first displayed.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);
    /// <summary>
    /// With NOMOVE and NOSIZE the call ignores the zero position and size arguments, so only
    /// z-order and visibility change.
    /// </summary>
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_SHOWWINDOW = 0x0040;
    private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

    private static readonly Color Backdrop      = Color.FromArgb(22, 27, 34);
    private static readonly Color Amber         = Color.FromArgb(220, 160, 30);
    private static readonly Color Separator     = Color.FromArgb(40, 48, 56);
    private static readonly Color SubText       = Color.FromArgb(140, 155, 165);
    private static readonly Color CancelBack    = Color.FromArgb(40, 22, 22);
    private static readonly Color CancelText    = Color.FromArgb(220, 80, 80);
    private static readonly Color CancelBorder  = Color.FromArgb(90, 40, 40);

    /// <summary>
    /// Children are hand-placed for this 420 by 118 size: the separator at y 79 spans 415 px
    /// starting right after the 5 px accent strip, and the cancel button ends at y 110.
    /// </summary>
    private const int DialogWidth = 420;
    private const int DialogHeight = 118;
    /// <summary>
    /// Four spinner frames at 200 ms per tick make one full rotation every 800 ms; the dot count
    /// also wraps every four ticks.
    /// </summary>
    private const int AnimationIntervalMs = 200;
    private static readonly string[] SpinFrames = { "/", "—", "\\", "|" };

    private readonly ILogger<HandheldReadingOverlay> _logger;
    private readonly bool _reduceMotion;

    private readonly Label _headlineLabel;
    private readonly Label _spinLabel;
    private readonly System.Windows.Forms.Timer _animationTimer;

    private int _spinIdx;
    private int _dotCount;
    /// <summary>
    /// An int rather than a bool because Interlocked.Exchange works on int; 0 means not yet raised,
    /// 1 means raised, and it is never reset.
    /// </summary>
    private int _cancelRaised;

    public event EventHandler? CancelRequested;

    public HandheldReadingOverlay(
        ILogger<HandheldReadingOverlay> logger,
        IOptions<UiOptions> uiOptions)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Null options resolve to false, so the animation runs by default.
        _reduceMotion = uiOptions?.Value.ReduceMotion == true;

        Text = "Reading Scan";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Width = DialogWidth;
        Height = DialogHeight;
        BackColor = Backdrop;
        ForeColor = Color.White;
        ShowInTaskbar = false;
        TopMost = true;
        Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
        DoubleBuffered = true;

        // 5 px amber accent strip down the full left edge.
        Controls.Add(new Panel
        {
            Location = new Point(0, 0),
            Size = new Size(5, DialogHeight),
            BackColor = Amber
        });

        _spinLabel = new Label
        {
            Text = SpinFrames[0],
            Location = new Point(16, 14),
            Size = new Size(28, 28),
            Font = new Font("Courier New", 14f, FontStyle.Bold),
            ForeColor = Amber,
            TextAlign = ContentAlignment.MiddleCenter,
        };
        Controls.Add(_spinLabel);

        _headlineLabel = new Label
        {
            Text = "Reading scan",
            Location = new Point(52, 10),
            Size = new Size(355, 22),
            Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        Controls.Add(_headlineLabel);

        Controls.Add(new Label
        {
            Text = "Parsing barcode data from handheld scanner...",
            Location = new Point(52, 36),
            Size = new Size(355, 18),
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = SubText,
            TextAlign = ContentAlignment.TopLeft,
        });

        // With reduced motion the marquee is replaced by a continuous bar pinned at 100 of 100, so
        // nothing moves.
        var progressBar = new ProgressBar
        {
            Style = _reduceMotion ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = _reduceMotion ? 0 : 20,
            Location = new Point(52, 62),
            Size = new Size(355, 7),
            BackColor = Separator,
            ForeColor = Amber
        };
        if (_reduceMotion)
        {
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            progressBar.Value = 100;
        }
        Controls.Add(progressBar);
        Controls.Add(new Panel
        {
            Location = new Point(5, 79),
            Size = new Size(DialogWidth - 5, 1),
            BackColor = Separator
        });

        var cancelButton = new Button
        {
            Text = "✕  Cancel Scan",
            Location = new Point(52, 88),
            Size = new Size(315, 22),
            FlatStyle = FlatStyle.Flat,
            BackColor = CancelBack,
            ForeColor = CancelText,
            Font = new Font("Segoe UI", 8f, FontStyle.Regular),
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand,
            TabStop = false,
        };
        cancelButton.FlatAppearance.BorderColor = CancelBorder;
        cancelButton.FlatAppearance.BorderSize = 1;
        cancelButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(60, 30, 30);
        cancelButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(80, 20, 20);
        cancelButton.Click += OnCancelClicked;
        Controls.Add(cancelButton);

        // A WinForms timer raises Tick on the UI thread, so OnAnimationTick can set label text
        // directly; it is started only in OnShown.
        _animationTimer = new System.Windows.Forms.Timer { Interval = AnimationIntervalMs };
        _animationTimer.Tick += OnAnimationTick;

        Shown += OnShown;
        FormClosed += OnFormClosed;
    }

    /// <summary>
    /// True only after OnShown started the timer and before cancel, close or dispose stops it;
    /// always false under reduced motion.
    /// </summary>
    public bool IsAnimating => _animationTimer.Enabled;

    /// <summary>
    /// Close the overlay from any thread, e.g. a background scanner callback.
    /// Off the UI thread the close is posted with BeginInvoke so the WinForms
    /// message loop services it.
    /// </summary>
    public void CloseFromAnyThread()
    {
        // Once the form is disposed there is nothing to close, and BeginInvoke on it would throw.
        if (IsDisposed)
        {
            return;
        }

        try
        {
            if (InvokeRequired)
            {
                // The post returns at once, so the scanner thread does not wait on the UI;
                // CloseSafely checks IsDisposed again because the form can be disposed before the
                // posted call runs.
                BeginInvoke(new Action(CloseSafely));
            }
            else
            {
                CloseSafely();
            }
        }
        catch (Exception ex)
        {
            // Failures such as BeginInvoke before the window handle exists are logged, not
            // rethrown, so the calling thread carries on.
            _logger.LogWarning(ex, "HandheldReadingOverlay CloseFromAnyThread failed");
        }
    }

    /// <summary>
    /// Raises CancelRequested at most once and stops the animation.
    /// </summary>
    public void RaiseCancelOnce()
    {
        // Exchange stores 1 and returns the old value; only the first caller sees 0, even when a
        // click and another thread race.
        if (Interlocked.Exchange(ref _cancelRaised, 1) != 0)
        {
            return;
        }

        // The spinner is frozen before subscribers run, so it stops even if a handler is slow.
        _animationTimer.Stop();

        try
        {
            // A throwing subscriber is logged so that OnCancelClicked still reaches CloseSafely.
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HandheldReadingOverlay CancelRequested subscriber threw");
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                // Stop, detach and dispose come before base.Dispose, so no Tick can reach labels
                // being disposed with the form.
                _animationTimer.Stop();
                _animationTimer.Tick -= OnAnimationTick;
                _animationTimer.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "HandheldReadingOverlay animation timer dispose failed");
            }
        }
        base.Dispose(disposing);
    }

    private void OnShown(object? sender, EventArgs e)
    {
        ScreenFit.Apply(this, 0.9f);

        try
        {
            // Re-applied after the window exists; TopMost from the constructor alone is followed
            // here by an explicit top-most placement that leaves position and size as
            // ScreenFit.Apply set them.
            SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HandheldReadingOverlay SetWindowPos(HWND_TOPMOST) failed");
        }

        // Under reduced motion the spinner stays on its first frame and the headline keeps its
        // plain text.
        if (!_reduceMotion)
        {
            _animationTimer.Start();
        }
    }

    private void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        try
        {
            // Ends ticks as soon as the card closes; Dispose stops it again later.
            _animationTimer.Stop();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HandheldReadingOverlay FormClosed stop failed");
        }
    }

    private void OnAnimationTick(object? sender, EventArgs e)
    {
        try
        {
            // Frame index wraps 0 to 3; from 3 the next tick gives (3+1)%4 = 0, back to "/".
            _spinIdx = (_spinIdx + 1) % SpinFrames.Length;
            _spinLabel.Text = SpinFrames[_spinIdx];
            _dotCount = (_dotCount + 1) % 4;
            // Dot count 2 yields "Reading scan..", and the next two ticks give three dots and then
            // none.
            _headlineLabel.Text = "Reading scan" + new string('.', _dotCount);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HandheldReadingOverlay animation tick failed");
        }
    }

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        _logger.LogInformation("HandheldReadingOverlay Cancel clicked");
        // Cancel is raised before closing, so subscribers hear about it before FormClosed fires.
        RaiseCancelOnce();
        CloseSafely();
    }

    private void CloseSafely()
    {
        try
        {
            // Both the button path and a posted CloseFromAnyThread call can arrive here, so an
            // already disposed form is skipped.
            if (!IsDisposed)
            {
                Close();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HandheldReadingOverlay Close failed");
        }
    }
}
