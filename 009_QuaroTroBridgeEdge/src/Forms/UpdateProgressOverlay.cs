/*
 * Shows a borderless themed card with a progress bar and a status label while an update is
 * downloaded and installed. Report may be called from any thread: it marshals to the UI thread
 * with BeginInvoke, and ApplyReport then switches the bar between marquee mode (null percent) and
 * continuous mode (percent clamped to 0..100), adding a percentage to the status text in the
 * determinate case. A 50 ms timer started on Shown invalidates the bar while it is in marquee
 * mode; it is stopped on FormClosed and disposed in Dispose. CloseFromAnyThread closes the form
 * through the same marshalling, and errors along the way are logged rather than thrown.
 */
using System.Runtime.InteropServices;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;
using FontStyle = System.Drawing.FontStyle;

namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>
/// Lightweight borderless progress modal shown while the bridge downloads and installs an
/// update, dismissed via <see cref="CloseFromAnyThread"/> when the install completes or aborts.
/// </summary>
public sealed class UpdateProgressOverlay : Form
{
    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_SHOWWINDOW = 0x0040;

    private const int DialogWidth = 420;
    private const int DialogHeight = 120;
    /// <summary>
    /// ApplyReport uses this text whenever the status passed to it is null, empty or whitespace.
    /// </summary>
    public const string DefaultDownloadStatus = "Downloading update…";
    public const string DefaultInstallStatus = "Installing update…";

    private readonly ILogger<UpdateProgressOverlay> _logger;
    private readonly ProgressBar _bar;
    private readonly Label _statusLabel;
    private readonly System.Windows.Forms.Timer _marqueePaintTimer;

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    public UpdateProgressOverlay(
        ILogger<UpdateProgressOverlay> logger,
        IThemeProvider theme)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ArgumentNullException.ThrowIfNull(theme);
        var tc = theme.Colors;

        Size = new Size(DialogWidth, DialogHeight);
        ThemedDialogChrome.ApplyBorderlessCard(this, theme, "Software Update");
        DoubleBuffered = true;

        _bar = new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 25,
            Location = new Point(30, 36),
            Size = new Size(DialogWidth - 60, 14),
            Minimum = 0,
            Maximum = 100,
            ForeColor = tc.AlertExpired,
            BackColor = tc.Surface
        };
        Controls.Add(_bar);

        _statusLabel = new Label
        {
            Text = DefaultDownloadStatus,
            AutoSize = false,
            Size = new Size(DialogWidth - 60, 28),
            Location = new Point(30, 62),
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(theme.FontFamily, theme.FontSizeLarge, FontStyle.Bold),
            ForeColor = tc.TextPrimary,
            BackColor = Color.Transparent
        };
        Controls.Add(_statusLabel);

        // Every 50 ms the bar is invalidated, but only while it is in marquee mode, so determinate
        // progress causes no extra repaint requests.
        _marqueePaintTimer = new System.Windows.Forms.Timer { Interval = 50 };
        _marqueePaintTimer.Tick += (_, _) =>
        {
            if (!IsDisposed && _bar.Style == ProgressBarStyle.Marquee)
            {
                _bar.Invalidate();
            }
        };

        Shown += OnShown;
        FormClosed += OnFormClosed;
    }

    /// <summary>
    /// Cross-thread entry point used by the host's progress pump. Pass a percent (0..100) for
    /// determinate progress or <c>null</c> for indeterminate. Pass <paramref name="status"/> to
    /// override the default message.
    /// </summary>
    public void Report(int? percent, string? status = null)
    {
        if (IsDisposed) return;

        try
        {
            if (InvokeRequired)
            {
                // The closure captures percent and status, and BeginInvoke returns without
                // waiting, so the label updates later on the UI thread.
                BeginInvoke(new Action(() => ApplyReport(percent, status)));
            }
            else
            {
                ApplyReport(percent, status);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UpdateProgressOverlay.Report failed");
        }
    }

    /// <summary>
    /// Cross-thread close entry point, invoked by the host when the install finishes or aborts.
    /// Safe from any thread.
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
            _logger.LogWarning(ex, "UpdateProgressOverlay CloseFromAnyThread failed");
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                _marqueePaintTimer.Stop();
                _marqueePaintTimer.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "UpdateProgressOverlay timer dispose failed");
            }
        }
        base.Dispose(disposing);
    }

    private void OnShown(object? sender, EventArgs e)
    {
        Infrastructure.ScreenFit.Apply(this, 0.9f);
        try
        {
            // The window is placed in the topmost band and then activated so it takes the
            // foreground; a failure here is logged and the repaint timer still starts.
            SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
            Activate();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UpdateProgressOverlay SetWindowPos(HWND_TOPMOST) failed");
        }
        _marqueePaintTimer.Start();
    }

    private void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        try { _marqueePaintTimer.Stop(); }
        catch (Exception ex) { _logger.LogWarning(ex, "UpdateProgressOverlay FormClosed stop failed"); }
    }

    private void ApplyReport(int? percent, string? status)
    {
        if (IsDisposed) return;

        var resolved = string.IsNullOrWhiteSpace(status) ? DefaultDownloadStatus : status;

        if (percent is null)
        {
            // The style is reassigned only when it changes, so repeated null reports do not
            // restart the marquee animation.
            if (_bar.Style != ProgressBarStyle.Marquee)
            {
                _bar.Style = ProgressBarStyle.Marquee;
                _bar.MarqueeAnimationSpeed = 25;
            }
            _statusLabel.Text = resolved;
            return;
        }

        // Out-of-range input is clamped rather than rejected. For example, Report(150,
        // "Installing") shows "Installing 100%", and Report(-5) shows "Downloading update… 0%".
        var clamped = Math.Clamp(percent.Value, 0, 100);
        if (_bar.Style != ProgressBarStyle.Continuous)
        {
            _bar.Style = ProgressBarStyle.Continuous;
            // A marquee speed of 0 stops any leftover marquee animation once the bar is showing
            // real progress.
            _bar.MarqueeAnimationSpeed = 0;
        }
        // The clamped value always lies within the bar's Minimum and Maximum of 0 and 100 set in
        // the constructor, so this assignment cannot go out of range.
        _bar.Value = clamped;
        _statusLabel.Text = $"{resolved} {clamped}%";
    }

    /// <summary>Recorded status text for tests asserting progress copy without touching labels.</summary>
    internal string StatusTextForTesting => _statusLabel.Text;

    private void CloseSafely()
    {
        try
        {
            // This is skipped on a disposed form, which covers a queued close that arrives after
            // disposal.
            if (!IsDisposed) Close();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UpdateProgressOverlay Close failed");
        }
    }
}
