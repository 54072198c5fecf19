/*
 * Shows a borderless, fixed-layout information dialog saying that scanning goes on offline. It
 * holds a title, a three-paragraph body and one OK button that serves as both the accept and
 * cancel button, so Enter and Esc both close it with DialogResult.OK. When the dialog is shown, it
 * is fitted to the screen, forced topmost through user32 SetWindowPos, activated, and focus moves
 * to OK. Errors in that step are only logged.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>
/// Neutral informational dialog shown when the cloud cannot be reached and
/// scanning continues in offline mode.
/// </summary>
public sealed class OfflineModeOverlay : Form
{
    private readonly ILogger<OfflineModeOverlay> _logger;

    private readonly Label _titleLabel;
    private readonly Label _bodyLabel;
    private readonly Button _okButton;

    private const int DialogWidth = 540;
    private const int DialogHeight = 300;

    /// <summary>
    /// Both texts are internal constants, so tests can compare them with what the labels show.
    /// </summary>
    internal const string DialogTitle = "Offline mode";
    internal const string BodyText =
        "Bridge cannot reach the cloud right now.\n\n" +
        "Scanning will continue in offline mode. Sessions, ban list updates, and remote settings will sync automatically once connectivity returns.\n\n" +
        "Please connect to the internet when able.";

    public OfflineModeOverlay(ILogger<OfflineModeOverlay> logger, IThemeProvider theme)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ArgumentNullException.ThrowIfNull(theme);
        var colors = theme.Colors;

        Size = new Size(DialogWidth, DialogHeight);
        ThemedDialogChrome.ApplyBorderlessCard(this, theme, DialogTitle);
        DoubleBuffered = true;

        _titleLabel = new Label
        {
            AutoSize = false,
            Location = new Point(24, 20),
            Size = new Size(DialogWidth - 48, 32),
            Font = new Font(theme.FontFamily, theme.FontSizeLarge, FontStyle.Bold),
            ForeColor = colors.TextPrimary,
            BackColor = Color.Transparent,
            Text = DialogTitle,
        };
        Controls.Add(_titleLabel);

        // The height of 140 leaves room for the body's three paragraphs, which are separated by
        // blank lines.
        _bodyLabel = new Label
        {
            AutoSize = false,
            Location = new Point(24, 60),
            Size = new Size(DialogWidth - 48, 140),
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = colors.TextSecondary,
            BackColor = Color.Transparent,
            Text = BodyText,
        };
        Controls.Add(_bodyLabel);

        _okButton = new Button
        {
            Text = "OK",
            Size = new Size(120, 38),
            Location = new Point(DialogWidth - 24 - 120, 216),
            DialogResult = DialogResult.OK,
        };
        ThemedDialogChrome.StylePrimaryButton(_okButton, theme);
        Controls.Add(_okButton);
        AcceptButton = _okButton;
        CancelButton = _okButton;

        Shown += OnShown;
    }

    /// <summary>
    /// Read-only views of the label text for internal tests.
    /// </summary>
    internal string TitleTextForTesting => _titleLabel.Text;
    internal string BodyTextForTesting => _bodyLabel.Text;

    private void OnShown(object? sender, EventArgs e)
    {
        ScreenFit.Apply(this, 0.9f);
        try
        {
            // Only the z-order changes, because NOMOVE and NOSIZE make the zero position and size
            // arguments ignored.
            SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
            Activate();
            _okButton.Focus();
        }
        catch (Exception ex)
        {
            // A warning is logged and the dialog stays open even if it could not be raised or
            // focused.
            _logger.LogWarning(ex, "OfflineModeOverlay SetWindowPos(HWND_TOPMOST) failed");
        }
    }

    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_SHOWWINDOW = 0x0040;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
}
