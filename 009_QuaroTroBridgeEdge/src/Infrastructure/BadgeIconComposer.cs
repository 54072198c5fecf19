using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Composes a small count-pill into the top-right corner of an application icon.
/// The composition runs entirely in-process and yields a new icon.
/// </summary>
internal static class BadgeIconComposer
{
    /// <summary>
    /// Composes the count badge onto a copy of <paramref name="baseIcon"/>.
    /// Never mutates the source icon; the caller owns (and must dispose) the
    /// returned icon. <paramref name="count"/> must be positive — callers clear
    /// the badge by reverting to the untouched base icon instead of composing 0.
    /// Counts above 99 are shown as the "99+" overflow pill.
    /// </summary>
    public static Icon Compose(Icon baseIcon, int count)
    {
        ArgumentNullException.ThrowIfNull(baseIcon);
        if (count <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count), "Badge count must be positive. Call ApplyOverlayBadgeCount(0) instead to clear the badge.");
        }

        // The invariant culture keeps the digits the same in every locale. Any count above 99
        // collapses to the three-character "99+" pill.
        string text = count > 99 ? "99+" : count.ToString(CultureInfo.InvariantCulture);
        // Icons smaller than 16 px still get a 16x16 canvas, so the pill's minimum sizes below
        // always fit.
        int size = Math.Max(baseIcon.Width, 16);

        using Bitmap canvas = new(size, size, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(canvas))
        {
            // The pill is only a few pixels tall, so antialiasing and high-quality offsets keep
            // its curved edges and glyphs from looking jagged.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Icon.ToBitmap() yields an ICON-format bitmap whose first draw can
            // come out blank, so draw the source icon directly.
            g.DrawIcon(baseIcon, new Rectangle(0, 0, size, size));

            DrawBadge(g, size, text);
        }

        // GetHicon's handle is only borrowed; clone into managed Icon, then
        // release the native handle.
        IntPtr iconHandle = canvas.GetHicon();
        try
        {
            using Icon borrowed = Icon.FromHandle(iconHandle);
            // The clone must be taken before the finally block destroys the native handle, because
            // the returned icon outlives it.
            return (Icon)borrowed.Clone();
        }
        finally
        {
            _ = DestroyIcon(iconHandle);
        }
    }

    private static void DrawBadge(Graphics g, int iconSize, string text)
    {
        // Pill hugs the top-right corner, scaled to the icon size.
        int badgeHeight = Math.Max(10, iconSize * 18 / 32);
        // At 32 px the pill is 18 high, each character is 7 wide and the padding is 3. "5" gives
        // max(18, 13) = 18 wide, a circle. "42" gives 20 wide at x = 11. "99+" gives 27 wide at x
        // = 4.
        int charWidth = Math.Max(6, iconSize * 7 / 32);
        int horizontalPadding = Math.Max(2, iconSize * 3 / 32);
        int textWidth = Math.Max(badgeHeight, (text.Length * charWidth) + (horizontalPadding * 2));

        Rectangle pill = new(iconSize - textWidth - 1, 0, textWidth, badgeHeight);
        using GraphicsPath pillPath = CreatePillPath(pill);

        using SolidBrush pillBrush = new(BadgeFill);
        using Pen outline = new(BadgeStroke, Math.Max(1f, iconSize / 32f));
        g.FillPath(pillBrush, pillPath);
        g.DrawPath(outline, pillPath);

        // The size is in pixels: 8.5 px at 32 px, and never below 6 px.
        float fontPoints = Math.Max(6f, iconSize * 8.5f / 32f);
        using Font font = new("Segoe UI", fontPoints, FontStyle.Bold, GraphicsUnit.Pixel);
        using SolidBrush textBrush = new(BadgeText);
        using StringFormat format = new()
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };
        g.DrawString(text, font, textBrush, pill, format);
    }

    private static GraphicsPath CreatePillPath(Rectangle r)
    {
        GraphicsPath path = new();
        int capDiameter = r.Height;
        // When the width is no more than the height there is no straight section, so a plain
        // ellipse is drawn.
        if (r.Width <= r.Height)
        {
            // Single digit: near-circle pill.
            path.AddEllipse(r);
            return path;
        }

        // The left cap sweeps from 90 to 270 degrees and the right cap from 270 through 0 to 90.
        // CloseFigure then joins them with the straight top and bottom edges.
        path.AddArc(r.X, r.Y, capDiameter, capDiameter, 90, 180);
        path.AddArc(r.Right - capDiameter, r.Y, capDiameter, capDiameter, 270, 180);
        path.CloseFigure();
        return path;
    }

    private static readonly Color BadgeFill = Color.FromArgb(230, 57, 70);   // #E63946
    private static readonly Color BadgeStroke = Color.FromArgb(255, 255, 255);
    private static readonly Color BadgeText = Color.FromArgb(255, 255, 255);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);
}
