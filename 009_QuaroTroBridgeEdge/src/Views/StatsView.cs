using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Views;

/// <summary>
/// Statistics: today's totals as tiles, the last seven days as columns, and bar breakdowns of
/// recent scans by verdict, hour of day, issuing state and scanner.
/// </summary>
public sealed class StatsView : UserControl
{
    private readonly IThemeProvider _theme;
    private readonly IStatsBreakdownService _stats;
    private readonly ILogger<StatsView> _logger;
    private readonly FlowLayoutPanel _tiles;
    private readonly BreakdownColumnChart _daily;
    private readonly BreakdownColumnChart _hours;
    private readonly BreakdownBarChart _verdicts;
    private readonly BreakdownBarChart _states;
    private readonly BreakdownBarChart _scanners;

    public StatsView(IThemeProvider theme, IStatsBreakdownService stats, ILogger<StatsView> logger)
    {
        _theme = theme;
        _stats = stats;
        _logger = logger;
        BackColor = theme.Colors.Background;
        AutoScroll = true;

        // AutoSize with Dock Top lets the grid grow to its content, and the view's AutoScroll
        // scrolls what does not fit.
        var grid = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, Padding = new Padding(16) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        _tiles = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 12) };
        grid.Controls.Add(_tiles, 0, 0);
        // Row 0 holds the tiles across both columns; the charts take rows 1 to 3.
        grid.SetColumnSpan(_tiles, 2);
        _daily = new BreakdownColumnChart(theme, theme.Colors.AccentPrimary);
        _hours = new BreakdownColumnChart(theme, theme.Colors.AccentSecondary);
        _verdicts = new BreakdownBarChart(theme, theme.Colors.AccentPrimary);
        _states = new BreakdownBarChart(theme, theme.Colors.AccentSecondary);
        _scanners = new BreakdownBarChart(theme, theme.Colors.HealthGray);
        AddChart(grid, "Last 7 days", _daily, 0, 1);
        AddChart(grid, "By hour of day", _hours, 1, 1);
        AddChart(grid, "By verdict", _verdicts, 0, 2);
        AddChart(grid, "By issuing state", _states, 1, 2);
        // The fifth chart sits alone in the left column of row 3.
        AddChart(grid, "By scanner", _scanners, 0, 3);
        Controls.Add(grid);
        // Fills the view at construction, so it shows data before any caller reloads.
        Reload();
    }

    internal StatsBreakdown? Current { get; private set; }

    public void Reload()
    {
        try
        {
            // On failure Current and every tile and chart keep the last good data; if the first
            // load fails, Current stays null and the view stays empty.
            Current = _stats.GetBreakdown();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Statistics could not be read");
            return;
        }
        var today = Current.Today;
        // Tiles are rebuilt on every reload; without clearing, each reload would append a second
        // set.
        _tiles.Controls.Clear();
        AddTile("Today", today.Total, _theme.Colors.TextPrimary);
        AddTile("Allowed", today.Allowed, _theme.Colors.VerdictAllow);
        AddTile("Denied", today.Denied, _theme.Colors.VerdictDeny);
        AddTile("Flagged", today.Flagged, _theme.Colors.VerdictReview);
        AddTile("Recent scans", Current.TotalScans, _theme.Colors.TextSecondary);
        _daily.SetData(Current.ByDay);
        _hours.SetData(Current.ByHour);
        // Colours are passed in row order, and rows are sorted by count, so each colour is picked
        // from the row's label, not its position.
        _verdicts.SetData(Current.ByVerdict, Current.ByVerdict.Select(r => VerdictColor(r.Label)).ToArray());
        _states.SetData(Current.ByState);
        _scanners.SetData(Current.ByScanner);
    }

    /// <summary>
    /// Matched case-insensitively; any other label, "Unknown" included, gets the review colour.
    /// </summary>
    private Color VerdictColor(string verdict) => verdict.ToUpperInvariant() switch
    {
        "ALLOW" => _theme.Colors.VerdictAllow,
        "DENY" => _theme.Colors.VerdictDeny,
        "ERROR" => _theme.Colors.VerdictError,
        _ => _theme.Colors.VerdictReview,
    };

    private void AddTile(string caption, int value, Color color)
    {
        var tile = new Panel { Size = new Size(170, 84), BackColor = _theme.Colors.Surface, Margin = new Padding(0, 0, 12, 0) };
        tile.Controls.Add(new Label { Text = value.ToString(), Location = new Point(12, 6), AutoSize = true, ForeColor = color, Font = new Font(_theme.FontFamily, _theme.FontSizeTitle, FontStyle.Bold) });
        tile.Controls.Add(new Label { Text = caption, Location = new Point(12, 52), AutoSize = true, ForeColor = _theme.Colors.TextSecondary, Font = new Font(_theme.FontFamily, _theme.FontSizeSmall) });
        _tiles.Controls.Add(tile);
    }

    private void AddChart(TableLayoutPanel grid, string title, Control chart, int column, int row)
    {
        var box = new Panel { Height = 280, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 12, 12) };
        chart.Dock = DockStyle.Fill;
        box.Controls.Add(chart);
        // Added after the chart so it docks first and takes the top 28 pixels; the filling chart
        // gets what remains.
        box.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = 28, ForeColor = _theme.Colors.TextPrimary, Font = new Font(_theme.FontFamily, _theme.FontSizeNormal, FontStyle.Bold) });
        grid.Controls.Add(box, column, row);
    }
}
