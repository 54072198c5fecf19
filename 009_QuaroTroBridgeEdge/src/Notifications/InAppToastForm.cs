/*
 * Shows a small borderless notification window in the bottom-right of the primary screen's working
 * area that does not take focus and closes itself after a timeout. The constructor sets size,
 * colours and position, builds a severity-coloured accent bar with title and message labels, and
 * creates the close timer without starting it. OnShown pins the window topmost and starts the
 * timer; the first tick stops it and closes the form. Dispose stops and releases the timer before
 * base disposal.
 */
using QuaroTro.Bridge.Edge.Theme;

using Microsoft.Extensions.Logging;

using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuaroTro.Bridge.Edge.Notifications;

/// <summary>
/// Lightweight borderless form that auto-closes after a configurable timeout. Steals no focus
/// (ShowWithoutActivation) and stays topmost via SetWindowPos. Closes itself via System.Windows.Forms.Timer
/// to avoid Task.Delay thread variance.
/// </summary>
public sealed class InAppToastForm : Form
{
    /// <summary>
    /// Used only to re-assert topmost z-order once the window is shown; SetLastError is off, so no
    /// last-error value is captured.
    /// </summary>
    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool SetWindowPos(
        nint hWnd,
        nint hWndInsertAfter,
        int X,
        int Y,
        int cx,
        int cy,
        uint uFlags);

    /// <summary>
    /// Passed as the insert-after handle so the window is placed above all non-topmost windows.
    /// </summary>
    private static readonly nint HWND_TOPMOST = new IntPtr(-1);
    /// <summary>
    /// Combined, these keep the current size and position, show the window and skip activation, so
    /// the call changes only z-order.
    /// </summary>
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_SHOWWINDOW = 0x0040;
    private const uint SWP_NOACTIVATE = 0x0010;

    /// <summary>
    /// Layout is fixed in pixels: a 360x84 window inset 16 from the working-area edges, with a
    /// 4-pixel accent bar.
    /// </summary>
    private const int ToastWidth = 360;
    private const int ToastHeight = 84;
    private const int EdgePadding = 16;
    private const int AccentBarWidth = 4;

    // WS_EX_NOACTIVATE prevents the form from stealing focus when shown.
    private const int WS_EX_NOACTIVATE = 0x08000000;

    private readonly ILogger<InAppToastForm> _logger;
    private readonly System.Windows.Forms.Timer _closeTimer;
    /// <summary>
    /// 0 until the first close tick, then 1; swapped atomically so the close path runs at most
    /// once.
    /// </summary>
    private int _raiseCloseOnce;

    public InAppToastForm(
        ILogger<InAppToastForm> logger,
        IThemeProvider theme,
        string title,
        string message,
        NotificationSeverity severity,
        int autoCloseMs)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ArgumentNullException.ThrowIfNull(theme);

        // Worked example: 0 or a negative value gives 3000 ms, 200 is raised to the 500 ms floor,
        // and 5000 stays 5000.
        var effectiveTimeout = autoCloseMs > 0 ? Math.Max(500, autoCloseMs) : 3000;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        Size = new Size(ToastWidth, ToastHeight);
        BackColor = theme.Colors.Surface;
        Font = new Font(theme.FontFamily, theme.FontSizeNormal);

        // Positioning depends only on the constant size, so it can run before the layout is built.
        PositionInBottomRight();
        BuildLayout(theme, title, message, severity);

        // The countdown begins when the form is shown, not at construction.
        _closeTimer = new System.Windows.Forms.Timer
        {
            Interval = effectiveTimeout,
        };
        _closeTimer.Tick += OnCloseTick;
    }

    /// <summary>
    /// Toast must not steal focus across the full Windows shell.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    /// <summary>
    /// Adds WS_EX_NOACTIVATE so the toast never takes keyboard focus even if ShowWithoutActivation
    /// is somehow ignored by the host window manager.
    /// </summary>
    protected override System.Windows.Forms.CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // ORs into the base extended styles instead of replacing them.
            cp.ExStyle |= WS_EX_NOACTIVATE;
            return cp;
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try
        {
            _ = SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0,
                SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "InAppToastForm: SetWindowPos failed");
        }

        // Started after SetWindowPos whether or not that call threw, so a z-order failure still
        // leaves auto-close in place.
        _closeTimer.Start();
    }

    private void OnCloseTick(object? sender, EventArgs e)
    {
        // Single-fire defence — if Disposed landed first we might Tick after Stop. Idempotent close.
        if (Interlocked.Exchange(ref _raiseCloseOnce, 1) != 0)
        {
            return;
        }

        // The timer is stopped before Close so it does not tick again; any failure is logged
        // rather than thrown out of the timer callback.
        try
        {
            _closeTimer.Stop();
            Close();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "InAppToastForm: auto-close failed");
        }
    }

    private void PositionInBottomRight()
    {
        try
        {
            // PrimaryScreen.WorkingArea excludes the taskbar; fall back to a 1920x1080 area.
            var workArea = Screen.PrimaryScreen?.WorkingArea
                        ?? new Rectangle(0, 0, 1920, 1080);

            // Example: a 1920x1040 working area at the origin gives (1920-360-16, 1040-84-16) =
            // (1544, 940).
            Location = new Point(
                workArea.Right - ToastWidth - EdgePadding,
                workArea.Bottom - ToastHeight - EdgePadding);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "InAppToastForm: positioning failed, using (0,0)");
            Location = Point.Empty;
        }
    }

    private void BuildLayout(
        IThemeProvider theme,
        string title,
        string message,
        NotificationSeverity severity)
    {
        // Any severity other than Success, Warning or Error uses the theme's primary accent.
        Color accentColor = severity switch
        {
            NotificationSeverity.Success => theme.Colors.HealthGreen,
            NotificationSeverity.Warning => theme.Colors.HealthAmber,
            NotificationSeverity.Error => theme.Colors.HealthRed,
            _ => theme.Colors.AccentPrimary,
        };

        // Left accent bar — visual severity cue.
        var accentBar = new Panel
        {
            Dock = DockStyle.Left,
            Width = AccentBarWidth,
            BackColor = accentColor,
        };
        Controls.Add(accentBar);

        // Width is 360 - 32 + 4 = 332, so starting at x=16 it ends at 348, inside the form;
        // AutoEllipsis truncates text that does not fit.
        var titleLabel = new Label
        {
            Text = title,
            Location = new Point(EdgePadding, 12),
            Size = new Size(ToastWidth - (EdgePadding * 2) + AccentBarWidth, 22),
            ForeColor = theme.Colors.TextPrimary,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            AutoEllipsis = true,
        };
        Controls.Add(titleLabel);

        // Starts at y=36 and is 40 high, ending at 76 within the 84-pixel form.
        var messageLabel = new Label
        {
            Text = message,
            Location = new Point(EdgePadding, 36),
            Size = new Size(ToastWidth - (EdgePadding * 2) + AccentBarWidth, 40),
            ForeColor = theme.Colors.TextSecondary,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall),
            AutoEllipsis = true,
        };
        Controls.Add(messageLabel);
    }

    /// <summary>
    /// The tick handler is unhooked before the timer is disposed so it no longer calls into the
    /// form; failures are logged so base disposal still runs.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                _closeTimer.Stop();
                _closeTimer.Tick -= OnCloseTick;
                _closeTimer.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "InAppToastForm: timer disposal failed");
            }
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Let tests read the timer's effective interval and running state without exposing the timer
    /// itself.
    /// </summary>
    internal int TimerIntervalForTesting => _closeTimer.Interval;

    internal bool TimerEnabledForTesting => _closeTimer.Enabled;
}
