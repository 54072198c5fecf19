/*
 * Shows a borderless window with a QR code for the kiosk's cloud-scan URL, which is built locally
 * from the configured API base and serial. The constructor builds a close bar docked at the top
 * and a content panel that fills the rest. Inside the panel are a hidden picture box, a hidden
 * caption docked at the bottom, and a status label that fills the panel and shows a loading
 * message. When the window is shown, it is fitted to the screen and LoadQr builds the URL. An
 * empty URL or any exception switches to a status message through ShowStatus; otherwise RenderQr
 * draws the code and shows the box and caption. CenterQrBox runs after rendering and on every
 * resize of the content panel, and Dispose releases the current QR bitmap.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QRCoder;

namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>
/// Overlay shown when "Cloud Scan" is tapped.
/// Displays the kiosk's cloud-scan URL as a QR code for phone-based login.
/// </summary>
public sealed class PhoneLoginQrOverlay : Form
{
    /// <summary>
    /// Each QR module is drawn 10 pixels wide; the Zoom size mode then scales the PNG to fit the
    /// 380x380 box.
    /// </summary>
    private const int QrPixelsPerModule = 10;

    private readonly ILogger<PhoneLoginQrOverlay> _logger;
    private readonly IOptions<CloudClientOptions> _cloudOptions;
    private readonly IThemeProvider _theme;

    private readonly Panel _content;
    private readonly PictureBox _qrBox;
    private readonly Label _statusLabel;
    private readonly Label _captionLabel;

    public PhoneLoginQrOverlay(ILogger<PhoneLoginQrOverlay> logger, IOptions<CloudClientOptions> cloudOptions, IThemeProvider theme)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _cloudOptions = cloudOptions ?? throw new ArgumentNullException(nameof(cloudOptions));
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));

        var colors = _theme.Colors;

        Text = "Cloud Scan";
        Size = new Size(720, 820);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = colors.Background;
        ForeColor = colors.TextPrimary;
        // With KeyPreview on, the form's KeyDown handler sees Esc before the focused child control
        // does.
        KeyPreview = true;

        // Close bar (acts as title bar since FormBorderStyle.None removes Windows chrome).
        var closeBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 52,
            BackColor = colors.SurfaceElevated,
            Padding = new Padding(16, 0, 8, 0),
        };
        Controls.Add(closeBar);

        var titleLabel = new Label
        {
            Text = "Cloud Scan",
            Font = new Font(_theme.FontFamily, _theme.FontSizeLarge, FontStyle.Bold),
            ForeColor = colors.TextPrimary,
            Dock = DockStyle.Left,
            AutoSize = false,
            Width = 400,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        closeBar.Controls.Add(titleLabel);

        var closeButton = new Button
        {
            Text = "Close",
            Size = new Size(96, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = colors.Surface,
            ForeColor = colors.TextPrimary,
            Font = new Font(_theme.FontFamily, _theme.FontSizeNormal),
            Dock = DockStyle.Right,
            Cursor = Cursors.Hand,
            TabStop = false,
        };
        closeButton.FlatAppearance.BorderColor = colors.Border;
        closeButton.Click += (_, _) => Close();
        closeBar.Controls.Add(closeButton);
        // Esc also presses the Close button through CancelButton, besides the KeyDown handler
        // below.
        CancelButton = closeButton;

        // Content area fill. QR + caption must stay above the close bar (Controls.Add order).
        _content = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = colors.Background,
        };
        Controls.Add(_content);
        // The handler can fire while layout is still running; CenterQrBox checks _qrBox for null
        // to cover a Resize raised before the box is assigned.
        _content.Resize += (_, _) => CenterQrBox();

        _qrBox = new PictureBox
        {
            Size = new Size(380, 380),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.White,
            Visible = false,
        };
        _content.Controls.Add(_qrBox);

        _captionLabel = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            Text = "Scan with a phone to open Cloud Scan on that device, then enter the kiosk PIN.",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(_theme.FontFamily, _theme.FontSizeNormal),
            ForeColor = colors.TextSecondary,
            BackColor = colors.Background,
            Visible = false,
        };
        _content.Controls.Add(_captionLabel);

        _statusLabel = new Label
        {
            Text = "Loading QR...",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(_theme.FontFamily, _theme.FontSizeNormal),
            ForeColor = colors.TextSecondary,
            BackColor = colors.Background,
        };
        _content.Controls.Add(_statusLabel);

        Shown += OnShown;

        // ESC always closes this overlay.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                Close();
            }
        };
    }

    private void OnShown(object? sender, EventArgs e)
    {
        ScreenFit.Apply(this, 0.9f);
        LoadQr();
    }

    private void LoadQr()
    {
        try
        {
            // No network call — the cloud-scan URL is derived from the configured
            // API base and the kiosk's serial number.
            var opts = _cloudOptions.Value;
            // Build returning null or empty means no URL can be made; the warning logs only
            // whether a serial and an API base are present, never their values.
            var kioskUrl = KioskScanQrUrlBuilder.Build(opts.ApiBase, opts.NormalizedSerial.Value);
            if (string.IsNullOrEmpty(kioskUrl))
            {
                _logger.LogWarning(
                    "Cloud Scan QR: kiosk URL unavailable (activated={Activated}, hasApiBase={HasApiBase})",
                    !opts.NormalizedSerial.IsEmpty,
                    !string.IsNullOrWhiteSpace(opts.ApiBase));
                ShowStatus("This kiosk isn't activated yet.\nActivate it, then reopen Cloud Scan.");
                return;
            }

            // Stops rendering when the form has already been disposed.
            if (IsDisposed)
            {
                return;
            }

            RenderQr(kioskUrl);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cloud Scan QR: failed to render");
            ShowStatus("Couldn't load the QR code.\nPlease try again, or contact support if this persists.");
        }
    }

    private void RenderQr(string kioskUrl)
    {
        using var generator = new QRCodeGenerator();
        // Error-correction level M is used for the QR code.
        using var data = generator.CreateQrCode(kioskUrl, QRCodeGenerator.ECCLevel.M);
        var pngHandling = new PngByteQRCode(data);
        var pngBytes = pngHandling.GetGraphic(QrPixelsPerModule);

        // Copy out of the MemoryStream so the Bitmap doesn't retain an open stream.
        using var distinctStream = new MemoryStream(pngBytes);
        using var loadedBitmap = new Bitmap(distinctStream);
        // The constructor copy draws the pixels into a bitmap that does not depend on the stream,
        // so the stream and loadedBitmap can be disposed when the method returns.
        var copiedBitmap = new Bitmap(loadedBitmap);

        // The new image is assigned before the old one is disposed, so the box never holds a
        // disposed image and repeated renders do not leak bitmaps.
        var oldImage = _qrBox.Image;
        _qrBox.Image = copiedBitmap;
        oldImage?.Dispose();

        _statusLabel.Visible = false;
        _qrBox.Visible = true;
        CenterQrBox();
        // Bringing the box and caption to the front puts them above the status label, which is
        // docked to fill the same panel.
        _qrBox.BringToFront();
        _captionLabel.Visible = true;
        _captionLabel.BringToFront();
    }

    private void CenterQrBox()
    {
        if (_qrBox is null)
        {
            return;
        }

        // Caption takes the bottom 56px; center the QR in the remaining space so
        // the gap below the QR and the caption above it are roughly equal.
        var available = _content.ClientSize.Height - _captionLabel.Height;
        var x = Math.Max(0, (_content.ClientSize.Width - _qrBox.Width) / 2);
        var y = Math.Max(0, (available - _qrBox.Height) / 2);
        _qrBox.Location = new Point(x, y);
    }

    /// <summary>
    /// Hides the QR box and caption and brings the status text to the front; it does nothing once
    /// the form is disposed.
    /// </summary>
    private void ShowStatus(string message)
    {
        if (IsDisposed)
        {
            return;
        }

        _statusLabel.Text = message;
        _statusLabel.Visible = true;
        _statusLabel.BringToFront();
        _captionLabel.Visible = false;
        _qrBox.Visible = false;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // A failure while disposing the bitmap is logged so that base.Dispose still runs and
            // releases the controls.
            try
            {
                _qrBox.Image?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Cloud Scan QR: QR bitmap dispose failed");
            }
        }

        base.Dispose(disposing);
    }
}
