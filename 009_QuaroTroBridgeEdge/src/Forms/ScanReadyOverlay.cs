using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>
/// Compact borderless always-on-top "Ready to Scan" indicator that sits in
/// the top-right corner of the primary screen while the ID reader is ready
/// to accept the next scan. A single 178x34 pill with a 5px accent strip,
/// fixed 0.85 opacity, a green check glyph, and a semibold primary label.
///
/// Behavior contract:
///   - ShowSafe() and HideSafe() marshal to the UI thread via BeginInvoke so
///     callers from any thread never touch a disposed/un-handled Form.
///   - SessionStarted hides the overlay; SessionCompleted and SessionFailed
///     re-show it.
///   - Auto-hides after an idle timeout once shown.
/// </summary>
public sealed class ScanReadyOverlay : Form
{
    /// <summary>
    /// This is the Win32 hWndInsertAfter value -1, meaning topmost z-order.
    /// </summary>
    private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

    private readonly ILogger<ScanReadyOverlay> _logger;
    private readonly PipelineEvents _events;

    // Visual tokens — dark + green.
    private static readonly Color Backdrop = Color.FromArgb(0x16, 0x1B, 0x22);
    private static readonly Color Accent = Color.FromArgb(0x3C, 0xC8, 0x78);
    private readonly bool _reduceMotion;
    private readonly System.Windows.Forms.Timer _idleTimer;

    /// <summary>
    /// The flag is written from any thread by ShowSafe and HideSafe and read through
    /// ShouldBeVisible, hence volatile. It records the requested state, and the idle hide never
    /// clears it.
    /// </summary>
    private volatile bool _shouldBeVisible;

    /// <summary>WS_EX_NOACTIVATE so the overlay can sit topmost and never
    /// take focus.</summary>
    private const int WS_EX_NOACTIVATE = 0x08000000;

    /// <summary>WS_EX_TRANSPARENT forces click passthrough at the Win32
    /// layer; combined with the WM_NCHITTEST=HTTRANSPARENT answer in the
    /// window proc, an operator clicking on the overlay reaches the
    /// underlying window. Defense-in-depth: WS_EX_NOACTIVATE handles the
    /// focus side, this handles the mouse-input side.</summary>
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WM_NCHITTEST = 0x0084;
    /// <summary>
    /// When WM_NCHITTEST is answered with -1, the system sends the mouse input to the window
    /// underneath.
    /// </summary>
    private static readonly IntPtr HTTRANSPARENT = (nint)(-1);

    /// <summary>
    /// With NOMOVE and NOSIZE set, the zero coordinates passed to SetWindowPos are ignored and only
    /// the z-order changes.
    /// </summary>
    private const uint SWP_NOMOVE = 0x0002u;
    private const uint SWP_NOSIZE = 0x0001u;
    private const uint SWP_SHOWWINDOW = 0x0040u;
    private const uint SWP_NOACTIVATE = 0x0010u;

    // Pill geometry: 178x34 client + 5px left accent strip +
    // 8px margin from the right edge of the working area.
    private const int OverlayWidth = 178;
    private const int OverlayHeight = 34;
    /// <summary>
    /// For example, a working area spanning 0..1920 gives x = 1920 - 178 - 8 = 1734.
    /// </summary>
    private const int EdgePadding = 8;

    /// <summary>
    /// Visual gap between the top of the working area and the top of the
    /// overlay. WorkingArea already excludes the Windows taskbar; this adds
    /// breathing room below the title-bar chrome of the foreground window so
    /// the pill never overlaps the title bar / close button.
    /// </summary>
    private const int TopChromeClearancePx = 40;
    /// <summary>
    /// The idle timer interval works out to 30 * 1000 = 30000 ms.
    /// </summary>
    private const int IdleTimeoutSeconds = 30;
    private const double StartOpacity = 0.85;

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(
        IntPtr hWnd,
        IntPtr hWndInsertAfter,
        int X,
        int Y,
        int cx,
        int cy,
        uint uFlags);

    public ScanReadyOverlay(
        ILogger<ScanReadyOverlay> logger,
        PipelineEvents events,
        IOptions<UiOptions> uiOptions)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _events = events ?? throw new ArgumentNullException(nameof(events));
        // A null options wrapper makes ReduceMotion default to false.
        _reduceMotion = uiOptions?.Value.ReduceMotion ?? false;

        // Window chrome — borderless, no taskbar entry, topmost, dark,
        // slightly transparent.
        Text = string.Empty;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Width = OverlayWidth;
        Height = OverlayHeight;
        BackColor = Backdrop;
        ForeColor = Color.White;
        ShowInTaskbar = false;
        TopMost = true;
        Opacity = StartOpacity;
        Font = new Font("Segoe UI", 9f);
        DoubleBuffered = true;
        // With UserPaint and AllPaintingInWmPaint, the OnPaintBackground and OnPaint overrides
        // below do all the drawing in WM_PAINT.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

        // The idle timer ticks on the UI thread, which is the same thread that shows and hides the
        // form.
        _idleTimer = new System.Windows.Forms.Timer { Interval = IdleTimeoutSeconds * 1000 };
        _idleTimer.Tick += OnIdleTimerTick;

        Shown += OnShown;

        // These handlers are attached to the shared events object and detached in Dispose, so the
        // events stop reaching a disposed form.
        _events.SessionStarted += OnSessionStarted;
        _events.SessionCompleted += OnSessionCompleted;
        _events.SessionFailed += OnSessionFailed;

        // Force handle creation now so CanMarshalToUi can return true and
        // the BeginInvoke marshalling path works in tests + production.
        // Avoids the case where the orchestrator calls ShowSafe before
        // the form has ever been pumped through a message loop.
        _ = Handle;
    }

    /// <summary>True after the Win32 handle has been created. Until then
    /// Control.BeginInvoke would throw InvalidOperationException — we
    /// short-circuit to a no-op so callers can request a show before any
    /// message pump has run (test scenario; boot phase).</summary>
    private bool CanMarshalToUi => !IsDisposed && IsHandleCreated;

    /// <summary>Test seam: read the operator-visible flag.</summary>
    public bool ShouldBeVisible => _shouldBeVisible;

    /// <summary>
    /// Click-through + non-activating overlay. Paired with the
    /// WS_EX_TRANSPARENT ex-style and the WM_NCHITTEST = HTTRANSPARENT
    /// answer below — three layers of defense so a stray operator click
    /// on the corner pill never steals focus from the window sitting
    /// underneath.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    /// <summary>
    /// Adds WS_EX_NOACTIVATE + WS_EX_TRANSPARENT to the Win32 ex-styles so
    /// the overlay can never receive keyboard or mouse focus AND mouse
    /// input falls through to whatever window is underneath. Belt-and-
    /// suspenders along with <see cref="ShowWithoutActivation"/> and
    /// HTTRANSPARENT.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // OR-ing keeps every ex-style set by the base Form and only adds the two flags.
            cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TRANSPARENT;
            return cp;
        }
    }

    /// <summary>
    /// Paint the dark backdrop across the client area.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);

        using var brush = new SolidBrush(Backdrop);
        e.Graphics.FillRectangle(brush, ClientRectangle);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);

        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // 5px accent strip on the left edge.
        using (var strip = new SolidBrush(Accent))
        {
            // The strip is redrawn on every paint and spans the full client height.
            g.FillRectangle(strip, 0, 0, 5, ClientSize.Height);
        }

        // Fonts are created per paint and disposed by using when OnPaint returns.
        using var primaryFont = new Font("Segoe UI", 9.5f, FontStyle.Bold);

        // Checkmark glyph in the left-center well: x=10..32, vertically
        // centered across the well, drawn in the accent green.
        var glyphRect = new Rectangle(10, 0, 22, ClientSize.Height);
        TextRenderer.DrawText(
            g,
            "✓",
            primaryFont,
            glyphRect,
            Accent,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // Headline: starts at x=42, vertical center, 9pt semibold primary.
        using var subFont = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);

        var primaryRect = new Rectangle(42, 0, 140, ClientSize.Height);
        TextRenderer.DrawText(
            g,
            "Ready to Scan",
            subFont,
            primaryRect,
            Color.White,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    /// <summary>
    /// Answer every hit test with HTTRANSPARENT so mouse input passes
    /// through to the window underneath.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        // Every hit test is answered this way, over both the client and non-client areas.
        if (m.Msg == WM_NCHITTEST)
        {
            m.Result = HTTRANSPARENT;
            return;
        }

        // All other messages go through normal Form handling.
        base.WndProc(ref m);
    }

    /// <summary>
    /// Marshal a show request onto the UI thread. Safe to call from any
    /// thread. No-op if the form has been disposed or has no handle yet.
    /// </summary>
    public void ShowSafe()
    {
        // The intent is recorded before the handle check, so ShouldBeVisible reflects the request
        // even when nothing is shown.
        _shouldBeVisible = true;
        if (!CanMarshalToUi)
        {
            // Form handle hasn't been created yet (no message pump has run).
            // Just record the intent; the caller will get a real show on the
            // next SessionCompleted, which is correct sequencing.
            return;
        }

        try
        {
            // BeginInvoke queues the call, so Show and Hide requests made in quick succession run
            // on the UI thread in the order they were queued.
            BeginInvoke(new Action(ShowOverlayOnUiThread));
        }
        catch (ObjectDisposedException)
        {
            // Process is shutting down; nothing useful to do.
        }
        catch (InvalidOperationException ioe)
        {
            _logger.LogWarning(ioe, "ScanReadyOverlay ShowSafe BeginInvoke failed");
        }
    }

    /// <summary>
    /// Marshal a hide request onto the UI thread. Safe to call anytime.
    /// </summary>
    public void HideSafe()
    {
        // The flag is cleared before the handle check, so a hide request is recorded even when it
        // has no visual effect.
        _shouldBeVisible = false;
        if (!CanMarshalToUi)
        {
            return;
        }

        try
        {
            // The hide is queued behind any show already pending, which preserves the order in
            // which callers made their requests.
            BeginInvoke(new Action(HideOverlayOnUiThread));
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException ioe)
        {
            _logger.LogWarning(ioe, "ScanReadyOverlay HideSafe BeginInvoke failed");
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                // The handlers are detached first so that no session event can queue a show or
                // hide while the form is being torn down.
                _events.SessionStarted -= OnSessionStarted;
                _events.SessionCompleted -= OnSessionCompleted;
                _events.SessionFailed -= OnSessionFailed;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ScanReadyOverlay pipeline unsubscribe failed");
            }

            try
            {
                // The timer is stopped before its handler is detached, so no tick fires during
                // disposal.
                _idleTimer.Stop();
                _idleTimer.Tick -= OnIdleTimerTick;
                _idleTimer.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ScanReadyOverlay idle timer dispose failed");
            }
        }

        base.Dispose(disposing);
    }

    private void OnSessionStarted(object? sender, ScanSession e)
    {
        // A running scan hides the badge so it does not claim the reader is ready.
        HideSafe();
    }

    private void OnSessionCompleted(object? sender, ScanSession e)
    {
        // The badge comes back after a completed scan, whether or not the idle hide removed it
        // earlier.
        ShowSafe();
    }

    private void OnSessionFailed(object? sender, ScanSession e)
    {
        // A failed scan also returns the reader to ready, so it re-shows the badge as well.
        ShowSafe();
    }

    /// <summary>
    /// Force HWND_TOPMOST every time the form is shown. .NET's ShowWindow
    /// alone is not guaranteed to re-assert topmost on first show.
    /// </summary>
    private void OnShown(object? sender, EventArgs e)
    {
        try
        {
            // Shown fires only on the first display, so later shows reassert topmost in
            // ShowOverlayOnUiThread instead.
            SetWindowPos(
                Handle,
                HWND_TOPMOST,
                0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ScanReadyOverlay SetWindowPos(HWND_TOPMOST) on Shown failed");
        }
    }

    private void ShowOverlayOnUiThread()
    {
        if (IsDisposed)
        {
            return;
        }

        // Auto-position BEFORE Show() so the form can't get stuck at a stale
        // off-screen location. Pairs with SetWindowPos(HWND_TOPMOST) so no
        // z-order wrestle on first show.
        try
        {
            // Stopping and then starting the timer restarts the full 30 s countdown on every show
            // request.
            _idleTimer.Stop();
            ApplyTopRightPosition();
            // If the badge is already visible, a repeated show only repositions it and restarts
            // the countdown.
            if (!Visible)
            {
                Show();
            }
            // This runs on every show because OnShown only covers the first one.
            SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
            _idleTimer.Start();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ScanReadyOverlay ShowOverlay failed");
        }
    }

    private void HideOverlayOnUiThread()
    {
        if (IsDisposed)
        {
            return;
        }

        try
        {
            // Stopping the timer means a pending idle tick cannot act after an explicit hide.
            _idleTimer.Stop();
            if (Visible)
            {
                Hide();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ScanReadyOverlay HideOverlay failed");
        }
    }

    private void OnIdleTimerTick(object? sender, EventArgs e)
    {
        // Non-destructive auto-hide after IdleTimeoutSeconds.
        // Hiding here leaves _shouldBeVisible unchanged, so the next
        // SessionCompleted/Failed re-shows.
        try
        {
            // The timer is stopped at its first tick, so each show produces at most one idle hide.
            _idleTimer.Stop();
            if (Visible)
            {
                Hide();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ScanReadyOverlay idle timer tick failed");
        }
    }
    private void ApplyTopRightPosition()
    {
        // Top-right is the least aggressive corner; the title-bar clearance
        // keeps it off the window chrome; the 8px margin keeps it off the
        // right edge of the working area.
        //
        // Re-assert on every show — sets Location directly so the position
        // is correct on first show AND after changes that may have
        // nudged the screen metrics.
        try
        {
            // PrimaryScreen can be null. In that case the working area comes from the screen that
            // holds the form.
            var screen = System.Windows.Forms.Screen.PrimaryScreen;
            var work = screen?.WorkingArea
                       ?? System.Windows.Forms.Screen.FromControl(this).WorkingArea;

            var x = work.Right - OverlayWidth - EdgePadding;
            // With a working area whose top is at 0, the badge sits at y = 40.
            var y = work.Top + TopChromeClearancePx;

            Location = new Point(x, y);
        }
        catch (Exception ex)
        {
            // A failed query leaves Location unchanged, and the badge is still shown at its
            // previous position.
            _logger.LogDebug(ex, "ScanReadyOverlay WorkingArea query failed; keeping existing position");
        }
    }
}
