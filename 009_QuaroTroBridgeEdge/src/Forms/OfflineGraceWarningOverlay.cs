/*
 * Shows a fixed-size, borderless warning dialog with a countdown of the remaining offline grace
 * time. The constructor places the title, body, a bordered countdown panel, the footer and the OK
 * button at absolute positions worked out from DialogWidth. Call Configure before showing the
 * dialog, because it fills in the countdown text and picks its color. When the dialog is shown, it
 * is fitted to the screen, raised topmost through user32 SetWindowPos, activated, and focus moves
 * to OK. Because OK is both the accept and cancel button, Enter and Esc each close the dialog with
 * DialogResult.OK.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Core.Infrastructure;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>
/// Advisory overlay shown while the offline grace period is running out. It uses
/// <see cref="ThemedDialogChrome.ApplyBorderlessCard"/> for chrome so the operator
/// can close it with Esc or the OK button and continue.
/// </summary>
public sealed class OfflineGraceWarningOverlay : Form
{
    private readonly ILogger<OfflineGraceWarningOverlay> _logger;
    /// <summary>
    /// Both countdown colors come from the theme once, at construction; Configure picks between
    /// them.
    /// </summary>
    private readonly Color _amber;
    private readonly Color _red;

    private readonly Label _titleLabel;
    private readonly Label _bodyLabel;
    private readonly Panel _remainingPanel;
    private readonly Label _remainingLabel;
    private readonly Label _footerLabel;
    private readonly Button _okButton;

    /// <summary>
    /// Widths are DialogWidth - 48, which leaves a 24px margin on each side: 540 - 48 = 492.
    /// </summary>
    private const int DialogWidth = 540;
    private const int DialogHeight = 360;

    public OfflineGraceWarningOverlay(ILogger<OfflineGraceWarningOverlay> logger, IThemeProvider theme)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ArgumentNullException.ThrowIfNull(theme);
        var colors = theme.Colors;
        _amber = colors.AlertExpired;
        _red = colors.HealthRed;

        Size = new Size(DialogWidth, DialogHeight);
        ThemedDialogChrome.ApplyBorderlessCard(this, theme, "Cloud Verification Required");
        DoubleBuffered = true;

        _titleLabel = new Label
        {
            AutoSize = false,
            Location = new Point(24, 20),
            Size = new Size(DialogWidth - 48, 32),
            Font = new Font(theme.FontFamily, theme.FontSizeLarge, FontStyle.Bold),
            ForeColor = colors.TextPrimary,
            BackColor = Color.Transparent,
            Text = "Cloud Verification Required",
        };
        Controls.Add(_titleLabel);

        _bodyLabel = new Label
        {
            AutoSize = false,
            Location = new Point(24, 60),
            Size = new Size(DialogWidth - 48, 70),
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = colors.TextSecondary,
            BackColor = Color.Transparent,
            Text =
                "Bridge cannot reach the cloud.\n\n" +
                "Scanning continues normally, but cloud access is required to keep your license active.",
        };
        Controls.Add(_bodyLabel);

        // Placed at y=145, just below the body label, which ends at 60 + 70 = 130.
        _remainingPanel = new Panel
        {
            Location = new Point(24, 145),
            Size = new Size(DialogWidth - 48, 60),
            BackColor = colors.Background,
            BorderStyle = BorderStyle.FixedSingle,
        };
        Controls.Add(_remainingPanel);

        // Docked to fill the panel so the large text stays centered in it; it stays empty until
        // Configure runs.
        _remainingLabel = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(theme.FontFamily, theme.FontSizeTitle, FontStyle.Bold),
            ForeColor = _amber,
            BackColor = Color.Transparent,
            Text = string.Empty,
        };
        _remainingPanel.Controls.Add(_remainingLabel);

        _footerLabel = new Label
        {
            AutoSize = false,
            Location = new Point(24, 220),
            Size = new Size(DialogWidth - 48, 50),
            Font = new Font(theme.FontFamily, theme.FontSizeSmall),
            ForeColor = colors.TextSecondary,
            BackColor = Color.Transparent,
            Text = "Please restore internet connectivity before the deadline to prevent scanning from being suspended.",
        };
        Controls.Add(_footerLabel);

        _okButton = new Button
        {
            Text = "OK",
            Size = new Size(120, 38),
            Location = new Point(DialogWidth - 24 - 120, 276),
            DialogResult = DialogResult.OK,
        };
        ThemedDialogChrome.StylePrimaryButton(_okButton, theme);
        Controls.Add(_okButton);
        // Enter and Esc both press the single OK button, so every way of closing returns
        // DialogResult.OK.
        AcceptButton = _okButton;
        CancelButton = _okButton;

        Shown += OnShown;
    }

    /// <summary>
    /// Sets the countdown text and color, then returns this so a call can be chained before
    /// ShowDialog. The color is amber only when more than a full day remains: 36 hours gives
    /// TotalDays 1.5, which is amber, while exactly 24 hours gives 1.0 and a negative span gives
    /// less than 1, both red.
    /// </summary>
    public OfflineGraceWarningOverlay Configure(TimeSpan remaining)
    {
        _remainingLabel.Text = TimeDescriptionFormatter.DescribeRemainingGrace(remaining);
        _remainingLabel.ForeColor = remaining.TotalDays > 1 ? _amber : _red;
        return this;
    }

    /// <summary>
    /// Exposes the configured countdown text and color to internal test code without making the
    /// label public.
    /// </summary>
    internal string RemainingTextForTesting => _remainingLabel.Text;
    internal Color RemainingForeColorForTesting => _remainingLabel.ForeColor;

    private void OnShown(object? sender, EventArgs e)
    {
        ScreenFit.Apply(this, 0.9f);
        try
        {
            // NOMOVE and NOSIZE make the zero coordinates and size ignored, so only the z-order
            // changes to topmost and the window is shown.
            SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
            Activate();
            _okButton.Focus();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "OfflineGraceWarningOverlay SetWindowPos(HWND_TOPMOST) failed");
        }
    }

    /// <summary>
    /// -1 is the Win32 HWND_TOPMOST insert-after value, and the flags are the standard SWP bit
    /// values, combined with bitwise OR.
    /// </summary>
    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_SHOWWINDOW = 0x0040;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
}
