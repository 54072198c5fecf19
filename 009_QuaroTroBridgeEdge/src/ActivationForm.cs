/*
 * Runs the first-run activation dialog: the user types a bridge key, and pressing Enter or
 * clicking Activate calls ActivateAsync. ActivateAsync sends the key to ActivationService and, on
 * success, runs ConfigurationValidator. It then reports the outcome, waits briefly and closes the
 * dialog with DialogResult.OK. On failure, a QR-related result offers to open the QR page through
 * BrowserLaunchHelper, and a contact-support result shows a warning box; the Show QR button opens
 * the same page directly. Every path reports through the single status label, and SetBusy locks
 * the inputs while a request is in flight. Callers read ActivationSucceeded after the dialog
 * closes.
 */
using System.Drawing;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge;

/// <summary>
/// Dedicated activation dialog that appears on first run (when not activated).
/// Accepts a bridge key, activates the station and validates its configuration.
/// If the cloud responds with RequiresActivationQr (or a QR-related error message),
/// the dialog offers to open the QR page; a "Show QR" button is also available.
/// </summary>
public sealed class ActivationForm : Form
{
    /// <summary>
    /// Only the theme is checked for null; the browser launcher and UI scale are optional, and a
    /// null launcher both disables Show QR and makes PromptQrActivation return without asking.
    /// </summary>
    private readonly ActivationService _activationService;
    private readonly ConfigurationValidator _configValidator;
    private readonly BrowserLaunchHelper? _browserLauncher;
    private readonly ILogger<ActivationForm> _logger;
    private readonly IThemeProvider _theme;
    private readonly IUiScale? _uiScale;

    private readonly TextBox _keyInput;
    private readonly RoundedFlatButton _activateButton;
    private readonly Button _showQrButton;
    private readonly Label _statusLabel;
    private readonly Label _titleLabel;
    private readonly Label _instructionLabel;
    private readonly ProgressBar _progressBar;

    // Theme colors captured once at construction.
    private readonly Color _statusErrorColor;
    private readonly Color _statusSuccessColor;
    private readonly Color _statusNeutralColor;
    private readonly Color _inputBackColor;
    /// <summary>
    /// The two input colours are swapped by the key box's GotFocus and LostFocus handlers to mark
    /// focus.
    /// </summary>
    private readonly Color _inputFocusBackColor;

    /// <summary>True if activation succeeded during this form's lifetime.</summary>
    public bool ActivationSucceeded { get; private set; }

    /// <summary>
    /// Layout uses fixed pixel coordinates designed for a 480x320 client; scaling is applied to the
    /// form size here and to the whole control tree later in OnShown.
    /// </summary>
    public ActivationForm(ActivationService activationService, ConfigurationValidator configValidator, ILogger<ActivationForm> logger, IThemeProvider theme, BrowserLaunchHelper? browserLauncher = null, IUiScale? uiScale = null)
    {
        _activationService = activationService;
        _configValidator = configValidator;
        _browserLauncher = browserLauncher;
        _logger = logger;
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        _uiScale = uiScale;

        var colors = _theme.Colors;
        _statusErrorColor = colors.HealthRed;
        _statusSuccessColor = colors.HealthGreen;
        _statusNeutralColor = colors.TextSecondary;
        _inputBackColor = colors.Surface;
        _inputFocusBackColor = colors.SurfaceElevated;

        Text = "QuaroTro Bridge Edge — Activation";
        Size = _uiScale?.Scale(new Size(480, 320)) ?? new Size(480, 320);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = colors.Background;
        ForeColor = colors.TextPrimary;
        DoubleBuffered = true;
        Font = new Font(_theme.FontFamily, _theme.FontSizeNormal);

        _titleLabel = new Label
        {
            Text = "Bridge Edge Activation",
            Font = new Font(_theme.FontFamily, _theme.FontSizeLarge, FontStyle.Bold),
            ForeColor = colors.TextPrimary,
            BackColor = Color.Transparent,
            Location = new Point(30, 20),
            AutoSize = true
        };

        _instructionLabel = new Label
        {
            Text = "Enter your Bridge Key to activate this station.",
            Font = new Font(_theme.FontFamily, _theme.FontSizeNormal),
            ForeColor = colors.TextSecondary,
            BackColor = Color.Transparent,
            Location = new Point(30, 60),
            AutoSize = true
        };

        var keyLabel = new Label
        {
            Text = "Bridge Key:",
            Font = new Font(_theme.FontFamily, _theme.FontSizeNormal),
            ForeColor = colors.TextSecondary,
            BackColor = Color.Transparent,
            Location = new Point(30, 100),
            AutoSize = true
        };

        // Only an empty or whitespace-only key is rejected; the placeholder shows the expected
        // grouping, but the text is never checked against it.
        _keyInput = new TextBox
        {
            Font = new Font("Consolas", 12f),
            Location = new Point(30, 126),
            Size = new Size(400, 30),
            BorderStyle = BorderStyle.FixedSingle,
            PlaceholderText = "XXXX-XXXX-XXXX-XXXX",
            BackColor = _inputBackColor,
            ForeColor = colors.TextPrimary
        };
        _keyInput.GotFocus += (_, _) => _keyInput.BackColor = _inputFocusBackColor;
        _keyInput.LostFocus += (_, _) => _keyInput.BackColor = _inputBackColor;
        // SuppressKeyPress keeps the Enter key from reaching the text box, and the returned task
        // is discarded, so ActivateAsync must surface its own outcome through the status label.
        _keyInput.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                _ = ActivateAsync();
            }
        };

        _activateButton = new RoundedFlatButton
        {
            Text = "Activate",
            Font = new Font(_theme.FontFamily, _theme.FontSizeNormal, FontStyle.Bold),
            Size = new Size(120, 38),
            Location = new Point(310, 170),
            BackColor = colors.AccentPrimary,
            ForeColor = Color.White,
            Cursor = Cursors.Hand
        };
        // Hover and pressed shades come from shifting each RGB channel of the accent by 24,
        // clamped to 0–255.
        _activateButton.FlatAppearance.MouseOverBackColor = LightenAccent(colors.AccentPrimary);
        _activateButton.FlatAppearance.MouseDownBackColor = DarkenAccent(colors.AccentPrimary);
        _activateButton.Click += async (_, _) => await ActivateAsync();

        // The button stays enabled only when a browser launcher was supplied.
        _showQrButton = new Button
        {
            Text = "Show QR",
            Font = new Font(_theme.FontFamily, _theme.FontSizeSmall),
            Size = new Size(90, 26),
            Location = new Point(342, 100),
            BackColor = colors.SurfaceElevated,
            ForeColor = colors.TextPrimary,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Enabled = _browserLauncher is not null
        };
        _showQrButton.FlatAppearance.BorderSize = 1;
        _showQrButton.FlatAppearance.BorderColor = colors.Border;
        _showQrButton.FlatAppearance.MouseOverBackColor = LightenAccent(colors.SurfaceElevated);
        _showQrButton.Click += (_, _) => OnShowQrClicked();

        // The marquee bar sits left of the Activate button on the same row and stays hidden until
        // SetBusy(true).
        _progressBar = new ProgressBar
        {
            Location = new Point(30, 170),
            Size = new Size(260, 10),
            Style = ProgressBarStyle.Marquee,
            BackColor = colors.Surface,
            ForeColor = colors.AccentPrimary,
            Visible = false
        };

        // AutoSize is off so longer messages stay inside a fixed 400x40 area instead of resizing
        // the label.
        _statusLabel = new Label
        {
            Text = "",
            Font = new Font(_theme.FontFamily, _theme.FontSizeSmall),
            ForeColor = _statusNeutralColor,
            BackColor = Color.Transparent,
            Location = new Point(30, 220),
            Size = new Size(400, 40),
            AutoSize = false
        };

        Controls.AddRange(new Control[]
        {
            _titleLabel, _instructionLabel, keyLabel, _keyInput, _activateButton, _showQrButton, _progressBar, _statusLabel
        });

        // If already activated, allow re-activation.
        if (_activationService.IsActivated)
        {
            // An already-activated station still gets the dialog; clicking Re-activate runs the
            // same ActivateAsync path.
            _statusLabel.ForeColor = _statusSuccessColor;
            _statusLabel.Text = "Already activated. Close this dialog to continue.";
            _activateButton.Text = "Re-activate";
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Scaling runs before ScreenFit.Apply, so the fit step works from the scaled size.
        _uiScale?.ApplyTo(this);
        ScreenFit.Apply(this, 0.9f);
    }

    /// <summary>
    /// Example: (250, 100, 0) becomes (255, 124, 24); alpha is kept unchanged.
    /// </summary>
    private static Color LightenAccent(Color baseColor) =>
        Color.FromArgb(baseColor.A,
            Math.Min(255, baseColor.R + 24),
            Math.Min(255, baseColor.G + 24),
            Math.Min(255, baseColor.B + 24));

    /// <summary>
    /// Example: (10, 100, 200) becomes (0, 76, 176); alpha is kept unchanged.
    /// </summary>
    private static Color DarkenAccent(Color baseColor) =>
        Color.FromArgb(baseColor.A,
            Math.Max(0, baseColor.R - 24),
            Math.Max(0, baseColor.G - 24),
            Math.Max(0, baseColor.B - 24));

    private async Task ActivateAsync()
    {
        // A whitespace-only key trims to empty and is reported without entering the busy state.
        var key = _keyInput.Text.Trim();
        if (string.IsNullOrEmpty(key))
        {
            _statusLabel.ForeColor = _statusErrorColor;
            _statusLabel.Text = "Please enter a Bridge Key.";
            return;
        }

        // Disabling both the button and the key box blocks a second activation from a click or
        // from Enter while this one is pending.
        SetBusy(true);
        _statusLabel.ForeColor = _statusNeutralColor;
        _statusLabel.Text = "Validating...";
        var shouldClose = false;

        try
        {
            // The call cannot be cancelled from the dialog, so the form may be disposed before it
            // returns; every UI update below therefore checks IsDisposed and Disposing first.
            var result = await _activationService.ActivateAsync(key, CancellationToken.None);

            if (result.Success)
            {
                // Validation runs only after a successful activation; an invalid report still
                // counts as activated and only changes the message.
                var report = _configValidator.Validate();
                var tenant = string.IsNullOrWhiteSpace(result.TenantId) ? "<none>" : result.TenantId;
                var statusText = report.IsValid
                    ? $"Activation successful! Tenant: {tenant}"
                    : "Activated, but configuration has warnings — check settings.";
                // ActivationSucceeded is set inside this UI block, so if the form was disposed
                // meanwhile it stays false even though the service succeeded.
                if (!IsDisposed && !Disposing) Invoke(() =>
                {
                    _statusLabel.ForeColor = _statusSuccessColor;
                    _statusLabel.Text = statusText;
                    ActivationSucceeded = true;
                });
                _logger.LogInformation(
                    "Activation succeeded for tenant {TenantId}, configValid={Valid}",
                    tenant, report.IsValid);
                // Give the user a beat to read then signal close, after `finally` clears busy state.
                await Task.Delay(1500);
                shouldClose = true;
            }
            else
            {
                var failure = result.ErrorMessage;
                // The QR check comes before the contact-support check, so a result flagged for
                // both shows the QR prompt.
                var isQr = result.RequiresActivationQr || IsQrError(failure);
                var contactSupport = result.RequiresContactSupport;
                if (!IsDisposed && !Disposing) Invoke(() =>
                {
                    _statusLabel.ForeColor = _statusErrorColor;
                    if (isQr)
                    {
                        _statusLabel.Text = "QR activation required — open the QR page, scan it with your phone, then click Activate.";
                        // Invoke is synchronous, so this modal prompt holds ActivateAsync here,
                        // and the form stays busy until the user answers.
                        PromptQrActivation(key);
                    }
                    else if (contactSupport)
                    {
                        // A null error message falls back to fixed wording in both the label and
                        // the message box.
                        _statusLabel.Text = failure ?? "Contact support to resolve activation.";
                        MessageBox.Show(this, failure ?? "This machine cannot be activated. Contact support.", "Activation blocked", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        _statusLabel.Text = $"Activation failed: {failure}";
                    }
                });
                _logger.LogWarning("Activation failed: code={ErrorCode} action={Action} error={Error}",
                    result.ErrorCode ?? "<none>", result.Action ?? "<none>", failure);
            }
        }
        catch (Exception ex)
        {
            // Any exception from activation or validation is shown as its message; shouldClose
            // stays false, so the dialog remains open for another try.
            if (!IsDisposed && !Disposing) Invoke(() =>
            {
                _statusLabel.ForeColor = _statusErrorColor;
                _statusLabel.Text = $"Error: {ex.Message}";
            });
            _logger.LogError(ex, "Activation threw an exception");
        }
        finally
        {
            // Running in finally guarantees the controls are re-enabled on success, failure and
            // exception.
            SetBusy(false);
        }

        // Close outside try/finally so SetBusy(false) runs before the form closes.
        if (shouldClose && !IsDisposed && !Disposing)
        {
            // Setting DialogResult to OK before Close makes a ShowDialog caller see OK.
            Invoke(() =>
            {
                DialogResult = DialogResult.OK;
                Close();
            });
        }
    }

    /// <summary>
    /// SetBusy calls itself again on the UI thread when needed, and a dispose that races with the
    /// marshal is logged at debug level instead of thrown.
    /// </summary>
    private void SetBusy(bool busy)
    {
        if (IsDisposed || Disposing) return;
        if (InvokeRequired)
        {
            try { Invoke(() => SetBusy(busy)); }
            catch (ObjectDisposedException ex) { _logger.LogDebug(ex, "ActivationForm disposed during SetBusy marshal"); }
            return;
        }
        _activateButton.Enabled = !busy;
        _keyInput.Enabled = !busy;
        _progressBar.Visible = busy;
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
    }

    /// <summary>
    /// Heuristic for recognising a QR-related activation failure: anything containing
    /// "QR" case-insensitive plus a couple of alternative phrasings, but not expiry errors.
    /// </summary>
    internal static bool IsQrError(string? failureMessage)
    {
        // Null, empty or blank messages are never treated as QR errors.
        if (string.IsNullOrWhiteSpace(failureMessage)) return false;
        // The expiry test runs first, so "QR code expired" returns false even though it contains
        // "QR".
        if (failureMessage.Contains("expired", StringComparison.OrdinalIgnoreCase))
            return false; // expired bridge keys are not a QR error
        // Example: "Device not registered" returns true, while "Invalid key" matches none of the
        // phrases and returns false.
        return failureMessage.Contains("QR", StringComparison.OrdinalIgnoreCase)
            || failureMessage.Contains("Scan the", StringComparison.OrdinalIgnoreCase)
            || failureMessage.Contains("not registered", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool ShouldPromptActivationQr(ActivationResult result)
    {
        // The explicit QR flag alone is enough; the message heuristic counts only when the result
        // does not require contact support.
        return result.RequiresActivationQr || (!result.RequiresContactSupport && IsQrError(result.ErrorMessage));
    }

    /// <summary>
    /// The serial passed in is the trimmed key; without a launcher or key, it returns silently and
    /// the caller's "QR activation required" text stays visible.
    /// </summary>
    private void PromptQrActivation(string serial)
    {
        if (_browserLauncher is null) return;
        if (string.IsNullOrEmpty(serial)) return;

        var prompt = "This serial key requires QR activation.\n\n"
                   + "1. Click Yes to open the activation QR page in your browser.\n"
                   + "2. Scan the QR code with your phone to claim the activation.\n"
                   + "3. Return here and click Activate to finish.\n\n"
                   + "Click Yes to open the QR page now, or No if you have already scanned it and want to retry.";

        var answer = MessageBox.Show(
            this,
            prompt,
            "Activation QR Required",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        // Choosing No leaves the caller's message in place, so the user can click Activate again
        // after scanning.
        if (answer != DialogResult.Yes) return;

        try
        {
            // OpenQrPage reports failure either by returning false or by throwing, and both cases
            // end in an error-coloured status.
            if (_browserLauncher.OpenQrPage(serial))
            {
                _statusLabel.ForeColor = _statusNeutralColor;
                _statusLabel.Text = "QR page opened. Scan it with your phone, then click Activate.";
            }
            else
            {
                _statusLabel.ForeColor = _statusErrorColor;
                _statusLabel.Text = "Could not open the QR page — check the diagnostics log.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Activation QR launch threw from retry prompt");
            _statusLabel.ForeColor = _statusErrorColor;
            _statusLabel.Text = "QR launch failed — see diagnostics log.";
        }
    }

    private void OnShowQrClicked()
    {
        // The button is already disabled when no launcher exists, but this guard still stops the
        // call if the handler is reached anyway.
        if (_browserLauncher is null)
        {
            _statusLabel.ForeColor = _statusNeutralColor;
            _statusLabel.Text = "QR launch is unavailable in this build.";
            return;
        }

        // The current key text is used as entered after trimming, without waiting for an
        // activation attempt.
        var serial = _keyInput.Text.Trim();
        if (string.IsNullOrEmpty(serial))
        {
            _statusLabel.ForeColor = _statusErrorColor;
            _statusLabel.Text = "Please enter your Bridge Key first, then click Show QR.";
            return;
        }

        try
        {
            var ok = _browserLauncher.OpenQrPage(serial);
            if (ok)
            {
                _statusLabel.ForeColor = _statusNeutralColor;
                _statusLabel.Text = "QR page opened in your default browser. Scan it with your phone, then click Activate.";
            }
            else
            {
                _statusLabel.ForeColor = _statusErrorColor;
                _statusLabel.Text = "Could not open the QR page — check the diagnostics log.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Activation QR launch threw");
            _statusLabel.ForeColor = _statusErrorColor;
            _statusLabel.Text = "QR launch failed — see diagnostics log.";
        }
    }
}
