using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.VisitHistory;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Overlays;

/// <summary>
/// Search-and-pick overlay. Each GetResultAsync call hands out one pending result. It resolves at
/// most once, as CheckedIn or Cancelled, by a selection, Cancel, Escape, a later GetResultAsync,
/// CancelPendingResult or Dispose.
/// </summary>
public sealed class ManualCheckInOverlay : UserControl, IOverlayDismissible
{
    private const int DefaultMaxResults = 20;
    private const int DefaultDebounceMs = 300;

    private readonly IThemeProvider _theme;
    private readonly IManualCheckInSearchClient _search;
    private readonly ILogger<ManualCheckInOverlay> _logger;

    private readonly Label _titleLabel;
    private readonly TextBox _searchBox;
    private readonly ListBox _resultsList;
    private readonly Button _checkInButton;
    private readonly Button _cancelButton;
    private readonly Label _statusLabel;
    private readonly System.Windows.Forms.Timer _debounceTimer;

    // Tracks the in-flight Task supplied by a previous GetResultAsync
    // invocation so a subsequent GetResultAsync / CancelPendingResult can
    // resolve it as Cancelled.
    private TaskCompletionSource<ManualCheckInOutcome>? _tcs;

    // CancellationTokenSource for in-flight network searches. Replaced on
    // every search so the worker awaiting the prior token observes
    // OperationCanceledException instead of racing the new search.
    private CancellationTokenSource? _searchCts;

    // The search request currently awaited, if any.
    private Task? _pendingSearch;

    private readonly List<VisitHistoryEntry> _currentResults = new();

    public ManualCheckInOverlay(
        IThemeProvider theme,
        IManualCheckInSearchClient search,
        ILogger<ManualCheckInOverlay> logger)
    {
        _theme = theme;
        _search = search;
        _logger = logger;

        BackColor = theme.Colors.SurfaceElevated;
        MinimumSize = new Size(640, 520);
        Padding = new Padding(24);

        _titleLabel = new Label
        {
            Text = "Search for Person to Check In",
            Font = new Font(theme.FontFamily, theme.FontSizeTitle, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            AutoSize = true,
            Location = new Point(24, 20)
        };

        _searchBox = new TextBox
        {
            Location = new Point(24, 70),
            Size = new Size(580, 34),
            Font = new Font(theme.FontFamily, theme.FontSizeLarge),
            BackColor = theme.Colors.Surface,
            ForeColor = theme.Colors.TextPrimary,
            BorderStyle = BorderStyle.FixedSingle,
            PlaceholderText = "Type name or ID number...",
        };
        _searchBox.TextChanged += (_, _) => OnSearchTextChanged();
        _searchBox.KeyDown += OnSearchKeyDown;

        _resultsList = new ListBox
        {
            Location = new Point(24, 120),
            Size = new Size(580, 260),
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            BackColor = theme.Colors.Surface,
            ForeColor = theme.Colors.TextPrimary,
            BorderStyle = BorderStyle.FixedSingle,
            IntegralHeight = false,
        };
        _resultsList.SelectedIndexChanged += (_, _) => UpdateCheckInEnabled();
        _resultsList.DoubleClick += (_, _) => SubmitSelection();
        _resultsList.KeyDown += OnListKeyDown;

        _statusLabel = new Label
        {
            Text = string.Empty,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = theme.Colors.TextSecondary,
            AutoSize = true,
            Location = new Point(24, 390)
        };

        _checkInButton = new Button
        {
            Text = "✓  Check In",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = theme.Colors.VerdictAllow,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(150, 44),
            Enabled = false,
            Cursor = Cursors.Hand,
        };
        _checkInButton.FlatAppearance.BorderSize = 0;
        _checkInButton.Click += (_, _) => SubmitSelection();

        _cancelButton = new Button
        {
            Text = "Cancel",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = theme.Colors.TextPrimary,
            BackColor = theme.Colors.Surface,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(110, 44),
            Cursor = Cursors.Hand,
        };
        _cancelButton.FlatAppearance.BorderColor = theme.Colors.Border;
        _cancelButton.Click += (_, _) => CancelInternal();

        _debounceTimer = new System.Windows.Forms.Timer
        {
            Interval = DefaultDebounceMs
        };
        _debounceTimer.Tick += (_, _) =>
        {
            // Stopped first so one burst of typing yields exactly one search.
            _debounceTimer.Stop();
            // The search reads the box text at tick time, not at the keystroke. The task is
            // discarded; PerformSearchAsync handles failures of the search call itself.
            _ = PerformSearchAsync(_searchBox.Text);
        };

        Controls.AddRange(new Control[]
        {
            _titleLabel,
            _searchBox,
            _resultsList,
            _statusLabel,
            _checkInButton,
            _cancelButton
        });

        // Resize re-flow so the buttons stay anchored to the bottom-right
        // when the parent attaches the overlay wider/taller than the
        // MinimumSize.
        Resize += (_, _) => LayoutButtons();
        // Lay out once now for the initial size, as no Resize may follow.
        LayoutButtons();
    }

    // ---- Test seams ----------------------------------------------------

    internal int DebounceIntervalForTesting => _debounceTimer.Interval;

    internal bool CheckInEnabledForTesting => _checkInButton.Enabled;

    internal TextBox SearchBoxForTesting => _searchBox;

    internal int ResultCountForTesting => _resultsList.Items.Count;

    internal string StatusTextForTesting => _statusLabel.Text;

    /// <summary>Sets the search text and triggers the textChanged
    /// pipeline, simulating a keystroke. Does not wait for the debounce
    /// to fire.</summary>
    internal void SetSearchTextForTesting(string text) =>
        _searchBox.Text = text;

    /// <summary>Stops the debounce timer without running the search.
    /// Tests await the Task from RunSearchForTesting directly.</summary>
    internal void TickDebounceForTesting()
    {
        _debounceTimer.Enabled = false;
    }

    /// <summary>Awaits the most recent search continuation. Used by
    /// in-process tests after triggering PerformSearchAsync.</summary>
    internal Task WaitForSearchCompletionForTesting() =>
        _pendingSearch ?? Task.CompletedTask;

    /// <summary>Selects the result at the specified index
    /// programmatically. Triggers SelectedIndexChanged, which calls
    /// UpdateCheckInEnabled.</summary>
    internal void SelectResultForTesting(int index) =>
        _resultsList.SelectedIndex = index;

    /// <summary>Invokes the Check In path with the currently selected
    /// entry; does nothing when no valid entry is selected.
    /// Exposes the otherwise-internal SubmitSelection so tests can
    /// exercise the overlay without synthesising DoubleClick /
    /// Click events through the WinForms event system.</summary>
    internal void SubmitForTesting() => SubmitSelection();

    /// <summary>Exposes the Cancel button for in-process tests so they
    /// can verify GetResultAsync() resolves to Cancelled().</summary>
    internal Button CancelButtonForTesting => _cancelButton;

    /// <summary>Exposes the Check In button for in-process tests.</summary>
    internal Button CheckInButtonForTesting => _checkInButton;

    /// <summary>Executes the same path as the 300 ms debounce tick
    /// for the given query, suitable for in-process tests that
    /// can't rely on TickDebounceForTesting.</summary>
    internal Task RunSearchForTesting(string query) => PerformSearchAsync(query);

    /// <summary>Runs the cancel path: stops the debounce, cancels any
    /// in-flight search and resolves the pending result as Cancelled.</summary>
    internal void PerformSearchForTesting_Cancel() => CancelInternal();

    // ---- IOverlayDismissible.GetResultAsync ----------------------------

    public Task<ManualCheckInOutcome> GetResultAsync()
    {
        // If a prior result task wasn't drained (tray re-rolled the
        // overlay before close), resolve it as Cancelled.
        _tcs?.TrySetResult(ManualCheckInOutcome.Cancelled());
        // Continuations run asynchronously so the awaiter never resumes inline inside
        // TrySetResult, for example within a click handler or Dispose.
        _tcs = new TaskCompletionSource<ManualCheckInOutcome>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // Reset state so the overlay reads fresh on each invocation.
        _searchBox.Text = string.Empty;
        // Assigning empty text to an already-empty box raises no TextChanged, so the lists are
        // cleared here directly as well.
        _resultsList.Items.Clear();
        _currentResults.Clear();
        _statusLabel.Text = string.Empty;
        UpdateCheckInEnabled();

        // Focus search box for keyboard input.
        if (IsHandleCreated)
        {
            // Queued so focus is taken after the current message; BeginInvoke needs a window
            // handle, hence the check.
            BeginInvoke(new Action(() =>
            {
                // The control may be disposed before the queued call runs.
                if (!IsDisposed)
                {
                    _searchBox.Focus();
                }
            }));
        }

        return _tcs.Task;
    }

    // ---- IOverlayDismissible -------------------------------------------

    bool IOverlayDismissible.AllowBackdropDismiss => false;

    void IOverlayDismissible.CancelPendingResult() =>
        _tcs?.TrySetResult(ManualCheckInOutcome.Cancelled());

    // ---- Dispose -------------------------------------------------------

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _debounceTimer.Stop();
            _debounceTimer.Dispose();
            // Cancel before Dispose so an awaiting search observes cancellation, then resolve the
            // pending result as Cancelled so its awaiter doesn't hang.
            _searchCts?.Cancel();
            _searchCts?.Dispose();
            _tcs?.TrySetResult(ManualCheckInOutcome.Cancelled());
        }

        base.Dispose(disposing);
    }

    // ---- private control flow ------------------------------------------

    private void OnSearchTextChanged()
    {
        // Blank or whitespace-only text never reaches the search; it empties the results instead.
        if (string.IsNullOrWhiteSpace(_searchBox.Text))
        {
            _debounceTimer.Stop();
            _searchCts?.Cancel();
            _resultsList.Items.Clear();
            _currentResults.Clear();
            _statusLabel.Text = string.Empty;
            UpdateCheckInEnabled();
            return;
        }

        // Reset debounce timer on each keystroke. Restart so a held
        // key (auto-repeat) coalesces into a single trailing-edge fire.
        _debounceTimer.Stop();
        _debounceTimer.Start();
    }

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            // Moves focus to the list and advances one row, clamped to the last; from no selection
            // (-1) it lands on row 0.
            case Keys.Down when _resultsList.Items.Count > 0:
                _resultsList.Focus();
                _resultsList.SelectedIndex = Math.Min(
                    _resultsList.SelectedIndex + 1,
                    _resultsList.Items.Count - 1);
                e.Handled = true;
                break;
            case Keys.Enter when _resultsList.Items.Count > 0:
                // Enter with no row chosen checks in the first match.
                if (_resultsList.SelectedIndex < 0)
                {
                    _resultsList.SelectedIndex = 0;
                }

                SubmitSelection();
                e.Handled = true;
                // Suppressing the key press keeps the text box from also acting on the Enter.
                e.SuppressKeyPress = true;
                break;
            // Escape here cancels the whole overlay; in the list it only returns focus to the
            // search box.
            case Keys.Escape:
                CancelInternal();
                e.Handled = true;
                break;
        }
    }

    private void OnListKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            SubmitSelection();
            e.Handled = true;
            return;
        }

        if (e.KeyCode == Keys.Escape)
        {
            _searchBox.Focus();
            e.Handled = true;
        }
    }

    private async Task PerformSearchAsync(string query)
    {
        // Cancel and dispose the prior in-flight search.
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        // A fresh source for every search; the token is captured locally so a later replacement
        // doesn't affect this call.
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;

        _statusLabel.Text = "Searching…";

        ManualCheckInSearchOutcome outcome;
        try
        {
            var task = _search.SearchAsync(query, DefaultMaxResults, token);
            _pendingSearch = task;
            // Resume on the UI thread so the status and list updates below run there.
            outcome = await task.ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Prior search aborted by a newer one. Silent — most
            // keystrokes cancel an in-flight request (debounce window
            // collapse), no status needed.
            return;
        }
        catch (Exception ex)
        {
            // Only the length is logged, so typed names and ID numbers stay out of the log.
            _logger.LogWarning(
                ex,
                "Manual check-in search failed for query of length {QueryLength}",
                query.Length);
            ShowStatusSafe("Search unavailable — check cloud connection");
            return;
        }
        finally
        {
            _pendingSearch = null;
        }

        // The overlay may be closed and disposed, or the search cancelled, while the search was awaited.
        if (IsDisposed || token.IsCancellationRequested)
        {
            return;
        }

        // A reported Unavailable status gets the same message as a thrown failure.
        if (outcome.Status == ManualCheckInSearchStatus.Unavailable)
        {
            ShowStatusSafe("Search unavailable — check cloud connection");
            return;
        }

        var entries = ManualCheckInSearchMapper.ToVisitHistoryEntries(outcome.Results);
        RenderResults(entries);
    }

    private void ShowStatusSafe(string message)
    {
        if (IsDisposed)
        {
            return;
        }

        // Emptied at once, even when the UI update is queued, so SubmitSelection's bounds check
        // rejects any row still shown.
        _currentResults.Clear();
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed)
                {
                    return;
                }
                _resultsList.Items.Clear();
                _statusLabel.Text = message;
                UpdateCheckInEnabled();
            }));
            return;
        }

        _resultsList.Items.Clear();
        _statusLabel.Text = message;
        UpdateCheckInEnabled();
    }

    private void RenderResults(System.Collections.Generic.IReadOnlyList<VisitHistoryEntry> results)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => RenderResults(results)));
            return;
        }

        // _currentResults mirrors the list rows in order, so a list index maps directly to its
        // entry.
        _currentResults.Clear();
        _currentResults.AddRange(results);

        _resultsList.BeginUpdate();
        _resultsList.Items.Clear();
        foreach (var entry in results)
        {
            _resultsList.Items.Add(FormatRow(entry));
        }
        _resultsList.EndUpdate();

        if (results.Count == 0)
        {
            _statusLabel.Text = "No matching visitors found.";
        }
        else
        {
            // A count of 1 gives "1 match", and 3 gives "3 matches".
            _statusLabel.Text =
                $"{results.Count} match{(results.Count == 1 ? string.Empty : "es")}";
            // Preselect the first row so Enter and Check In work at once; this also fires
            // SelectedIndexChanged.
            _resultsList.SelectedIndex = 0;
        }

        UpdateCheckInEnabled();
    }

    private static string FormatRow(VisitHistoryEntry entry)
    {
        // Up to five columns joined by " • ": optional badge, name, optional DOB, optional ID,
        // scan time.
        var columns = new System.Collections.Generic.List<string>(5);

        // Profile verification prefix, when the entry has one.
        var badge = ProfileVerifiedDisplay.FormatBadge(entry.ProfileVerified);
        if (badge is not null)
        {
            columns.Add(badge);
        }

        columns.Add(entry.FullName);

        if (entry.DateOfBirth is { } dob)
        {
            // The "/" in a custom format is the current culture's date separator, so the separator
            // shown can vary.
            columns.Add($"DOB: {dob:MM/dd/yyyy}");
        }

        // An ID of "N/A" in any letter case is treated as no ID.
        if (!string.IsNullOrWhiteSpace(entry.IdNumber) &&
            !string.Equals(entry.IdNumber, "N/A", StringComparison.OrdinalIgnoreCase))
        {
            columns.Add($"ID: {entry.IdNumber}");
        }

        columns.Add(entry.ScanTimeLocal.ToString("MM/dd/yyyy HH:mm"));

        return string.Join(" • ", columns);
    }

    /// <summary>
    /// Enabled exactly when a row is selected.
    /// </summary>
    private void UpdateCheckInEnabled() =>
        _checkInButton.Enabled = _resultsList.SelectedIndex >= 0;

    private void SubmitSelection()
    {
        // Both bounds are checked because _currentResults can be emptied before the list rows are.
        if (_resultsList.SelectedIndex < 0 || _resultsList.SelectedIndex >= _currentResults.Count)
        {
            return;
        }

        var entry = _currentResults[_resultsList.SelectedIndex];
        // TrySetResult ignores an already-resolved result, so the first outcome wins and later
        // clicks do nothing. Nothing happens before GetResultAsync has been called.
        _tcs?.TrySetResult(ManualCheckInOutcome.CheckedIn(entry));
    }

    private void CancelInternal()
    {
        _debounceTimer.Stop();
        // Only cancelled here; the source is disposed by the next search or by Dispose.
        _searchCts?.Cancel();
        _tcs?.TrySetResult(ManualCheckInOutcome.Cancelled());
    }

    private void LayoutButtons()
    {
        // Keeps a 24 px margin to the right and bottom edges and 12 px between the buttons. At
        // 640×520, Check In sits at (466, 452) and Cancel at (344, 452).
        var right = Width - 24;
        var bottom = Height - _checkInButton.Height - 24;
        _checkInButton.Location = new Point(right - _checkInButton.Width, bottom);
        _cancelButton.Location = new Point(_checkInButton.Left - _cancelButton.Width - 12, bottom);
    }
}
