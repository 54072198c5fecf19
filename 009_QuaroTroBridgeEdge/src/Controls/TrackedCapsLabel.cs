/*
 * Draws the control's text uppercased, one character at a time, with a fixed pixel gap between
 * characters, centered in the control. Tracking, text, font and color changes only invalidate, so
 * all layout happens in the paint, which measures every character, sums widths plus gaps, then
 * draws from the centered left edge.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows.Forms;

namespace QuaroTro.Bridge.Edge.Controls;

/// <summary>
/// Owner-drawn label with tracked caps. WinForms has no letter-spacing, so
/// the text is rendered uppercase with a fixed pixel gap between glyphs,
/// centered in the control so layouts can size/dock it freely. The gap
/// applies BETWEEN glyphs only (no trailing tail).
/// </summary>
public sealed class TrackedCapsLabel : Control
{
    // NoPrefix: tracked chrome never interprets "&".
    private const TextFormatFlags GlyphFlags =
        TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;

    /// <summary>
    /// Pixel gap between adjacent glyphs; no range check, so a negative value pulls glyphs closer.
    /// </summary>
    private int _tracking = 4;

    public TrackedCapsLabel()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Transparent;
    }

    [DefaultValue(4)]
    public int Tracking
    {
        get => _tracking;
        set
        {
            // Skips the repaint when the value is unchanged.
            if (_tracking == value) return;
            _tracking = value;
            Invalidate();
        }
    }

    public override string Text
    {
        get => base.Text;
        [param: AllowNull]
        set
        {
            // Null is stored as empty, so paint exits early with nothing drawn.
            base.Text = value ?? string.Empty;
            Invalidate();
        }
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        Invalidate();
    }

    protected override void OnForeColorChanged(EventArgs e)
    {
        base.OnForeColorChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        // Uppercasing happens only at paint time; the stored Text keeps its case.
        string text = (Text ?? string.Empty).ToUpperInvariant();
        if (text.Length == 0) return;

        Graphics g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // Widths are kept so the draw loop advances by exactly the measured amounts.
        int[] widths = new int[text.Length];
        int total = 0;
        for (int i = 0; i < text.Length; i++)
        {
            widths[i] = TextRenderer.MeasureText(
                g, text[i].ToString(), Font,
                new Size(int.MaxValue, int.MaxValue), GlyphFlags).Width;
            total += widths[i];
            // No gap after the last glyph: "AB" with widths 7 and 8 and tracking 4 totals 19, not
            // 23.
            if (i < text.Length - 1) total += _tracking;
        }

        // Text wider than the control gives a negative left and clips on both sides.
        int left = (Width - total) / 2;
        int top = (Height - Font.Height) / 2;
        for (int i = 0; i < text.Length; i++)
        {
            TextRenderer.DrawText(
                g, text[i].ToString(), Font, new Point(left, top), ForeColor, GlyphFlags);
            left += widths[i] + _tracking;
        }
    }
}
