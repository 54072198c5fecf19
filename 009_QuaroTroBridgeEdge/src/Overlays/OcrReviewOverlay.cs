using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Overlays;

/// <summary>Window for reviewing a scan's OCR read; registered for the pipeline's review requests.</summary>
public sealed class OcrReviewOverlay : Form
{
    public OcrReviewOverlay(IThemeProvider theme)
    {
        Text = "OCR Review";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(640, 480);
        BackColor = theme.Colors.Background;
        ShowInTaskbar = false;
    }
}
