/*
 * Shows a borderless window holding a QR code for a pairing login URL fetched for this machine.
 * When the window is shown it fits itself to the screen, starts an asynchronous load and starts a
 * one-minute timer. The load first asks the activation service whether pairing is allowed and for
 * a machine fingerprint, then requests a pairing token with that fingerprint and the station name.
 * On success the URL is drawn as a QR bitmap and the token expiry is kept, so each tick can reload
 * once expiry minus the configured skew has passed. Any failure swaps the QR for a status message,
 * and closing stops the timer and cancels the pending load.
 */
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QRCoder;
using System.Windows.Forms;

namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>
/// Remote Scanner pairing overlay — shows a QR code for the pairing login URL
/// so a staff phone can scan it and pair this door.
///
/// The form is closed when the owner clicks Close or presses Escape. The QR is
/// regenerated once the current pairing token's expiry is within
/// <see cref="RemoteScannerOptions.PairingRefreshSkewMinutes"/> minutes.
/// </summary>
public sealed class RemoteScannerQrOverlay : Form
{
    /// <summary>
    /// Each QR module is drawn as a 10×10 pixel square, so a 25-module code is 250 pixels wide
    /// before quiet zones; the PictureBox then zooms the result into its 380×380 area.
    /// </summary>
    private const int QrPixelsPerModule = 10;

    private readonly ILogger<RemoteScannerQrOverlay> _logger;
    private readonly IRemoteScannerClient _client;
    private readonly ActivationService _activation;
    private readonly IStationNameProvider _stationName;
    private readonly IOptions<RemoteScannerOptions> _options;
    private readonly IThemeProvider _theme;

    private readonly Panel _content;
    private readonly PictureBox _qrBox;
    private readonly Label _statusLabel;
    private readonly Label _captionLabel;
    private readonly Label _stationLabel;
    private readonly System.Windows.Forms.Timer _refreshTimer;

    /// <summary>
    /// Stays null until a load succeeds, and while it is null the timer does nothing, so a failed
    /// first load is not retried by the timer.
    /// </summary>
    private long? _expiresUnix;
    /// <summary>
    /// Replaced on every load; the previous source is cancelled first so only the newest load may
    /// update the controls.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private Task _loadTask = Task.CompletedTask;

    public RemoteScannerQrOverlay(
        ILogger<RemoteScannerQrOverlay> logger,
        IRemoteScannerClient client,
        ActivationService activation,
        IStationNameProvider stationName,
        IOptions<RemoteScannerOptions> options,
        IThemeProvider theme)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _activation = activation ?? throw new ArgumentNullException(nameof(activation));
        _stationName = stationName ?? throw new ArgumentNullException(nameof(stationName));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));

        var colors = _theme.Colors;
        Text = "Door Pair";
        Size = new Size(720, 860);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = colors.Background;
        ForeColor = colors.TextPrimary;
        // Lets the form-level KeyDown handler below see keys before the focused child control
        // does.
        KeyPreview = true;

        // Header strip with title + Close button.
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 52,
            BackColor = colors.SurfaceElevated,
            Padding = new Padding(16, 0, 8, 0),
        };
        Controls.Add(header);

        var title = new Label
        {
            Text = "Door Pair",
            Font = new Font(_theme.FontFamily, _theme.FontSizeLarge, FontStyle.Bold),
            ForeColor = colors.TextPrimary,
            Dock = DockStyle.Left,
            AutoSize = false,
            Width = 420,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        header.Controls.Add(title);

        var closeBtn = new Button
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
        closeBtn.FlatAppearance.BorderColor = colors.Border;
        closeBtn.Click += (_, _) => Close();
        header.Controls.Add(closeBtn);
        // Also maps Escape to the Close button through the form's cancel-button handling.
        CancelButton = closeBtn;

        // Center content panel.
        _content = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = colors.Background,
        };
        Controls.Add(_content);
        // Keeps the QR centred whenever the content panel changes size, for example after the
        // window is resized to fit the screen.
        _content.Resize += (_, _) => CenterQrBox();

        _qrBox = new PictureBox
        {
            Size = new Size(380, 380),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.White,
            Visible = false,
        };
        // Hidden until the first successful render; until then the status label fills the content
        // area.
        _content.Controls.Add(_qrBox);

        _stationLabel = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 36,
            Text = string.Empty,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(_theme.FontFamily, _theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = colors.TextPrimary,
            BackColor = colors.Background,
            Visible = false,
        };
        _content.Controls.Add(_stationLabel);

        _captionLabel = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            Text = "Scan with a staff phone to pair this door for Remote Scanner.",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(_theme.FontFamily, _theme.FontSizeNormal),
            ForeColor = colors.TextSecondary,
            BackColor = colors.Background,
            Visible = false,
        };
        _content.Controls.Add(_captionLabel);

        // Initial status line ("Loading QR..." → replaced on success or failure).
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

        // 60s tick — the form decides on its own when to refresh based on the
        // current pairing token's expiry. A 60s tick is more than fine
        // for QR refresh latency (refresh-skew is measured in minutes).
        _refreshTimer = new System.Windows.Forms.Timer { Interval = 60_000 };
        _refreshTimer.Tick += OnRefreshTick;

        Shown += OnShown;
        FormClosed += (_, _) =>
        {
            // Stopping the timer prevents further reloads after close.
            _refreshTimer.Stop();
            // Cancelling makes any pending load exit through its cancellation checks without
            // touching the closed form.
            _loadCts?.Cancel();
        };

        // Esc anywhere closes — handled at form level so it works even when
        // the header isn't focused (e.g., when content area has focus).
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) Close();
        };
    }

    private void OnShown(object? sender, EventArgs e)
    {
        ScreenFit.Apply(this, 0.9f);
        StartLoadQr();
        // The load starts immediately, and the first refresh check comes a full minute later.
        _refreshTimer.Start();
    }

    private void OnRefreshTick(object? sender, EventArgs e)
    {
        if (_expiresUnix is null) return;
        // A configured skew below 1 is raised to 1 minute.
        var skewMinutes = Math.Max(1, _options.Value.PairingRefreshSkewMinutes);
        var threshold = DateTimeOffset.FromUnixTimeSeconds(_expiresUnix.Value)
            .UtcDateTime
            .AddMinutes(-skewMinutes);
        // Example: a token expiring at 12:30 UTC with a 5-minute skew gives a 12:25 threshold, so
        // the first tick at or after 12:25 reloads. Until the new token arrives the old expiry
        // remains, so later ticks can start another load, which cancels the earlier one.
        if (DateTime.UtcNow >= threshold)
            StartLoadQr();
    }

    /// <summary>
    /// Fire-and-forget kickoff so the synchronous OnShown and refresh tick
    /// don't have to await.
    /// </summary>
    private void StartLoadQr()
    {
        // The task is stored but not awaited; LoadQrAsync catches its own exceptions.
        _loadTask = LoadQrAsync();
    }

    private async Task LoadQrAsync()
    {
        // Cancel any in-flight load before starting a new one (defensive against
        // the refresh firing while an earlier load is still in flight).
        _loadCts?.Cancel();
        // The superseded load sees its own token cancelled at its next check and returns silently.
        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the control updates after each
            // await rely on.
            var gate = await _activation.EvaluateDoorPairGateAsync(ct).ConfigureAwait(true);
            // Every await is followed by this check, because the form may have closed or a newer
            // load may have started in the meantime.
            if (ct.IsCancellationRequested || IsDisposed) return;

            // A blank fingerprint is treated the same as a denied gate. The stored expiry is left
            // unchanged, so an earlier successful token keeps the timer retrying.
            if (!gate.Allowed || string.IsNullOrWhiteSpace(gate.MachineFingerprint))
            {
                _logger.LogWarning("Door Pair QR: gate denied (transport={Transport})", gate.IsTransportFailure);
                // The gate's own message is preferred, with the activation hint used only when
                // none is given.
                ShowStatus(gate.DenyMessage
                    ?? "This kiosk isn't activated yet.\nActivate it, then reopen Door Pair.");
                return;
            }

            var result = await _client.GetPairingTokenAsync(gate.MachineFingerprint, _stationName.ResolvedName, ct)
                .ConfigureAwait(true);
            if (ct.IsCancellationRequested || IsDisposed) return;

            // A success flag without a usable login URL also counts as a failure.
            if (!result.Success || string.IsNullOrWhiteSpace(result.LoginUrl))
            {
                _logger.LogWarning("Door Pair QR: pairing_token failed ({Error})", result.ErrorMessage);
                var detail = string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? "Unknown error"
                    : result.ErrorMessage;
                ShowStatus("Couldn't load the QR code.\n" + detail
                    + "\n\nPlease try again, or contact support if this persists.");
                return;
            }

            // This expiry drives the next threshold check in OnRefreshTick.
            _expiresUnix = result.ExpiresUnix;
            // The station name returned with the token wins, and the locally resolved name is the
            // fallback.
            RenderQr(result.LoginUrl!, result.StationName ?? _stationName.ResolvedName);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Form closed or a newer load supersedes — silent exit.
        }
        catch (Exception ex)
        {
            // The filtered catch above only handles cancellation of this load's own token; any
            // other cancellation arrives here and shows the generic error.
            _logger.LogWarning(ex, "Door Pair QR: failed to load");
            if (!IsDisposed)
                ShowStatus("Couldn't load the QR code.\nPlease try again, or contact support if this persists.");
        }
    }

    private void RenderQr(string loginUrl, string stationName)
    {
        using var generator = new QRCodeGenerator();
        // ECC level Q lets the code still read with roughly a quarter of it damaged or obscured.
        using var data = generator.CreateQrCode(loginUrl, QRCodeGenerator.ECCLevel.Q);
        // PngByteQRCode is the lightweight in-memory renderer — no GDI+ allocation
        // until we copy bytes into a Bitmap for the PictureBox to display.
        var pngQr = new PngByteQRCode(data);
        var png = pngQr.GetGraphic(QrPixelsPerModule, drawQuietZones: true);

        using var ms = new System.IO.MemoryStream(png);
        using var src = new System.Drawing.Bitmap(ms);
        // A GDI+ bitmap built from a stream needs that stream kept open, so the image is copied
        // into a standalone bitmap before the stream and source are disposed at the end of the
        // method.
        var copy = new System.Drawing.Bitmap(src);

        var old = _qrBox.Image;
        _qrBox.Image = copy;
        // The old image is disposed only after the PictureBox stops referencing it.
        old?.Dispose();

        _statusLabel.Visible = false;
        _qrBox.Visible = true;
        _stationLabel.Text = stationName;
        _stationLabel.Visible = true;
        _captionLabel.Visible = true;
        CenterQrBox();
        // These calls raise the QR and labels above the status label in z-order.
        _qrBox.BringToFront();
        _stationLabel.BringToFront();
        _captionLabel.BringToFront();
    }

    private void CenterQrBox()
    {
        // The Resize handler is attached before _qrBox is assigned, so a resize during
        // construction must not use it.
        if (_qrBox == null) return;
        var centerHeight = _content.ClientSize.Height
            - _captionLabel.Height - _stationLabel.Height;
        // Example: a 720×808 client area minus the 56 and 36 pixel labels leaves 716 pixels,
        // placing the 380 pixel box at (170, 168). Math.Max keeps the box from moving off the
        // top-left when the area is smaller than the box.
        _qrBox.Location = new Point(
            Math.Max(0, (_content.ClientSize.Width - _qrBox.Width) / 2),
            Math.Max(0, (centerHeight - _qrBox.Height) / 2));
    }

    private void ShowStatus(string message)
    {
        // Guards late callbacks that arrive after the form has been disposed.
        if (IsDisposed) return;
        _statusLabel.Text = message;
        _statusLabel.Visible = true;
        _statusLabel.BringToFront();
        _captionLabel.Visible = false;
        _stationLabel.Visible = false;
        _qrBox.Visible = false;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _refreshTimer.Dispose();
            _loadCts?.Dispose();
            try
            {
                // The image currently shown is disposed here, and a failure is logged so it does
                // not interrupt base disposal.
                _qrBox.Image?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Door Pair QR: QR bitmap dispose failed");
            }
        }
        base.Dispose(disposing);
    }
}
