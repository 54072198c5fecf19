using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Webcam;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>Live preview of the webcam so the operator can aim it; preview runs only while the window is open.</summary>
public sealed class WebcamPreviewOverlay : Form
{
    private readonly IWebcamService _webcam;
    private readonly ILogger<WebcamPreviewOverlay> _logger;
    private readonly PictureBox _preview;
    private readonly Label _status;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 100 };

    public WebcamPreviewOverlay(IThemeProvider theme, IWebcamService webcam, ILogger<WebcamPreviewOverlay> logger)
    {
        _webcam = webcam;
        _logger = logger;
        Text = "Webcam Preview";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(680, 560);
        BackColor = theme.Colors.Background;
        ShowInTaskbar = false;
        MinimizeBox = false;

        _preview = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
        _status = new Label
        {
            Dock = DockStyle.Top,
            Height = 36,
            Padding = new Padding(12, 8, 0, 0),
            ForeColor = theme.Colors.TextSecondary,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
        };
        var close = new Button { Text = "Close", Dock = DockStyle.Bottom, Height = 48 };
        ThemedDialogChrome.StyleSecondaryButton(close, theme);
        close.Click += (_, _) => Close();
        Controls.Add(_preview);
        Controls.Add(_status);
        Controls.Add(close);
        _timer.Tick += (_, _) => ShowFrame();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try
        {
            _webcam.SetPreviewActive(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Webcam preview could not start");
        }
        ShowFrame();
        _timer.Start();
    }

    internal void ShowFrame()
    {
        Bitmap? frame = null;
        try
        {
            frame = _webcam.IsAvailable ? _webcam.GrabPreviewFrame() ?? _webcam.GrabLatestFrame() : null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Webcam preview frame grab failed");
        }
        _status.Text = !_webcam.IsAvailable ? "No webcam available."
            : $"{_webcam.ActiveDeviceName}{(_webcam.ActiveResolution is { } r ? $" — {r.Width}×{r.Height}" : string.Empty)}";
        if (frame is null) return;
        var previous = _preview.Image;
        _preview.Image = frame;
        previous?.Dispose();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _timer.Stop();
        try
        {
            _webcam.SetPreviewActive(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Webcam preview could not stop");
        }
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _preview.Image?.Dispose();
        }
        base.Dispose(disposing);
    }
}
