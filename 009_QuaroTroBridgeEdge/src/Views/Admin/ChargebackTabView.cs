/*
 * Shows stored chargeback sessions by date in an admin tab. Picking a calendar date calls
 * RefreshList, which asks ChargebackService for that date's session folders, reads each folder's
 * metadata and fills the list. Selecting a row shows its metadata and starts a cancellable decrypt
 * of its five images into the tiles. The print host starts up in the background once the handle
 * exists. The Print button is enabled only when that start-up has succeeded and the selected row
 * has metadata. Each displayed bitmap is owned by the view and disposed when replaced or on
 * Dispose.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Printing;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Views.Admin;

/// <summary>
/// Embedded chargeback browser rendered inside the Admin Portal's tab host.
/// A calendar view (click a date -> list of that date's sessions) shows
/// ID Front / ID Back / Card Front / Card Back / Webcam tiles in a 2x2 + 1
/// grid with the session metadata block above and a Print button.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ChargebackTabView : UserControl
{
    /// <summary>
    /// Fixed pixel sizes for the left column, print toolbar, session-count header and detail
    /// header; the toolbar height also sets the button's vertical offset in LayoutToolbar.
    /// </summary>
    private const int LeftColumnWidthPx = 280;
    private const int ToolbarHeightPx = 38;
    private const int SessionHeaderHeightPx = 24;
    private const int DetailHeaderHeightPx = 34;

    private readonly IThemeProvider _theme;
    private readonly ChargebackService _chargebacks;
    private readonly ChargebackPrinter _printer;
    private readonly ChargebackPrintHost _printHost;
    private readonly ILogger<ChargebackTabView> _logger;
    /// <summary>
    /// Optional auditor; when null, ID image views are simply not recorded.
    /// </summary>
    private readonly ISessionViewAuditor? _viewAudit;

    private readonly MonthCalendar _calendar;
    private readonly ListBox _recordList;
    private readonly Label _sessionCountLabel;
    private readonly Label _emptyListHint;

    private readonly Label _detailHeaderLabel;
    private readonly Label _noSelectionLabel;
    private readonly Label _metaLabel;
    private readonly TableLayoutPanel _imageGrid;
    private readonly PictureBox _idFront;
    private readonly PictureBox _idBack;
    private readonly PictureBox _cardFront;
    private readonly PictureBox _cardBack;
    private readonly PictureBox _webcam;

    private readonly Button _printButton;
    private readonly Label _printStatusLabel;
    private readonly Panel _toolbarPanel;

    /// <summary>
    /// Cancels the image load for the previously selected row; it is replaced on every selection
    /// and cancelled again on Dispose.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Becomes true only after the print host has started; together with a non-null record it gates
    /// the Print button.
    /// </summary>
    private bool _printHostReady;

    public ChargebackTabView(
        IThemeProvider theme,
        ChargebackService chargebacks,
        ChargebackPrinter printer,
        ChargebackPrintHost printHost,
        ILogger<ChargebackTabView> logger,
        ISessionViewAuditor? viewAudit = null)
    {
        _theme = theme;
        _chargebacks = chargebacks;
        _printer = printer;
        _printHost = printHost;
        _logger = logger;
        _viewAudit = viewAudit;

        Dock = DockStyle.Fill;
        BackColor = theme.Colors.Background;
        Padding = new Padding(8);

        // ---- Left column: calendar + sessions for selected date ----
        Label calendarTitle = new()
        {
            Text = "Select Date",
            Dock = DockStyle.Top,
            Height = 22,
            ForeColor = theme.Colors.TextSecondary,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall, FontStyle.Bold),
            BackColor = Color.Transparent,
        };

        _calendar = new MonthCalendar
        {
            Dock = DockStyle.Top,
            MaxSelectionCount = 1,
            ShowToday = true,
            ShowTodayCircle = true,
            CalendarDimensions = new Size(1, 1),
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
        };
        // Every trigger rebuilds the whole list, so clicking the date that is already selected
        // still reloads through MouseClick.
        _calendar.DateSelected += (_, _) => RefreshList();
        _calendar.DateChanged += (_, _) => RefreshList();
        _calendar.MouseClick += (_, _) => RefreshList();

        _sessionCountLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = SessionHeaderHeightPx,
            ForeColor = theme.Colors.TextSecondary,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall, FontStyle.Bold),
            BackColor = Color.Transparent,
            Padding = new Padding(2, 4, 0, 0),
        };
        // Draws a 1 px border-coloured rule along the top edge, separating the calendar from the
        // session list.
        _sessionCountLabel.Paint += (_, e) =>
        {
            using Pen pen = new(theme.Colors.Border, 1);
            e.Graphics.DrawLine(pen, 0, 0, _sessionCountLabel.Width, 0);
        };

        _recordList = new ListBox
        {
            Dock = DockStyle.Fill,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            BackColor = theme.Colors.Surface,
            ForeColor = theme.Colors.TextPrimary,
            BorderStyle = BorderStyle.None,
            IntegralHeight = false,
            ItemHeight = 28,
        };
        // Setting SelectedIndex in RefreshList also lands here, so the first session's images load
        // without a click.
        _recordList.SelectedIndexChanged += (_, _) => OnRecordSelected();

        _emptyListHint = new Label
        {
            Text = "No chargebacks on this date.",
            Dock = DockStyle.Fill,
            ForeColor = theme.Colors.TextSecondary,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = theme.Colors.Surface,
            Visible = false,
        };

        Panel listHost = new()
        {
            Dock = DockStyle.Fill,
            BackColor = theme.Colors.Surface,
        };
        // The list and the empty hint both fill the same host; RefreshList shows one and hides the
        // other.
        listHost.Controls.Add(_recordList);
        listHost.Controls.Add(_emptyListHint);

        Panel leftCol = new()
        {
            Dock = DockStyle.Left,
            Width = LeftColumnWidthPx,
            BackColor = theme.Colors.Surface,
            Padding = new Padding(8),
        };
        // WinForms docks the last-added control first, so this reverse order puts the title at the
        // top, then the calendar, then the count label, and the Fill host takes what is left.
        leftCol.Controls.Add(listHost);
        leftCol.Controls.Add(_sessionCountLabel);
        leftCol.Controls.Add(_calendar);
        leftCol.Controls.Add(calendarTitle);

        // ---- Right column: detail header + images + metadata + toolbar ----
        _detailHeaderLabel = new Label
        {
            Text = "Select a date, then choose a session",
            Dock = DockStyle.Top,
            Height = DetailHeaderHeightPx,
            ForeColor = theme.Colors.TextPrimary,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            BackColor = Color.Transparent,
        };

        _metaLabel = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ForeColor = theme.Colors.TextPrimary,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall),
            Visible = false,
        };

        _printButton = new Button
        {
            Text = "Print",
            Size = new Size(90, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = theme.Colors.Surface,
            ForeColor = theme.Colors.TextPrimary,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall, FontStyle.Bold),
            Enabled = false,
            Cursor = Cursors.Hand,
        };
        _printButton.FlatAppearance.BorderSize = 1;
        _printButton.FlatAppearance.BorderColor = theme.Colors.Border;
        // The async lambda runs as an event handler; OnPrintClickedAsync catches its own
        // exceptions, so none escape to the message loop.
        _printButton.Click += async (_, _) => await OnPrintClickedAsync();

        _printStatusLabel = new Label
        {
            AutoSize = true,
            ForeColor = theme.Colors.TextSecondary,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall),
            Text = string.Empty,
        };

        _toolbarPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = ToolbarHeightPx,
            BackColor = theme.Colors.Background,
        };
        _toolbarPanel.Controls.Add(_printStatusLabel);
        _toolbarPanel.Controls.Add(_printButton);
        // The button is right-aligned by hand, so it must be repositioned whenever the toolbar
        // width changes.
        _toolbarPanel.SizeChanged += (_, _) => LayoutToolbar();

        _noSelectionLabel = new Label
        {
            Text = "Choose a date on the calendar, then select a session to review evidence.",
            Dock = DockStyle.Fill,
            ForeColor = theme.Colors.TextSecondary,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = theme.Colors.Background,
        };

        // Image grid: 2 columns x 3 rows. ID Front/Back occupy row 1,
        // Card Front/Back row 2, Webcam spans row 3 (full width).
        _imageGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 3,
            BackColor = theme.Colors.Background,
            Visible = false,
        };
        // Two equal columns and rows of 35/35/30 percent give the ID pair and the card pair equal
        // height, with a shorter webcam row below.
        _imageGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _imageGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _imageGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
        _imageGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
        _imageGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 30));

        // Each call builds a captioned container and returns only the picture box; the container
        // is what goes into the grid.
        _idFront = CreateImageTile("ID Front", out Panel idFrontContainer);
        _idBack = CreateImageTile("ID Back", out Panel idBackContainer);
        _cardFront = CreateImageTile("Card Front", out Panel cardFrontContainer);
        _cardBack = CreateImageTile("Card Back", out Panel cardBackContainer);
        _webcam = CreateImageTile("Webcam", out Panel webcamContainer);

        _imageGrid.Controls.Add(idFrontContainer, 0, 0);
        _imageGrid.Controls.Add(idBackContainer, 1, 0);
        _imageGrid.Controls.Add(cardFrontContainer, 0, 1);
        _imageGrid.Controls.Add(cardBackContainer, 1, 1);
        _imageGrid.Controls.Add(webcamContainer, 0, 2);
        // The webcam tile sits in column 0 and spans both columns of the bottom row.
        _imageGrid.SetColumnSpan(webcamContainer, 2);

        Panel rightCol = new()
        {
            Dock = DockStyle.Fill,
            BackColor = theme.Colors.Background,
            Padding = new Padding(10, 8, 10, 8),
        };
        // Bind MaximumSize.Width to the column width so long metadata lines wrap.
        rightCol.ClientSizeChanged += (_, _) =>
        {
            // The 20 px subtracted matches the column's left and right padding of 10 each; a
            // height of 0 leaves the height unbounded, and Math.Max keeps the width from going
            // negative while the column is collapsed.
            _metaLabel.MaximumSize = new Size(Math.Max(0, rightCol.ClientSize.Width - 20), 0);
        };
        // The same reverse-docking rule applies: the toolbar docks topmost, then the header, then
        // the metadata; the placeholder and the image grid both fill, and only one of them is
        // visible at a time.
        rightCol.Controls.Add(_noSelectionLabel);
        rightCol.Controls.Add(_imageGrid);
        rightCol.Controls.Add(_metaLabel);
        rightCol.Controls.Add(_detailHeaderLabel);
        rightCol.Controls.Add(_toolbarPanel);

        // leftCol is added last so it docks to the left before rightCol fills the rest.
        Controls.Add(rightCol);
        Controls.Add(leftCol);

        // This is safe to call before layout; LayoutToolbar returns early while the toolbar has no
        // width yet.
        LayoutToolbar();
        ShowNoSelectionState();
    }

    private void LayoutToolbar()
    {
        // Before the first layout the width is 0, and the right-aligned position would come out
        // negative.
        if (_toolbarPanel.ClientSize.Width <= 0)
        {
            return;
        }

        // A 28 px button in the 38 px toolbar at y = 5 leaves 5 px above and below; the 2 px keeps
        // it off the right edge.
        _printButton.Location = new Point(_toolbarPanel.ClientSize.Width - _printButton.Width - 2, 5);
        // The status label ends 8 px left of the button and is clamped at x = 0; it depends on
        // PreferredWidth, so callers relayout after changing its text.
        _printStatusLabel.Location = new Point(
            Math.Max(0, _printButton.Left - _printStatusLabel.PreferredWidth - 8),
            _printButton.Top + 6);
    }

    private void ShowNoSelectionState()
    {
        _noSelectionLabel.Visible = true;
        _imageGrid.Visible = false;
        _metaLabel.Visible = false;
        _detailHeaderLabel.Text = "Select a date, then choose a session";
        // Hiding the detail always disables printing; enabling it again is left to
        // OnRecordSelected and InitializePrintHostAsync.
        _printButton.Enabled = false;
    }

    private void ShowRecordState(ChargebackRecord record)
    {
        _noSelectionLabel.Visible = false;
        _imageGrid.Visible = true;
        _metaLabel.Visible = true;
        // The UTC timestamp is converted to local time and shown with the weekday, month, day,
        // year and 12-hour time.
        _detailHeaderLabel.Text = $"Session — {record.RecordedAtUtc.ToLocalTime():ddd, MMM d yyyy   h:mm:ss tt}";
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The list is loaded here rather than in the constructor, so it first runs once the native
        // window exists.
        RefreshList();
        // Fire-and-forget: start-up errors are caught and logged inside InitializePrintHostAsync,
        // and the list stays usable meanwhile.
        _ = InitializePrintHostAsync();
    }

    private void RefreshBoldedDates()
    {
        try
        {
            // Bold marks are rebuilt from scratch on each refresh, so dates whose sessions are
            // gone lose their bold.
            _calendar.RemoveAllBoldedDates();
            IReadOnlyCollection<DateOnly> dates = _chargebacks.EnumerateDatesWithSessions();
            foreach (DateOnly d in dates)
            {
                // DateOnly has no time part, so it is widened to midnight for MonthCalendar.
                _calendar.AddBoldedDate(d.ToDateTime(TimeOnly.MinValue));
            }

            _calendar.UpdateBoldedDates();
        }
        catch (Exception ex)
        {
            // A failure here only loses the bold marks; RefreshList still goes on to list the
            // selected date.
            _logger.LogWarning(ex, "Chargeback calendar bolded-date refresh failed");
        }
    }

    private async Task InitializePrintHostAsync()
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below
            // require; the view may have closed during the await.
            await _printHost.InitializeAsync(this).ConfigureAwait(true);
            if (IsDisposed)
            {
                return;
            }

            _printHostReady = true;
            // This mirrors OnRecordSelected's rule: a row selected before start-up finished only
            // becomes printable now, and only if it has metadata.
            if (_recordList.SelectedItem is RecordListItem item && item.Record is not null)
            {
                _printButton.Enabled = true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Chargeback print host initialization failed");
            if (!IsDisposed)
            {
                // The button stays disabled because _printHostReady never becomes true.
                _printStatusLabel.Text = "Print unavailable - see logs.";
            }
        }
    }

    private void RefreshList()
    {
        // The detail pane, images and print status are reset first, so a failed or empty load
        // never leaves the previous session on screen.
        _recordList.Items.Clear();
        ClearImages();
        ShowNoSelectionState();
        _printStatusLabel.Text = string.Empty;

        RefreshBoldedDates();

        // MaxSelectionCount is 1, so SelectionStart is the single chosen date; its time part is
        // dropped.
        DateOnly selectedDate = DateOnly.FromDateTime(_calendar.SelectionStart);

        try
        {
            List<string> folders = _chargebacks.EnumerateSessionsForDate(selectedDate).ToList();

            if (folders.Count == 0)
            {
                // The leading spaces indent the text inside the header, next to its 2 px padding.
                _sessionCountLabel.Text = $"  No sessions on {selectedDate:MMM d, yyyy}";
                _emptyListHint.Text = "No chargebacks on this date.";
                _emptyListHint.Visible = true;
                _recordList.Visible = false;
                return;
            }

            _emptyListHint.Visible = false;
            _recordList.Visible = true;
            // The plural depends on the count: 1 gives "1 session", 3 gives "3 sessions".
            _sessionCountLabel.Text = $"  {folders.Count} session{(folders.Count == 1 ? "" : "s")} on {selectedDate:MMM d, yyyy}";

            // Ordinal ordering of the folder paths sets the row order; it is independent of
            // culture.
            IOrderedEnumerable<string> ordered = folders.OrderBy(f => f, StringComparer.Ordinal);
            foreach (string folder in ordered)
            {
                // A null result means the folder has no readable metadata; the row then shows the
                // folder name and cannot be printed.
                ChargebackRecord? record = _chargebacks.ReadMetadata(folder);
                string display = record is null
                    ? Path.GetFileName(folder)
                    : $"{record.RecordedAtUtc.ToLocalTime():HH:mm:ss}  -  {record.SessionId}";

                _recordList.Items.Add(new RecordListItem(folder, record, display));
            }

            if (_recordList.Items.Count > 0)
            {
                // This selection fires SelectedIndexChanged, which loads the first session's
                // detail and images.
                _recordList.SelectedIndex = 0;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Chargeback tab list refresh failed");
            _sessionCountLabel.Text = "  Failed to load chargebacks";
            _emptyListHint.Text = "Failed to load - see logs.";
            _emptyListHint.Visible = true;
            // Both the hint and the count label show the failure, and the list is hidden, so stale
            // rows cannot be chosen.
            _recordList.Visible = false;
        }
    }

    private void OnRecordSelected()
    {
        _printStatusLabel.Text = string.Empty;

        // A null selection, such as after Items.Clear, falls back to the empty detail state.
        if (_recordList.SelectedItem is not RecordListItem item)
        {
            ShowNoSelectionState();
            return;
        }

        ChargebackRecord? record = item.Record;
        _printButton.Enabled = record is not null && _printHostReady;

        // A folder without metadata still shows the image grid, so whatever images load stay
        // viewable; only the folder name identifies it.
        if (record is null)
        {
            _noSelectionLabel.Visible = false;
            _imageGrid.Visible = true;
            _metaLabel.Visible = true;
            _metaLabel.Text = $"Folder: {Path.GetFileName(item.Folder)}{Environment.NewLine}(metadata missing)";
            _detailHeaderLabel.Text = Path.GetFileName(item.Folder);
        }
        else
        {
            ShowRecordState(record);
            _metaLabel.Text = string.Join(
                Environment.NewLine,
                $"Session:  {record.SessionId}",
                $"Staff:    {record.StaffName}",
                $"Reason:   {record.Reason ?? "(none)"}");
        }

        // Fire-and-forget: LoadImagesAsync handles its own errors and cancels any earlier load
        // still in progress.
        _ = LoadImagesAsync(item.Folder, record?.SessionId);
    }

    private async Task LoadImagesAsync(string folder, string? sessionId)
    {
        // Cancelling the previous source first makes an older decrypt stop or skip its assignment,
        // so it cannot overwrite the tiles of the newer row.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        CancellationToken ct = _loadCts.Token;

        ClearImages();

        try
        {
            ChargebackImageSet images = await _chargebacks.LoadDecryptedAsync(folder, ct).ConfigureAwait(true);
            // The decrypt may finish despite cancellation, so the token is checked again before
            // any tile is touched; the view may also have been disposed during the await.
            if (ct.IsCancellationRequested || IsDisposed)
            {
                return;
            }

            AssignImage(_idFront, images.IdFront);
            AssignImage(_idBack, images.IdBack);
            AssignImage(_cardFront, images.CardFront);
            AssignImage(_cardBack, images.CardBack);
            AssignImage(_webcam, images.Webcam);

            // An ID image access is audited only when at least one ID side has bytes; sessionId is
            // null when the folder had no metadata.
            if (images.IdFront is { Length: > 0 } || images.IdBack is { Length: > 0 })
            {
                _viewAudit?.RecordIdImageAccess(sessionId, SessionViewSurface.ChargebackViewer, SessionViewGate.IdImageReview);
            }
        }
        catch (OperationCanceledException)
        {
            // Operator selected another row before the previous decrypt finished.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Chargeback image load failed for {Folder}", Path.GetFileName(folder));
        }
    }

    /// <summary>
    /// Each tile is blanked through SetPictureImage, so the bitmaps it held are disposed.
    /// </summary>
    private void ClearImages()
    {
        SetPictureImage(_idFront, null);
        SetPictureImage(_idBack, null);
        SetPictureImage(_cardFront, null);
        SetPictureImage(_cardBack, null);
        SetPictureImage(_webcam, null);
    }

    private void AssignImage(PictureBox target, byte[]? payload)
    {
        // A null or empty payload just blanks the tile, so a session with no webcam image shows an
        // empty frame.
        if (payload is null || payload.Length == 0)
        {
            SetPictureImage(target, null);
            return;
        }

        try
        {
            using MemoryStream stream = new(payload);
            using Image decoded = Image.FromStream(stream);
            // Copying into a new Bitmap lets the stream and the decoded image be disposed here;
            // GDI+ needs the source stream kept open for as long as an image decoded from it is in
            // use.
            Image image = new Bitmap(decoded);
            SetPictureImage(target, image);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Chargeback image decode failed");
            // A payload that fails to decode blanks only its own tile; the other images still
            // show.
            SetPictureImage(target, null);
        }
    }

    private static void SetPictureImage(PictureBox target, Image? image)
    {
        // The new image is assigned before the old one is disposed, so the PictureBox never paints
        // a disposed bitmap.
        Image? previous = target.Image;
        target.Image = image;
        previous?.Dispose();
    }

    private PictureBox CreateImageTile(string caption, out Panel container)
    {
        container = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = _theme.Colors.Surface,
            Padding = new Padding(2),
            Margin = new Padding(4),
            BorderStyle = BorderStyle.FixedSingle,
        };

        PictureBox picture = new()
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = _theme.Colors.Background,
        };

        Label label = new()
        {
            Text = caption,
            Dock = DockStyle.Top,
            Height = 22,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = _theme.Colors.TextSecondary,
            Font = new Font(_theme.FontFamily, _theme.FontSizeSmall, FontStyle.Bold),
            BackColor = _theme.Colors.Surface,
        };

        // The caption is added after the picture, so it docks to the top first and the picture
        // fills the space below.
        container.Controls.Add(picture);
        container.Controls.Add(label);
        return picture;
    }

    private async Task OnPrintClickedAsync()
    {
        // This repeats the button's enable rule, in case the selection changed before the click
        // was handled.
        if (_recordList.SelectedItem is not RecordListItem item || item.Record is null)
        {
            return;
        }

        // The button is disabled for the whole print, so a second click cannot start a duplicate
        // job.
        _printButton.Enabled = false;
        _printStatusLabel.ForeColor = _theme.Colors.TextSecondary;
        _printStatusLabel.Text = "Printing...";
        // The status text changed, so its PreferredWidth changed too; the relayout keeps it just
        // left of the button.
        LayoutToolbar();

        try
        {
            // The print is not cancelled when the row changes; it uses the folder and staff name
            // captured at click time.
            bool success = await _printer
                .PrintAsync(item.Folder, item.Record.StaffName, CancellationToken.None)
                .ConfigureAwait(true);

            if (IsDisposed)
            {
                return;
            }

            _printStatusLabel.ForeColor = success ? _theme.Colors.TextSecondary : _theme.Colors.VerdictError;
            _printStatusLabel.Text = success ? "Sent to printer." : "Print failed - see logs.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Chargeback print click failed");
            if (!IsDisposed)
            {
                _printStatusLabel.ForeColor = _theme.Colors.VerdictError;
                _printStatusLabel.Text = "Print failed - see logs.";
            }
        }
        finally
        {
            // The button is re-enabled after success or failure, so the operator can retry.
            if (!IsDisposed)
            {
                _printButton.Enabled = true;
                LayoutToolbar();
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling stops a pending decrypt, and ClearImages disposes the bitmaps that this
            // view created.
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            ClearImages();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// One list row holds the folder path and its metadata, which may be null; ListBox shows each
    /// item through ToString.
    /// </summary>
    private sealed record RecordListItem(string Folder, ChargebackRecord? Record, string Display)
    {
        public override string ToString() => Display;
    }
}
