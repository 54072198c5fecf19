/*
 * Draws a horizontal bar chart of labelled counts, one row per BreakdownRow, with the label on the
 * left, the count right-aligned, and a rounded bar between them. SetData stores the rows and
 * optional per-row colours, then invalidates the control, and OnPaint lays everything out again
 * from the current client size on each paint. Every bar is scaled against the largest count in the
 * set. Row height is derived from the available height and the row count, and rows that would
 * spill past the bottom edge are left out rather than squeezed in.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Core.Statistics;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Controls;

public sealed class BreakdownBarChart : UserControl
{
    /// <summary>
    /// The outer padding applies on all four sides, so a layout loses 32 px of height and width
    /// before rows are placed.
    /// </summary>
    private const int OuterPaddingPx = 16;
    private const int LabelPaddingPx = 12;
    private const int BarGapPx = 12;
    private const int CountColumnWidthPx = 80;
    private const int MaxRowHeightPx = 44;
    private const int MinRowHeightPx = 28;
    private const int MaxBarHeightPx = 14;

    private readonly IThemeProvider _theme;
    private readonly Color _defaultBarColor;

    private IReadOnlyList<BreakdownRow> _rows = Array.Empty<BreakdownRow>();
    /// <summary>
    /// Colours are matched to rows by index. When this is null, or shorter than the row list, the
    /// remaining rows fall back to _defaultBarColor.
    /// </summary>
    private Color[]? _rowColors;

    public BreakdownBarChart(IThemeProvider theme, Color defaultBarColor)
    {
        _theme = theme;
        _defaultBarColor = defaultBarColor;
        // Double buffering and AllPaintingInWmPaint let OnPaint repaint the whole surface without
        // flicker. ResizeRedraw makes any size change re-run the layout, because every row metric
        // is computed from ClientSize.
        SetStyle(
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw |
            ControlStyles.UserPaint,
            true);
        BackColor = theme.Colors.Surface;
        ForeColor = theme.Colors.TextPrimary;
    }

    public void SetData(IReadOnlyList<BreakdownRow> rows, Color[]? rowColors = null)
    {
        _rows = rows ?? Array.Empty<BreakdownRow>();
        // The array reference is stored as given, so changes made to it later appear at the next
        // repaint.
        _rowColors = rowColors;
        // The control keeps no cached layout, so a repaint is all that is needed to show the new
        // data.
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

        // With no rows, a centred placeholder replaces the chart and no layout is computed.
        if (_rows.Count == 0)
        {
            using var emptyFont = new Font(_theme.FontFamily, _theme.FontSizeNormal);
            TextRenderer.DrawText(graphics, "(no data)", emptyFont, ClientRectangle, _theme.Colors.TextDisabled,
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

        // When every count is zero, using 1 keeps the fraction division defined. Those rows then
        // skip the fill step because their Count is not positive.
        if (maxCount == 0)
        {
            maxCount = 1;
        }

        // Evenly distribute the available vertical space across the rows, then clamp each row's
        // height to a sane range so very few rows do not render comically tall bars and very
        // many rows do not compress to illegibility.
        var rowHeight = Math.Clamp(
            (ClientSize.Height - (OuterPaddingPx * 2)) / Math.Max(1, _rows.Count),
            MinRowHeightPx,
            MaxRowHeightPx);

        // The label column takes 28% of the width, clamped to 100–180 px. For example, a width of
        // 500 gives 140, a width of 300 gives 100, and a width of 1000 gives 180.
        var labelWidth = Math.Min(180, Math.Max(100, (int)(ClientSize.Width * 0.28f)));
        var textFont = new Font(_theme.FontFamily, _theme.FontSizeNormal);
        // The nested try/finally blocks make sure both per-paint fonts are disposed even if
        // drawing throws partway through the rows.
        try
        {
            var boldFont = new Font(_theme.FontFamily, _theme.FontSizeNormal, FontStyle.Bold);
            try
            {
                for (var index = 0; index < _rows.Count; index++)
                {
                    var row = _rows[index];
                    var rowTop = OuterPaddingPx + (index * rowHeight);
                    // Because rowHeight is at least 28, many rows can exceed the height. At 300 px
                    // tall with 20 rows, only indices 0–9 pass this check (16 + 9·28 + 28 = 296),
                    // and the rest are not drawn.
                    if (rowTop + rowHeight > ClientSize.Height)
                    {
                        break;
                    }

                    var rowRect = new Rectangle(OuterPaddingPx, rowTop, Math.Max(0, ClientSize.Width - (OuterPaddingPx * 2)), rowHeight);

                    // Alternating row tint keeps long breakdowns readable without distracting borders.
                    if (index % 2 == 1)
                    {
                        using var stripeBrush = new SolidBrush(_theme.IsDark
                            ? DrawingHelper.BlendOverlay(_theme.Colors.Surface, Color.White, 0.04f)
                            : DrawingHelper.BlendOverlay(_theme.Colors.Surface, Color.Black, 0.03f));
                        graphics.FillRectangle(stripeBrush, rowRect);
                    }

                    // In a 500 px wide control, the label occupies x 28–168, the count occupies x
                    // 392–472, and the bar track spans x 180–380 (200 px).
                    var labelRect = new Rectangle(
                        rowRect.Left + LabelPaddingPx,
                        rowTop,
                        labelWidth,
                        rowHeight);
                    TextRenderer.DrawText(graphics, row.Label, textFont, labelRect, _theme.Colors.TextPrimary,
                        TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);

                    var countRect = new Rectangle(
                        rowRect.Right - CountColumnWidthPx - LabelPaddingPx,
                        rowTop,
                        CountColumnWidthPx,
                        rowHeight);
                    TextRenderer.DrawText(graphics, row.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        boldFont, countRect, _theme.Colors.TextPrimary,
                        TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.SingleLine);

                    var barLeft = labelRect.Right + BarGapPx;
                    var barRight = countRect.Left - BarGapPx;
                    var maxBarWidth = Math.Max(0, barRight - barLeft);
                    // When the control is too narrow for a usable track, the bar is skipped but
                    // the label and count in this row are still drawn.
                    if (maxBarWidth < 10)
                    {
                        continue;
                    }

                    // Since rowHeight is clamped to at least 28, rowHeight − 14 is never below 14,
                    // so this expression always resolves to 14 px and the corner radius to 7.
                    var barHeight = Math.Min(MaxBarHeightPx, Math.Max(6, rowHeight - MaxBarHeightPx));
                    var barTop = rowTop + ((rowHeight - barHeight) / 2);
                    var cornerRadius = barHeight / 2;

                    // The full-width track is painted first, so the coloured fill drawn on top
                    // shows the count's share against a visible 100% background.
                    using (var trackPath = DrawingHelper.BuildRoundedRectPath(
                        new Rectangle(barLeft, barTop, maxBarWidth, barHeight), cornerRadius))
                    using (var trackBrush = new SolidBrush(DrawingHelper.BlendOverlay(
                        _theme.Colors.Surface, _theme.Colors.Border, 0.6f)))
                    {
                        graphics.FillPath(trackBrush, trackPath);
                    }

                    if (row.Count > 0)
                    {
                        var fillColor = _rowColors is not null && index < _rowColors.Length
                            ? _rowColors[index]
                            : _defaultBarColor;
                        var fraction = (double)row.Count / maxCount;
                        // The fill is never narrower than one full rounded cap (14 px), so a tiny
                        // count stays visible. For example, a count of 1 against a maximum of 1000
                        // on a 200 px track computes 0 and is raised to 14, while 3 of 12 gives 50
                        // px.
                        var filledWidth = Math.Max(cornerRadius * 2, (int)(maxBarWidth * fraction));
                        filledWidth = Math.Min(filledWidth, maxBarWidth);
                        using var fillPath = DrawingHelper.BuildRoundedRectPath(
                            new Rectangle(barLeft, barTop, filledWidth, barHeight), cornerRadius);
                        using var fillBrush = new SolidBrush(fillColor);
                        graphics.FillPath(fillBrush, fillPath);
                    }
                }
            }
            finally
            {
                boldFont.Dispose();
            }
        }
        finally
        {
            textFont.Dispose();
        }
    }
}
