/*
 * Draws a fixed-height header strip with three theme-tinted labels: the app name and version on
 * the left, a clock in the center that a timer refreshes every second, and scan and upload
 * counters on the right. The labels size themselves, and OnLayout then places them by hand. Any
 * text change that alters a label's width therefore needs a fresh layout pass, or the label stops
 * being centered or flush right. The increment methods bump private totals and rewrite the
 * counters label. The control owns the clock timer and stops it on dispose.
 */
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Theme;
using QuaroTro.Bridge.Edge.Core.Health;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Controls;

public sealed class TitleBar : UserControl
{
    private readonly IThemeProvider _theme;
    private readonly Label _venueLabel;
    private readonly Label _clockLabel;
    private readonly Label _countersLabel;
    private readonly System.Windows.Forms.Timer _clockTimer;
    private int _scanCount;
    private int _uploadCount;

    // DI-resolved constructor — ServiceHealthMonitor and logger are accepted but not used
    public TitleBar(QuaroTro.Bridge.Edge.Core.Health.ServiceHealthMonitor healthMonitor, IThemeProvider theme, ILogger<TitleBar> logger)
        : this(theme)
    {
    }

    public TitleBar(IThemeProvider theme)
    {
        _theme = theme;

        // Current version fetched once at construction — no live update needed since this label persists for the app session
        var currentVersion = AutoUpdateService.GetCurrentVersion();

        _venueLabel = new Label
        {
            Text = $"QuaroTro Bridge Edge  v{currentVersion}",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleLeft
        };

        _clockLabel = new Label
        {
            Text = DateTime.Now.ToString("hh:mm tt"),
            Font = new Font(theme.FontFamily, theme.FontSizeLarge, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleCenter
        };

        _countersLabel = new Label
        {
            Text = "Scans: 0 | Uploaded: 0",
            Font = new Font(theme.FontFamily, theme.FontSizeSmall),
            ForeColor = theme.Colors.TextSecondary,
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleRight
        };

        Controls.AddRange([_venueLabel, _clockLabel, _countersLabel]);

        Height = 48;
        BackColor = theme.Colors.Surface;
        Padding = new Padding(12, 0, 12, 0);

        PerformLayout();

        _clockTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        // A Windows Forms timer raises Tick on the UI thread, so the handler can set the label
        // text directly without marshalling.
        _clockTimer.Tick += (_, _) => _clockLabel.Text = DateTime.Now.ToString("hh:mm tt");
        _clockTimer.Start();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Skips positioning if a layout pass runs before all three labels are assigned.
        if (_venueLabel == null || _clockLabel == null || _countersLabel == null) return;

        // The counters reuse the venue label's vertical offset instead of centering on their own
        // height; for example, Height 48 with a 20 px label puts both at y 14.
        var centerY = (Height - _venueLabel.Height) / 2;
        _venueLabel.Location = new Point(Padding.Left, centerY);

        // The clock is centered on the full width and ignores Padding; with Width 800 and a 90 px
        // label, x is 355.
        var clockX = (Width - _clockLabel.Width) / 2;
        var clockY = (Height - _clockLabel.Height) / 2;
        _clockLabel.Location = new Point(clockX, clockY);

        // Anchors the label's right edge at the inner padding; with Width 800, right padding 12
        // and a 140 px label, x is 648.
        var countersX = Width - Padding.Right - _countersLabel.Width;
        _countersLabel.Location = new Point(countersX, centerY);
    }

    public void IncrementScanCount()
    {
        _scanCount++;
        UpdateCounters();
    }

    public void IncrementUploadCount()
    {
        _uploadCount++;
        UpdateCounters();
    }

    public event EventHandler? ExitRequested;

    /// <summary>Retained as a no-op for callers built against the older contract.</summary>
    public void RefreshHealth() { }

    private void RaiseExitRequested() => ExitRequested?.Invoke(this, EventArgs.Empty);

    private void UpdateCounters()
    {
        _countersLabel.Text = $"Scans: {_scanCount} | Uploaded: {_uploadCount}";
        // The label grows as the totals gain digits, so layout must run again to keep it flush
        // right.
        PerformLayout();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _clockTimer.Stop();
            _clockTimer.Dispose();
        }

        base.Dispose(disposing);
    }
}
