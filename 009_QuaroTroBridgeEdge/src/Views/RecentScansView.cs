using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Views;

/// <summary>
/// Past scans, newest first, from the session index. The search box narrows the list by name, ID
/// number or verdict; opening a row shows the persisted scan in the scan-result view.
/// </summary>
public sealed class RecentScansView : UserControl
{
    /// <summary>
    /// Upper bound on sessions read per reload. The count label's total therefore never exceeds
    /// 500, and filtering stays an in-memory scan.
    /// </summary>
    private const int MaxRows = 500;
    private readonly ISessionQueryService _sessions;
    private readonly IShellScanResultNavigator _scanNavigator;
    private readonly ILogger<RecentScansView> _logger;
    private readonly TextBox _searchBox;
    private readonly Label _countLabel;
    private readonly RowListView _list;
    private readonly Font _rowFont;
    /// <summary>
    /// Replaced as a whole on every reload and never mutated, so ApplyFilter can hand it straight
    /// to the list when the term is empty.
    /// </summary>
    private IReadOnlyList<SessionSummary> _all = Array.Empty<SessionSummary>();

    public RecentScansView(IThemeProvider theme, ISessionQueryService sessions, IShellScanResultNavigator scanNavigator, ILogger<RecentScansView> logger)
    {
        _sessions = sessions;
        _scanNavigator = scanNavigator;
        _logger = logger;
        _rowFont = new Font(theme.FontFamily, theme.FontSizeNormal);
        BackColor = theme.Colors.Background;
        Padding = new Padding(16);

        var top = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = theme.Colors.Background };
        top.Controls.Add(new Label
        {
            Text = "Recent Scans",
            AutoSize = true,
            Location = new Point(0, 8),
            ForeColor = theme.Colors.TextPrimary,
            Font = new Font(theme.FontFamily, theme.FontSizeTitle, FontStyle.Bold),
        });
        _searchBox = new TextBox { Location = new Point(260, 10), Width = 360 };
        ThemedDialogChrome.StyleTextInput(_searchBox, theme);
        // Every keystroke re-filters the cached list. The session index is read again only by
        // Reload.
        _searchBox.TextChanged += (_, _) => ApplyFilter(_searchBox.Text);
        _countLabel = new Label { AutoSize = true, Location = new Point(640, 16), ForeColor = theme.Colors.TextSecondary, Font = _rowFont };
        top.Controls.AddRange(new Control[] { _searchBox, _countLabel });

        _list = new RowListView
        {
            Dock = DockStyle.Fill,
            Theme = theme,
            Logger = logger,
            RowHeight = 40,
            HeaderHeight = 32,
            Font = _rowFont,
            Columns = new[]
            {
                new RowListColumn { Text = "Time", Width = 150 },
                new RowListColumn { Text = "Name", Width = 240 },
                new RowListColumn { Text = "ID Number", Width = 200 },
                new RowListColumn { Text = "Verdict", Width = 140 },
                new RowListColumn { Text = "Scanner", Width = 120 },
                new RowListColumn { Text = "Uploaded", Width = 90 },
            },
        };
        _list.PaintRowContent += PaintRow;
        // The empty-state row's tag is not a SessionSummary, so the cast yields null and OpenAsync
        // returns without navigating.
        _list.ItemActivated += index => _ = OpenAsync(_list.GetItemTag(index) as SessionSummary);

        // WinForms docks from the last-added control. The top panel therefore takes its 56 px
        // first, and the filled list gets the rest.
        Controls.Add(_list);
        Controls.Add(top);
        // Runs after the search box exists, because ApplyFilter reads its text.
        Reload();
    }

    internal RowListView ListForTesting => _list;

    /// <summary>Reads the latest sessions again and re-applies the search.</summary>
    public void Reload()
    {
        try
        {
            _all = _sessions.GetRecent(MaxRows);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Recent scans could not be read");
            // A failed read shows the "No scans yet" placeholder instead of leaving stale rows on
            // screen.
            _all = Array.Empty<SessionSummary>();
        }
        ApplyFilter(_searchBox.Text);
    }

    internal void ApplyFilter(string? term)
    {
        // A null or whitespace-only term shows every row.
        term = term?.Trim() ?? string.Empty;
        var rows = term.Length == 0 ? _all : _all.Where(s => Matches(s, term)).ToList();
        // Example: 3 matches out of 120 loaded sessions reads "3 of 120 scans".
        _countLabel.Text = $"{rows.Count} of {_all.Count} scans";
        // An empty result still yields one placeholder row. Its message tells an empty index apart
        // from a search with no hits.
        _list.SetItems(rows.Count == 0
            ? new object[] { new EmptyStatePlaceholder(_all.Count == 0 ? "No scans yet" : "No scans match the search") }
            : rows.Cast<object>());
    }

    /// <summary>
    /// Case-insensitive substring match, where null fields never match. The joined name lets "Ana
    /// Ruiz" match a session whose first and last names are stored separately.
    /// </summary>
    internal static bool Matches(SessionSummary s, string term)
        => new[] { s.FirstName, s.LastName, $"{s.FirstName} {s.LastName}", s.IdNumber, s.Verdict }
            .Any(v => v?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);

    internal async Task OpenAsync(SessionSummary? summary)
    {
        if (summary is null) return;
        try
        {
            // The continuation stays on the UI thread.
            await _scanNavigator.OpenAsync(summary.SessionId, summary.FolderPath, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Opening scan {SessionId} failed", summary.SessionId);
        }
    }

    private void PaintRow(in RowPaintContext ctx)
    {
        var colors = ctx.Theme.Colors;
        if (ctx.Tag is EmptyStatePlaceholder placeholder)
        {
            var rect = ctx.RowBounds;
            rect.Inflate(-12, 0);
            DrawingHelper.DrawCellText(ctx.Graphics, rect, placeholder.Message, _rowFont, colors.TextSecondary, HorizontalAlignment.Left);
            return;
        }
        if (ctx.Tag is not SessionSummary s) return;
        // Verdicts are compared upper-cased, so "allowed" and "Allowed" get the same colour. Any
        // verdict not listed gets the review colour.
        var verdictColor = s.Verdict.ToUpperInvariant() switch
        {
            "ALLOW" or "ALLOWED" or "ACCEPT" => colors.VerdictAllow,
            "DENY" or "DENIED" or "REJECT" => colors.VerdictDeny,
            _ => colors.VerdictReview,
        };
        for (var c = 0; c < ctx.ColumnRects.Length; c++)
        {
            var cell = ctx.ColumnRects[c];
            cell.Inflate(-6, 0);
            // Indexes follow the Columns order. Index 5 and any higher index render the uploaded
            // flag.
            var text = c switch
            {
                0 => s.CapturedAtUtc?.ToLocalTime().ToString("MM/dd HH:mm:ss") ?? "—",
                1 => $"{s.FirstName} {s.LastName}".Trim(),
                2 => s.IdNumber ?? "—",
                3 => s.Verdict,
                4 => s.ScannerFamily ?? "—",
                _ => s.IsUploaded ? "Yes" : "No",
            };
            DrawingHelper.DrawCellText(ctx.Graphics, cell, text, _rowFont, c == 3 ? verdictColor : colors.TextPrimary, HorizontalAlignment.Left);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The row font is shared by the count label, the list and row painting, and is released
        // only on managed disposal.
        if (disposing) _rowFont.Dispose();
        base.Dispose(disposing);
    }
}
