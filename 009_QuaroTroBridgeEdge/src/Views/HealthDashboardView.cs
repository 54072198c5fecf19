/*
 * Shows the health of monitored checks: a header with a coloured badge, the overall status, the
 * last-checked time and the latest transition message sits above a row list with one row per
 * check. On Load the view subscribes to the monitor's Transition event, runs CheckAll once, and
 * starts a five-second timer that calls CheckAll again on every tick. Each report updates the
 * header labels and replaces the list items, which a custom paint handler then draws. Transition
 * messages are marshalled onto the control's thread with BeginInvoke. Both handle destruction and
 * Dispose stop the timer and unsubscribe from the monitor.
 */
using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;
using System.Drawing;
using System.Windows.Forms;

namespace QuaroTro.Bridge.Edge.Views;

/// <summary>
/// Live health-check dashboard backed by an injected <see cref="ServiceHealthMonitor"/>.
/// Polls CheckAll every 5s while visible and flips immediately on Transition events.
///
/// The overall status header is pinned at the top and the row list fills the rest.
/// </summary>
public sealed class HealthDashboardView : UserControl
{
    /// <summary>
    /// Horizontal inset applied to each side of a cell when painting, so a 220 px cell at X=0 draws
    /// text in X=10..210; it also sets the overall label's Y offset.
    /// </summary>
    private const int CellHPaddingPx = 10;

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    private readonly IThemeProvider _theme;
    private readonly ServiceHealthMonitor _monitor;
    private readonly ILogger<HealthDashboardView> _logger;

    private readonly Label _overallBadge;
    private readonly Label _overallLabel;
    private readonly Label _lastCheckedLabel;
    private readonly Label _transitionLabel;
    private readonly RowListView _listView;
    private readonly Font _rowFont;
    private readonly System.Windows.Forms.Timer _pollTimer;

    /// <summary>
    /// Row model stored as each list item; PaintHealthRow reads it back by pattern matching on the
    /// row tag.
    /// </summary>
    private sealed record HealthEntryRow(string CheckName, HealthState State, string Description);

    public HealthDashboardView(IThemeProvider theme, ServiceHealthMonitor monitor, ILogger<HealthDashboardView> logger)
    {
        _theme = theme;
        _monitor = monitor;
        _logger = logger;

        BackColor = theme.Colors.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(12);

        // Owned by this view and disposed in Dispose; the list and PaintHealthRow both draw with
        // it.
        _rowFont = new Font(theme.FontFamily, theme.FontSizeSmall);

        // Header pinned at the top.
        Panel header = new() { Dock = DockStyle.Top, Height = 80, BackColor = theme.Colors.Background };

        _overallBadge = new Label
        {
            Size = new Size(18, 18),
            Location = new Point(0, 16),
            BackColor = theme.Colors.HealthGray,
        };

        _overallLabel = new Label
        {
            Text = "Overall status: Unknown",
            Font = new Font(theme.FontFamily, theme.FontSizeLarge, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            Location = new Point(26, CellHPaddingPx),
            AutoSize = true,
        };

        _lastCheckedLabel = new Label
        {
            Text = "Not yet checked",
            Font = new Font(theme.FontFamily, theme.FontSizeSmall),
            ForeColor = theme.Colors.TextSecondary,
            Location = new Point(26, 40),
            AutoSize = true,
        };

        _transitionLabel = new Label
        {
            Text = string.Empty,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall, FontStyle.Italic),
            ForeColor = theme.Colors.TextSecondary,
            Location = new Point(26, 58),
            AutoSize = true,
        };

        header.Controls.Add(_overallBadge);
        header.Controls.Add(_overallLabel);
        header.Controls.Add(_lastCheckedLabel);
        header.Controls.Add(_transitionLabel);

        _listView = new RowListView
        {
            Dock = DockStyle.Fill,
            Theme = theme,
            Logger = logger,
            RowHeight = 32,
            HeaderHeight = 32,
            Font = _rowFont,
            Columns =
            [
                new RowListColumn { Text = "Check", Width = 220 },
                new RowListColumn { Text = "State", Width = 110 },
                new RowListColumn { Text = "Description", Width = 480 },
            ],
        };
        _listView.PaintRowContent += PaintHealthRow;

        // The header is added after the list because WinForms docks later-added controls first, so
        // the header claims the top 80 px and the Fill list takes the remaining space.
        Controls.Add(_listView);
        Controls.Add(header);

        // Periodic refresh every 5s.
        _pollTimer = new System.Windows.Forms.Timer { Interval = (int)PollInterval.TotalMilliseconds };
        // A WinForms timer raises Tick on the UI thread, so RefreshReport can write to the labels
        // directly.
        _pollTimer.Tick += (_, _) => RefreshReport();

        // The first RefreshReport fills the view at once rather than waiting for the first
        // five-second tick.
        Load += (_, _) =>
        {
            _monitor.Transition += OnTransition;
            RefreshReport();
            _pollTimer.Start();
        };
        // Stops polling and detaches from the monitor as soon as the window handle goes away,
        // before Dispose runs.
        HandleDestroyed += (_, _) =>
        {
            _pollTimer.Stop();
            _monitor.Transition -= OnTransition;
        };
    }

    private void RefreshReport()
    {
        AggregateHealthReport report;
        try
        {
            report = _monitor.CheckAll();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Health monitor poll failed");
            _overallLabel.Text = "Overall status: error reading health checks";
            _overallBadge.BackColor = _theme.Colors.HealthRed;
            return;
        }

        ApplyReport(report);
    }

    private void ApplyReport(AggregateHealthReport report)
    {
        _overallBadge.BackColor = ColorFor(report.OverallState);
        _overallLabel.Text = $"Overall status: {report.OverallState}";
        _overallLabel.ForeColor = ColorFor(report.OverallState);
        // UTC is converted to local time and shown in 24-hour form, for example 14:03:27.
        _lastCheckedLabel.Text = $"Last checked: {report.CheckedAtUtc.ToLocalTime():HH:mm:ss}";

        // Sorting by key with ordinal comparison keeps row order the same across polls; ordinal
        // order puts "Zeta" before "alpha" because uppercase letters come first. Rows are boxed
        // because SetItems takes object[].
        object[] rows = [.. report.Entries
            .OrderBy(static e => e.Key, StringComparer.Ordinal)
            .Select(kvp => (object)new HealthEntryRow(kvp.Key, kvp.Value.State, kvp.Value.Description)),];
        _listView.SetItems(rows);
    }

    private void PaintHealthRow(in RowPaintContext ctx)
    {
        // Rows whose tag is not a HealthEntryRow are left unpainted.
        if (ctx.Tag is not HealthEntryRow row) return;

        Color fg = ctx.Theme.Colors.TextPrimary;
        for (int i = 0; i < ctx.ColumnRects.Length; i++)
        {
            Rectangle cell = ctx.ColumnRects[i];
            // Shrinks the cell by the padding on both sides: a 110 px State cell at X=220 draws
            // text in X=230..320.
            Rectangle inset = new(cell.X + CellHPaddingPx, cell.Y, cell.Width - (CellHPaddingPx * 2), cell.Height);
            (string text, Color color) = i switch
            {
                0 => (row.CheckName, fg),
                1 => (row.State.ToString(), ColorFor(row.State)),
                2 => (row.Description, fg),
                _ => (string.Empty, fg),
            };
            DrawingHelper.DrawCellText(ctx.Graphics, inset, text, _rowFont, color, HorizontalAlignment.Left);
        }
    }

    private void OnTransition(object? sender, HealthTransitionEventArgs e)
    {
        // BeginInvoke needs a live handle, so events arriving before Load or after teardown are
        // dropped.
        if (IsDisposed || !IsHandleCreated) return;
        try
        {
            BeginInvoke(() =>
            {
                // For example: "Db recovered: Unhealthy -> Healthy (ok)".
                string what = e.IsRecovery ? "recovered" : "transitioned";
                _transitionLabel.Text = $"{e.CheckName} {what}: {e.PreviousState} -> {e.NewState} ({e.Description})";
                _transitionLabel.ForeColor = ColorFor(e.NewState);
            });
        }
        catch (InvalidOperationException)
        {
            // Form went away between Disposed check and BeginInvoke marshal.
        }
    }

    /// <summary>
    /// Any state other than the three named ones is shown in gray.
    /// </summary>
    private Color ColorFor(HealthState state) => state switch
    {
        HealthState.Healthy => _theme.Colors.HealthGreen,
        HealthState.Degraded => _theme.Colors.HealthAmber,
        HealthState.Unhealthy => _theme.Colors.HealthRed,
        _ => _theme.Colors.HealthGray,
    };

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Repeats the HandleDestroyed cleanup and also releases the timer and the shared row
            // font.
            _pollTimer.Stop();
            _pollTimer.Dispose();
            _monitor.Transition -= OnTransition;
            _rowFont.Dispose();
        }
        base.Dispose(disposing);
    }
}
