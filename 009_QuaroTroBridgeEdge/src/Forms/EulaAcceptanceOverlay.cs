using System.IO;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>Accept: the start-up gate (Accept or Decline). View: read-only, from the tray's Support menu.</summary>
public enum EulaOverlayMode
{
    Accept,
    View,
}

/// <summary>
/// Shows EULA.rtf from the install folder. In Accept mode, ShowDialog returns OK only when the
/// operator accepts; Decline or closing returns Cancel.
/// </summary>
public sealed class EulaAcceptanceOverlay : Form
{
    private readonly Button _acceptButton;
    private readonly Button _declineButton;

    public EulaAcceptanceOverlay(ILogger<EulaAcceptanceOverlay> logger, IThemeProvider theme, EulaOverlayMode mode = EulaOverlayMode.Accept)
    {
        Size = new Size(760, 620);
        ThemedDialogChrome.ApplyBorderlessCard(this, theme, "End User Agreement");

        var title = new Label
        {
            Text = "QuaroTro Bridge — End User Agreement",
            Font = new Font(theme.FontFamily, theme.FontSizeLarge, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            Location = new Point(20, 16),
            AutoSize = true,
        };

        var text = new RichTextBox
        {
            Location = new Point(20, 56),
            Size = new Size(720, 480),
            ReadOnly = true,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White,
            ForeColor = Color.Black,
        };
        var path = Path.Combine(AppContext.BaseDirectory, "EULA.rtf");
        try
        {
            text.LoadFile(path, RichTextBoxStreamType.RichText);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "EULA.rtf could not be loaded from {Path}", path);
            text.Text = "The End User Agreement could not be displayed. Contact support.";
        }

        _acceptButton = new Button { Text = "Accept", Size = new Size(140, 40), Location = new Point(600, 556) };
        ThemedDialogChrome.StylePrimaryButton(_acceptButton, theme);
        _acceptButton.Click += (_, _) =>
        {
            DialogResult = DialogResult.OK;
            Close();
        };

        _declineButton = new Button { Text = "Decline", Size = new Size(140, 40), Location = new Point(450, 556) };
        ThemedDialogChrome.StyleSecondaryButton(_declineButton, theme);
        _declineButton.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        Controls.AddRange(new Control[] { title, text, _acceptButton, _declineButton });
        SetMode(mode);
    }

    public EulaOverlayMode Mode { get; private set; }

    /// <summary>View mode offers only Close; Accept mode offers Accept and Decline.</summary>
    public void SetMode(EulaOverlayMode mode)
    {
        Mode = mode;
        _acceptButton.Visible = mode == EulaOverlayMode.Accept;
        _declineButton.Text = mode == EulaOverlayMode.Accept ? "Decline" : "Close";
        _declineButton.Location = mode == EulaOverlayMode.Accept ? new Point(450, 556) : _acceptButton.Location;
        AcceptButton = mode == EulaOverlayMode.Accept ? _acceptButton : _declineButton;
        CancelButton = _declineButton;
    }
}
