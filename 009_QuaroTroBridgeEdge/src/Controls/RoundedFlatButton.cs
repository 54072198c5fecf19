using System.Drawing.Drawing2D;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Controls;

/// <summary>A flat, borderless button with rounded corners.</summary>
public class RoundedFlatButton : Button
{
    public RoundedFlatButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
    }

    private const int CornerRadius = 8;

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        if (Width <= 0 || Height <= 0) return;
        using GraphicsPath path = DrawingHelper.BuildRoundedRectPath(new Rectangle(0, 0, Width, Height), CornerRadius);
        Region = new Region(path);
    }
}
