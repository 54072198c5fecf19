/*
 * Draws a vertical column chart in which each BreakdownRow gets an equal-width slot along a shared
 * baseline, and a column whose height is its count divided by the largest count. SetData replaces
 * the rows and invalidates the control. OnPaint then carves the client area into a plot region,
 * with a band reserved above for count labels and a band below for axis labels. It draws the axis
 * and dotted guide lines, then the columns, counts and thinned-out labels. Column shapes come from
 * BuildRoundedTopRectPath, which rounds only the two top corners.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Core.Statistics;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Controls;

/// <summary>
/// Vertical bar chart for breakdowns over small ordered sets of categories. Bars grow upward
/// from a shared baseline so their relative heights are immediately comparable, and axis labels
/// are thinned out automatically so long series stay readable on narrow layouts.
/// </summary>
public sealed class BreakdownColumnChart : UserControl
{
    private const int OuterPaddingPx = 16;
    /// <summary>
    /// This band above the plot lets the count over a full-height column sit between the padding
    /// and plotTop without being clipped.
    /// </summary>
    private const int TopCountReservePx = 22;
    private const int XAxisReservePx = 28;
    private const int MinColumnGapPx = 4;
    private const int MaxColumnWidthPx = 48;
    private const int MinLabelSpacingPx = 44;
    private const int BarCornerRadiusPx = 4;

    private readonly IThemeProvider _theme;
    private readonly Color _barColor;
    private IReadOnlyList<BreakdownRow> _rows = Array.Empty<BreakdownRow>();

    public BreakdownColumnChart(IThemeProvider theme, Color barColor)
    {
        _theme = theme;
        _barColor = barColor;
        SetStyle(
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw |
            ControlStyles.UserPaint,
            true);
        BackColor = theme.Colors.Surface;
        ForeColor = theme.Colors.TextPrimary;
    }

    public void SetData(IReadOnlyList<BreakdownRow> rows)
    {
        _rows = rows ?? Array.Empty<BreakdownRow>();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        using (var surfaceBrush = new SolidBrush(_theme.Colors.Surface))
        {
            graphics.FillRectangle(surfaceBrush, ClientRectangle);
        }

        if (_rows.Count == 0)
        {
            using var emptyFont = new Font(_theme.FontFamily, _theme.FontSizeNormal);
            TextRenderer.DrawText(
                graphics,
                "(no data)",
                emptyFont,
                ClientRectangle,
                _theme.Colors.TextDisabled,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        var maxCount = 0;
        for (var index = 0; index < _rows.Count; index++)
        {
            if (_rows[index].Count > maxCount)
            {
                maxCount = _rows[index].Count;
            }
        }

        // When all counts are zero, substituting 1 avoids dividing by zero, and every column then
        // gets a height of 0.
        if (maxCount == 0)
        {
            maxCount = 1;
        }

        // For example, a 400×240 control gives a plot from x 16 to 384, with plotTop at 38 and the
        // baseline at 196, so plotWidth is 368 and plotHeight is 158.
        var plotLeft = OuterPaddingPx;
        var plotRight = ClientSize.Width - OuterPaddingPx;
        var plotTop = OuterPaddingPx + TopCountReservePx;
        var baseline = ClientSize.Height - OuterPaddingPx - XAxisReservePx;
        var plotWidth = Math.Max(0, plotRight - plotLeft);
        var plotHeight = Math.Max(0, baseline - plotTop);
        // If padding and the reserved bands use up the whole client area, only the background fill
        // from above remains.
        if (plotWidth <= 0 || plotHeight <= 0)
        {
            return;
        }

        var slotWidth = (float)plotWidth / _rows.Count;
        // The column fills its slot minus a 4 px gap, capped at 48 px and never under 2 px. With 8
        // rows in 368 px, the slot is 46 px and the column 42 px; with 40 rows, the slot is 9.2 px
        // and the column 5 px.
        var barWidth = Math.Max(2, (int)Math.Min(MaxColumnWidthPx, slotWidth - MinColumnGapPx));

        using var axisPen = new Pen(_theme.Colors.Divider, 1f);
        graphics.DrawLine(axisPen, plotLeft, baseline, plotRight, baseline);

        // Faint horizontal guide lines at each quartile so the eye can track relative counts.
        const int gridLineCount = 4;
        using var gridPen = new Pen(DrawingHelper.BlendOverlay(_theme.Colors.Surface, _theme.Colors.Border, 0.5f), 1f)
        {
            DashStyle = DashStyle.Dot
        };
        for (var line = 1; line <= gridLineCount; line++)
        {
            // Lines sit at 1/4, 2/4, 3/4 and 4/4 of plotHeight above the baseline, so the last one
            // marks plotTop, the height of the largest count.
            var y = baseline - (int)(plotHeight * ((float)line / gridLineCount));
            graphics.DrawLine(gridPen, plotLeft, y, plotRight, y);
        }

        using var countFont = new Font(_theme.FontFamily, _theme.FontSizeSmall, FontStyle.Bold);
        using var labelFont = new Font(_theme.FontFamily, _theme.FontSizeSmall);
        // Only every labelStep-th column is labelled, so labels stay at least 44 px apart. A 46 px
        // slot gives a step of 1 (every column), and a 9.2 px slot gives ceil(4.78) = 5.
        var labelStep = Math.Max(1, (int)Math.Ceiling(MinLabelSpacingPx / slotWidth));

        for (var index = 0; index < _rows.Count; index++)
        {
            var row = _rows[index];
            var slotCenter = plotLeft + ((index + 0.5f) * slotWidth);
            var barLeft = (int)(slotCenter - (barWidth / 2f));
            var fraction = (double)row.Count / maxCount;
            var barHeight = Math.Max(0, (int)(plotHeight * fraction));

            if (barHeight > 0)
            {
                using (var barPath = BuildRoundedTopRectPath(
                    new Rectangle(barLeft, baseline - barHeight, barWidth, barHeight),
                    BarCornerRadiusPx))
                using (var barBrush = new SolidBrush(_barColor))
                {
                    graphics.FillPath(barBrush, barPath);
                }
            }

            // Counts are drawn only above columns at least 18 px wide. The text box extends 6 px
            // past each side of the column and sits in the 22 px directly above the column top.
            if (row.Count > 0 && barWidth >= 18)
            {
                var countRect = new Rectangle(
                    barLeft - 6,
                    baseline - barHeight - TopCountReservePx,
                    barWidth + 12,
                    TopCountReservePx);
                TextRenderer.DrawText(graphics, row.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    countFont, countRect, _theme.Colors.TextPrimary,
                    TextFormatFlags.Bottom | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);
            }

            if (index % labelStep != 0)
            {
                continue;
            }

            // A shown label may use the width of all labelStep slots, centred on its own column,
            // because the neighbouring columns it skips carry no label.
            var labelSlotWidth = (int)(slotWidth * labelStep);
            var labelRect = new Rectangle(
                (int)(slotCenter - (slotWidth * labelStep / 2f)),
                baseline + 4,
                labelSlotWidth,
                XAxisReservePx - 4);
            TextRenderer.DrawText(graphics, row.Label, labelFont, labelRect, _theme.Colors.TextSecondary,
                TextFormatFlags.Top | TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        }
    }

    /// <summary>
    /// Builds a path with rounded top corners and square bottom corners, so the column sits flush
    /// on the baseline; the caller must dispose the returned path.
    /// </summary>
    private static GraphicsPath BuildRoundedTopRectPath(Rectangle rect, int radius)
    {
        var path = new GraphicsPath();
        var diameter = radius * 2;
        // A rectangle no wider or taller than the diameter cannot hold both arcs. For example, an
        // 8 px high column with radius 4 falls back to a plain rectangle, as does a radius of 0.
        if (diameter <= 0 || rect.Width <= diameter || rect.Height <= diameter)
        {
            path.AddRectangle(rect);
            return path;
        }

        var arc = new Rectangle(rect.Location, new Size(diameter, diameter));
        // The first arc runs from 180° to 270° for the top-left corner, and the second from 270°
        // to 360° for the top-right. The lines then trace the right edge down, the bottom edge,
        // and the left edge up, and CloseFigure joins the left edge back to the first arc.
        path.AddArc(arc, 180, 90);
        arc.X = rect.Right - diameter;
        path.AddArc(arc, 270, 90);
        path.AddLine(rect.Right, rect.Top + radius, rect.Right, rect.Bottom);
        path.AddLine(rect.Right, rect.Bottom, rect.Left, rect.Bottom);
        path.AddLine(rect.Left, rect.Bottom, rect.Left, rect.Top + radius);
        path.CloseFigure();
        return path;
    }
}
