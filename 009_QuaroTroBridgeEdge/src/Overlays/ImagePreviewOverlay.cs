/*
 * Shows one image decoded from a byte buffer, with a caption above it and a Close button below,
 * all coloured from the theme provider. ShowImage disposes any image already shown before decoding
 * the new bytes, and disposing the control releases the last image the same way. Pressing Close
 * only raises CloseRequested, so hiding or removing the overlay is left to subscribers.
 */
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Overlays;

public sealed class ImagePreviewOverlay : UserControl
{
    private readonly PictureBox _picture;
    private readonly Label _caption;
    private readonly Button _closeButton;

    public ImagePreviewOverlay(IThemeProvider theme)
    {
        BackColor = theme.Colors.SurfaceElevated;
        MinimumSize = new Size(720, 520);

        _picture = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = theme.Colors.Background,
            Dock = DockStyle.Fill
        };

        _caption = new Label
        {
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            Dock = DockStyle.Top,
            Height = 32,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(12, 4, 12, 4)
        };

        _closeButton = new Button
        {
            Text = "Close",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            BackColor = theme.Colors.Surface,
            FlatStyle = FlatStyle.Flat,
            Dock = DockStyle.Bottom,
            Height = 48,
            Cursor = Cursors.Hand
        };
        _closeButton.FlatAppearance.BorderColor = theme.Colors.Border;
        // With no subscribers attached, a click on Close does nothing.
        _closeButton.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);

        // The Fill picture is added first so the caption and button, docked later, claim the top
        // and bottom edges before it takes the remaining space.
        Controls.Add(_picture);
        Controls.Add(_caption);
        Controls.Add(_closeButton);
    }

    public event EventHandler? CloseRequested;

    public void ShowImage(byte[] imageBytes, string caption)
    {
        // Null bytes throw before the current image is touched, so the old image stays on screen.
        ArgumentNullException.ThrowIfNull(imageBytes);
        DisposeCurrentImage();
        // The stream stays open for the image's lifetime, since GDI+ may read from it lazily.
        var stream = new MemoryStream(imageBytes);
        _picture.Image = Image.FromStream(stream);
        _caption.Text = caption;
    }

    private void DisposeCurrentImage()
    {
        var current = _picture.Image;
        // Detaching the image before disposing it keeps the picture box from painting an image
        // that has already been disposed.
        _picture.Image = null;
        current?.Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            DisposeCurrentImage();
        }

        base.Dispose(disposing);
    }
}
