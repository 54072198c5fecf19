using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.VisitHistory;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using QuaroTro.Bridge.Edge.Overlays;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Controls;

/// <summary>A visitor the operator typed in on the lookup panel.</summary>
public sealed record AddVisitorOutcome(VisitHistoryEntry Entry);

/// <summary>
/// Shown on a scan that came back with no identity: the operator searches the watch/ban lists
/// and the visit history by name or ID, picks a hit, or types the visitor in.
/// </summary>
public sealed class UnknownScanLookupPanel : UserControl
{
    private const int MaxResults = 20;
    private readonly InMemoryWatchBanListService _watchBan;
    private readonly IVisitHistoryService _visits;
    private readonly ILogger<UnknownScanLookupPanel> _logger;
    private readonly TextBox _searchBox;
    private readonly ListBox _results;
    private readonly Panel _addForm;
    private readonly TextBox _firstName;
    private readonly TextBox _lastName;
    private readonly TextBox _dob;
    private readonly TextBox _idNumber;
    private readonly Label _status;
    private CancellationTokenSource? _searchCts;

    public UnknownScanLookupPanel(IThemeProvider theme, InMemoryWatchBanListService watchBan, IVisitHistoryService visits, ILogger<UnknownScanLookupPanel> logger)
    {
        _watchBan = watchBan;
        _visits = visits;
        _logger = logger;
        BackColor = theme.Colors.Surface;

        var column = OverlayLayout.Column(theme);
        column.BackColor = theme.Colors.Surface;
        _searchBox = OverlayLayout.Input(theme, 520);
        _searchBox.TextChanged += async (_, _) => { ActivityDetected?.Invoke(this, EventArgs.Empty); await SearchAsync(); };
        _results = new ListBox
        {
            Width = 520,
            Height = 160,
            BackColor = theme.Colors.SurfaceElevated,
            ForeColor = theme.Colors.TextPrimary,
            BorderStyle = BorderStyle.None,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
        };
        _results.DoubleClick += (_, _) => PickSelected();
        _status = OverlayLayout.Text(theme, secondary: true);

        _firstName = OverlayLayout.Input(theme, 250);
        _lastName = OverlayLayout.Input(theme, 250);
        _dob = OverlayLayout.Input(theme, 160);
        _idNumber = OverlayLayout.Input(theme, 250);
        _addForm = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Visible = false };
        var submit = OverlayLayout.Button(theme, "Add Visitor", theme.Colors.VerdictAllow);
        submit.Click += (_, _) => SubmitVisitor();
        _addForm.Controls.AddRange(new Control[]
        {
            OverlayLayout.Text(theme, "First name", true), _firstName, OverlayLayout.Text(theme, "Last name", true), _lastName,
            OverlayLayout.Text(theme, "Date of birth", true), _dob, OverlayLayout.Text(theme, "ID number (optional)", true), _idNumber, submit,
        });

        var actions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        var pick = OverlayLayout.Button(theme, "Select", theme.Colors.AccentPrimary);
        pick.Click += (_, _) => PickSelected();
        var add = OverlayLayout.Button(theme, "New Visitor", theme.Colors.SurfaceElevated, theme.Colors.TextPrimary);
        add.Click += (_, _) => OpenAddForm();
        var done = OverlayLayout.Button(theme, "Done", theme.Colors.SurfaceElevated, theme.Colors.TextPrimary);
        done.Click += (_, _) => Dismissed?.Invoke(this, EventArgs.Empty);
        actions.Controls.AddRange(new Control[] { pick, add, done });

        column.Controls.AddRange(new Control[] { OverlayLayout.Title(theme, "Unknown scan: look up the person"), _searchBox, _results, _status, actions, _addForm });
        Controls.Add(column);
    }

    public event EventHandler? ActivityDetected;
    public event EventHandler? AddVisitorRequested;
    public event EventHandler<AddVisitorOutcome>? AddVisitorSubmitted;
    public event EventHandler<WatchBanEntry>? BanWatchSelected;
    public event EventHandler? Dismissed;
    public event EventHandler<VisitHistoryEntry>? ReturningVisitorSelected;

    public string SearchText => _searchBox.Text;

    /// <summary>Starts a fresh lookup: clears the search, the hits and the visitor form.</summary>
    public void Begin()
    {
        _searchBox.Text = string.Empty;
        _results.Items.Clear();
        _status.Text = "Type a name or ID number.";
        _addForm.Visible = false;
        ActivityDetected?.Invoke(this, EventArgs.Empty);
        _searchBox.Focus();
    }

    internal async Task SearchAsync()
    {
        _searchCts?.Cancel();
        var cts = _searchCts = new CancellationTokenSource();
        var query = _searchBox.Text.Trim();
        _results.Items.Clear();
        if (query.Length < 2) return;
        try
        {
            foreach (var entry in _watchBan.SearchByName(query, MaxResults)) _results.Items.Add(new Hit(entry, null));
            var visits = await _visits.SearchAsync(query, MaxResults, cts.Token).ConfigureAwait(true);
            if (cts.IsCancellationRequested) return;
            foreach (var visit in visits) _results.Items.Add(new Hit(null, visit));
            _status.Text = _results.Items.Count == 0 ? "No matches. Add the visitor as new." : $"{_results.Items.Count} match(es).";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unknown-scan lookup search failed");
            _status.Text = "Search failed.";
        }
    }

    internal void PickSelected()
    {
        ActivityDetected?.Invoke(this, EventArgs.Empty);
        switch (_results.SelectedItem)
        {
            case Hit { Entry: { } entry }: BanWatchSelected?.Invoke(this, entry); break;
            case Hit { Visit: { } visit }: ReturningVisitorSelected?.Invoke(this, visit); break;
        }
    }

    private void OpenAddForm()
    {
        ManualVisitorFormHelpers.SplitNameHint(_searchBox.Text, out var first, out var last);
        _firstName.Text = first ?? string.Empty;
        _lastName.Text = last ?? string.Empty;
        _addForm.Visible = true;
        AddVisitorRequested?.Invoke(this, EventArgs.Empty);
    }

    internal void SubmitVisitor()
    {
        if (string.IsNullOrWhiteSpace(_firstName.Text) || string.IsNullOrWhiteSpace(_lastName.Text)
            || !ManualVisitorFormHelpers.TryParseDob(_dob.Text, out var dob))
        {
            _status.Text = "Enter first name, last name and a valid date of birth.";
            return;
        }
        var entry = ManualVisitorEntryMapper.ToVisitHistoryEntry(_firstName.Text, _lastName.Text, dob, _idNumber.Text);
        _addForm.Visible = false;
        AddVisitorSubmitted?.Invoke(this, new AddVisitorOutcome(entry));
    }

    private sealed record Hit(WatchBanEntry? Entry, VisitHistoryEntry? Visit)
    {
        public override string ToString() => Entry is { } e
            ? $"{e.ListType.ToString().ToUpperInvariant()}: {e.FirstName} {e.LastName} ({e.IdNumber}) — {e.Reason}"
            : $"Visit: {Visit!.FullName} {Visit.DateOfBirth?.ToString("yyyy-MM-dd")} ({Visit.ScanTimeLocal:MM/dd HH:mm})";
    }
}
