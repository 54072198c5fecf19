using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>The tray icon variant shown while the dock is hidden: the base icon with a green dot in its corner.</summary>
internal static class GreenTrayIconComposer
{
    private static readonly Color Dot = Color.FromArgb(46, 194, 126);

    /// <summary>Composes onto a copy; the caller owns the returned icon.</summary>
    public static Icon Compose(Icon baseIcon)
    {
        ArgumentNullException.ThrowIfNull(baseIcon);
        var size = Math.Max(baseIcon.Width, 16);
        using var canvas = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(canvas))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.DrawIcon(baseIcon, new Rectangle(0, 0, size, size));
            var d = Math.Max(6, size * 12 / 32);
            using var brush = new SolidBrush(Dot);
            using var pen = new Pen(Color.White, Math.Max(1f, size / 32f));
            var dot = new Rectangle(size - d - 1, size - d - 1, d, d);
            g.FillEllipse(brush, dot);
            g.DrawEllipse(pen, dot);
        }

        using var borrowed = Icon.FromHandle(canvas.GetHicon());
        return (Icon)borrowed.Clone();
    }
}
