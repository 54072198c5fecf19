using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Storage;
using QuaroTro.Bridge.Edge.Core.UserAnnotations;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Overlays;

/// <summary>
/// Read-only card of one watch or ban entry: identity, reason and retention, the photos of the
/// person's latest scan, and the notes kept about them. Its buttons ask the host to add a note,
/// remove the entry, open the full scan, open the cloud profile, or close.
/// </summary>
public sealed class WatchBanEntryDetailOverlay : UserControl, IOverlayDismissible
{
    private readonly WatchBanEntry _entry;
    private readonly IShellCloudProfileOpener? _profileOpener;
    private readonly ILogger _logger;
    private readonly SessionPhotoTiles _photos;

    public WatchBanEntryDetailOverlay(
        WatchBanEntry entry,
        WatchBanListType listType,
        IThemeProvider theme,
        string? folderPath,
        IShellCloudProfileOpener? profileOpener,
        bool viewFullScanAvailable,
        ILogger logger,
        IReadOnlyList<UserNoteEntry> preloadedNotes,
        IReadOnlyList<string> recentFolderPaths,
        ProfileImageCache? profileImageCache,
        IProfileStore? profileStore,
        ICloudProfileLookup? profileLookup,
        ICloudConnectivityMonitor? connectivity,
        ISessionStore? sessionStore)
    {
        _entry = entry;
        _profileOpener = profileOpener;
        _logger = logger;
        BackColor = theme.Colors.SurfaceElevated;
        MinimumSize = new Size(720, 620);
        Size = MinimumSize;

        var isBan = listType == WatchBanListType.Ban;
        var column = OverlayLayout.Column(theme);
        // TrimEnd drops the trailing space left by an empty last name.
        var title = OverlayLayout.Title(theme, $"{(isBan ? "Ban" : "Watch")} List: {entry.FirstName} {entry.LastName}".TrimEnd());
        title.ForeColor = isBan ? theme.Colors.BadgeBan : theme.Colors.BadgeWatch;
        var details = OverlayLayout.Text(theme, string.Join(Environment.NewLine, new[]
        {
            $"ID Number: {entry.IdNumber}",
            $"Date of Birth: {entry.DateOfBirth?.ToString("yyyy-MM-dd") ?? "N/A"}",
            $"Reason: {entry.Reason}",
            $"Added: {entry.AddedAtUtc.ToLocalTime():MM/dd/yyyy HH:mm}" + (entry.AddedBy is null ? string.Empty : $" by {entry.AddedBy}"),
            entry.IsPermanent ? "Retention: permanent" : $"Retention: {entry.RetentionDays} days",
        }.Concat(entry.SourceTenantDisplayName is null ? Array.Empty<string>() : new[] { $"Shared by: {entry.SourceTenantDisplayName}" })));
        _photos = new SessionPhotoTiles(theme, logger, sessionStore: sessionStore) { Dock = DockStyle.None, Size = new Size(640, 220) };
        // The recent folder list wins, and the single folder path is only a fallback. With
        // neither, the photo strip is hidden and nothing is loaded.
        var folders = recentFolderPaths.Count > 0 ? recentFolderPaths
            : folderPath is null ? Array.Empty<string>() : new[] { folderPath };
        if (folders.Count > 0) _photos.LoadFromFolders(folders);
        _photos.Visible = folders.Count > 0;
        column.Controls.AddRange(new Control[] { title, details, _photos, OverlayLayout.Text(theme, "Notes"), OverlayLayout.Text(theme, FormatNotes(preloadedNotes), secondary: true) });

        var buttons = OverlayLayout.ButtonRow(theme);
        var close = OverlayLayout.Button(theme, "Close", theme.Colors.Surface, theme.Colors.TextPrimary);
        close.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        var remove = OverlayLayout.Button(theme, "Remove", theme.Colors.VerdictDeny);
        remove.Click += (_, _) => RemoveRequested?.Invoke(this, EventArgs.Empty);
        var addNote = OverlayLayout.Button(theme, "Add Note", theme.Colors.AccentPrimary);
        addNote.Click += (_, _) => AddNoteRequested?.Invoke(this, EventArgs.Empty);
        var viewScan = OverlayLayout.Button(theme, "View Full Scan", theme.Colors.AccentSecondary);
        viewScan.Enabled = viewFullScanAvailable;
        viewScan.Click += (_, _) => ViewFullScanRequested?.Invoke(this, EventArgs.Empty);
        // The row flows right to left, so Close sits at the right edge. A Profile button, when
        // added, lands leftmost.
        buttons.Controls.AddRange(new Control[] { close, remove, addNote, viewScan });
        // Profile appears only when an opener exists and the entry has a non-blank ID to look up.
        if (profileOpener is not null && !string.IsNullOrWhiteSpace(entry.IdNumber))
        {
            var profile = OverlayLayout.Button(theme, "Profile", theme.Colors.SurfaceElevated, theme.Colors.TextPrimary);
            // An async event handler: OpenProfileAsync catches everything, so no exception escapes
            // into the UI loop.
            profile.Click += async (_, _) => await OpenProfileAsync();
            buttons.Controls.Add(profile);
        }

        Controls.Add(column);
        Controls.Add(buttons);
    }

    public event EventHandler? AddNoteRequested;
    public event EventHandler? RemoveRequested;
    public event EventHandler? ViewFullScanRequested;
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Notes are listed newest first, in local time. The author follows the time only when present.
    /// </summary>
    private static string FormatNotes(IReadOnlyList<UserNoteEntry> notes)
        => notes.Count == 0
            ? "No notes."
            : string.Join(Environment.NewLine, notes
                .OrderByDescending(n => n.TimestampUtc)
                .Select(n => $"{n.TimestampUtc.ToLocalTime():MM/dd/yyyy HH:mm}{(n.Author is null ? string.Empty : " " + n.Author)}: {n.Text}"));

    private async Task OpenProfileAsync()
    {
        try
        {
            // The call resumes on the UI thread. It gets no cancellation, so closing the overlay
            // does not stop it.
            await _profileOpener!.OpenAsync(_entry.IdNumber, $"{_entry.FirstName} {_entry.LastName}".Trim(), CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Watch/ban detail profile open threw");
        }
    }

    /// <summary>
    /// The card is read-only with nothing pending, so a backdrop click may close it.
    /// </summary>
    bool IOverlayDismissible.AllowBackdropDismiss => true;

    /// <summary>
    /// There is no awaited result to cancel; the host just stops receiving events.
    /// </summary>
    void IOverlayDismissible.CancelPendingResult()
    {
    }
}
