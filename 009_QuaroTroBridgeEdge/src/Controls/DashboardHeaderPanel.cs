using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Controls;

/// <summary>
/// Header of the tray menu: today's scan count, this session's count, the last scan time and a
/// seven-day column strip of verdicts.
/// </summary>
public sealed class DashboardHeaderPanel : Panel
{
    private readonly IThemeProvider _theme;
    private WeeklyVerdictDistribution _weekly = WeeklyVerdictDistribution.Empty;
    private int _todayTotal;
    private int _currentSession;
    private DateTime? _lastScanLocal;

    public DashboardHeaderPanel(IThemeProvider theme)
    {
        _theme = theme;
        DoubleBuffered = true;
        Size = new Size(300, 128);
        BackColor = theme.Colors.Surface;
    }

    internal string SummaryText => $"Today {_todayTotal} · Session {_currentSession}";

    internal string LastScanText => $"Last scan {(_lastScanLocal is { } t ? t.ToString("HH:mm") : "—")}";

    public void SetDashboardStats(int todayTotal, int currentSession, DateTime? lastScanLocal)
    {
        _todayTotal = todayTotal;
        _currentSession = currentSession;
        _lastScanLocal = lastScanLocal;
    }

    public void SetWeeklyDistribution(WeeklyVerdictDistribution weekly) => _weekly = weekly ?? WeeklyVerdictDistribution.Empty;

    /// <summary>Repaints with the values last set.</summary>
    public void RefreshStats() => Invalidate();

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        var colors = _theme.Colors;
        using var titleFont = new Font(_theme.FontFamily, _theme.FontSizeNormal, FontStyle.Bold);
        using var smallFont = new Font(_theme.FontFamily, _theme.FontSizeSmall);
        TextRenderer.DrawText(g, SummaryText, titleFont, new Rectangle(10, 6, Width - 20, 22), colors.TextPrimary, TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, LastScanText, smallFont, new Rectangle(10, 28, Width - 20, 18), colors.TextSecondary, TextFormatFlags.Left);

        var days = _weekly.Days;
        if (days.Count == 0) return;
        var plot = new Rectangle(10, 50, Width - 20, Height - 72);
        var max = Math.Max(1, _weekly.MaxDailyTotal);
        var slot = plot.Width / days.Count;
        for (var i = 0; i < days.Count; i++)
        {
            var d = days[i];
            var x = plot.X + (i * slot) + 4;
            var w = Math.Max(2, slot - 8);
            var y = plot.Bottom;
            foreach (var (count, color) in new[] { (d.Allowed, colors.VerdictAllow), (d.ManualReview, colors.VerdictReview), (d.Denied, colors.VerdictDeny), (d.Other, colors.HealthGray) })
            {
                var h = count * plot.Height / max;
                if (h <= 0) continue;
                using var brush = new SolidBrush(color);
                g.FillRectangle(brush, x, y - h, w, h);
                y -= h;
            }
            TextRenderer.DrawText(g, d.Day.ToString("ddd"), smallFont, new Rectangle(x - 4, plot.Bottom + 2, slot, 18), colors.TextSecondary, TextFormatFlags.HorizontalCenter);
        }
    }
}
