using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Storage;
using QuaroTro.Bridge.Edge.Core.UserAnnotations;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Navigation;
using QuaroTro.Bridge.Edge.Overlays;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Views;

/// <summary>
/// Photo wall of recent sessions (webcam or profile photo, name, time). A tile opens the
/// read-only session detail; "Flagged only" narrows the wall to banned, watched and denied scans.
/// </summary>
public sealed class GalleryView : UserControl
{
    private const int MaxTiles = 120;
    private static readonly Size TileSize = new(180, 230);
    private readonly IThemeProvider _theme;
    private readonly ISessionQueryService _sessions;
    private readonly ISessionStore _sessionStore;
    private readonly IShellNavigator _navigator;
    private readonly IShellScanResultNavigator _scanNavigator;
    private readonly ILogger<GalleryView> _logger;
    private readonly CloudPortalService? _cloudPortal;
    private readonly IShellCloudProfileOpener? _profileOpener;
    private readonly ProfileImageCache? _profileImageCache;
    private readonly IUserAnnotationStore? _annotations;
    private readonly IWatchBanEntryAddService? _entryAddService;
    private readonly FlowLayoutPanel _wall;
    private readonly CheckBox _flaggedOnly;

    public GalleryView(
        IThemeProvider theme,
        ISessionQueryService sessions,
        ISessionStore sessionStore,
        IShellNavigator navigator,
        IShellScanResultNavigator scanNavigator,
        ILogger<GalleryView> logger,
        CloudPortalService? cloudPortal = null,
        IShellCloudProfileOpener? profileOpener = null,
        ProfileImageCache? profileImageCache = null,
        IUserAnnotationStore? annotations = null,
        IWatchBanEntryAddService? entryAddService = null)
    {
        _theme = theme;
        _sessions = sessions;
        _sessionStore = sessionStore;
        _navigator = navigator;
        _scanNavigator = scanNavigator;
        _logger = logger;
        _cloudPortal = cloudPortal;
        _profileOpener = profileOpener;
        _profileImageCache = profileImageCache;
        _annotations = annotations;
        _entryAddService = entryAddService;
        BackColor = theme.Colors.Background;

        var top = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(16, 8, 16, 0) };
        top.Controls.Add(new Label { Text = "Gallery", AutoSize = true, Location = new Point(16, 8), ForeColor = theme.Colors.TextPrimary, Font = new Font(theme.FontFamily, theme.FontSizeTitle, FontStyle.Bold) });
        _flaggedOnly = new CheckBox { Text = "Flagged only", AutoSize = true, Location = new Point(200, 16), ForeColor = theme.Colors.TextSecondary, Font = new Font(theme.FontFamily, theme.FontSizeNormal) };
        _flaggedOnly.CheckedChanged += (_, _) => Reload();
        top.Controls.Add(_flaggedOnly);
        _wall = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12), BackColor = theme.Colors.Background };
        Controls.Add(_wall);
        Controls.Add(top);
        Reload();
    }

    internal IReadOnlyList<SessionSummary> Shown { get; private set; } = Array.Empty<SessionSummary>();

    public void Reload()
    {
        try
        {
            Shown = _sessions is SqliteSessionQueryService index
                ? index.GetRecentForGallery(MaxTiles, _flaggedOnly.Checked)
                : _sessions.GetRecent(MaxTiles);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Gallery sessions could not be read");
            Shown = Array.Empty<SessionSummary>();
        }

        foreach (Control old in _wall.Controls.Cast<Control>().ToArray()) old.Dispose();
        _wall.Controls.Clear();
        if (Shown.Count == 0)
        {
            _wall.Controls.Add(new Label { Text = "No scans yet.", AutoSize = true, ForeColor = _theme.Colors.TextSecondary, Font = new Font(_theme.FontFamily, _theme.FontSizeLarge) });
            return;
        }
        foreach (var summary in Shown) _wall.Controls.Add(BuildTile(summary));
    }

    private Control BuildTile(SessionSummary summary)
    {
        var tile = new Panel { Size = TileSize, BackColor = _theme.Colors.Surface, Margin = new Padding(8), Cursor = Cursors.Hand, Tag = summary };
        var photo = new PictureBox { Bounds = new Rectangle(8, 8, TileSize.Width - 16, 170), SizeMode = PictureBoxSizeMode.Zoom, BackColor = _theme.Colors.SurfaceElevated, Image = LoadPhoto(summary) };
        var caption = new Label
        {
            Bounds = new Rectangle(8, 182, TileSize.Width - 16, 44),
            Text = $"{$"{summary.FirstName} {summary.LastName}".Trim()}\n{summary.CapturedAtUtc?.ToLocalTime():MM/dd HH:mm} · {summary.Verdict}",
            ForeColor = summary.IsCurrentlyBanned ? _theme.Colors.BadgeBan : summary.IsCurrentlyWatched ? _theme.Colors.BadgeWatch : _theme.Colors.TextPrimary,
            Font = new Font(_theme.FontFamily, _theme.FontSizeSmall),
            UseMnemonic = false,
        };
        tile.Controls.Add(photo);
        tile.Controls.Add(caption);
        foreach (Control c in new Control[] { tile, photo, caption }) c.Click += (_, _) => OpenDetail(summary);
        return tile;
    }

    private Image? LoadPhoto(SessionSummary summary)
    {
        foreach (var name in SessionPhotoFallbacks.GalleryPhotoCandidates)
        {
            var path = Path.Combine(summary.FolderPath, name);
            if (!File.Exists(path)) continue;
            try
            {
                using var stream = _sessionStore.OpenRead(path);
                using var image = Image.FromStream(stream);
                return new Bitmap(image);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Gallery photo {Path} unreadable", path);
            }
        }
        return null;
    }

    internal GalleryDetailOverlay OpenDetail(SessionSummary summary)
    {
        var overlay = new GalleryDetailOverlay(
            summary,
            _theme,
            _cloudPortal,
            _profileOpener,
            () => _ = _scanNavigator.OpenAsync(summary.SessionId, summary.FolderPath, CancellationToken.None),
            _logger,
            _profileImageCache,
            summary.ProfileId,
            _annotations,
            sessionStore: _sessionStore);
        overlay.CloseRequested += (_, _) => _navigator.HideOverlay();
        overlay.AddNoteRequested += async (_, _) => await AddNoteAsync(summary);
        overlay.AddToBanRequested += async (_, _) => await AddToListAsync(summary, WatchBanListType.Ban);
        overlay.AddToWatchRequested += async (_, _) => await AddToListAsync(summary, WatchBanListType.Watch);
        _navigator.ShowOverlay(overlay);
        return overlay;
    }

    /// <summary>Asks for a note and keeps it with the person's identity.</summary>
    private async Task AddNoteAsync(SessionSummary summary)
    {
        var key = UserAnnotationKey.FromIdentity(summary.IdNumber, summary.FirstName, summary.LastName, summary.DateOfBirth);
        if (_annotations is null || key is null) return;
        using var prompt = new NoteOverlay(_theme);
        _navigator.ShowOverlay(prompt);
        var text = await prompt.GetResultAsync().ConfigureAwait(true);
        _navigator.HideOverlay();
        if (string.IsNullOrWhiteSpace(text)) return;
        try
        {
            await _annotations.AppendNoteAsync(key.Value, new UserNoteEntry(text!, DateTime.UtcNow, Environment.UserName), CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Gallery note could not be saved");
            ShowAlert("Note not saved", "The note could not be saved. Try again.");
        }
    }

    /// <summary>Puts the person of the session on the ban or watch list with a reason and retention.</summary>
    private async Task AddToListAsync(SessionSummary summary, WatchBanListType listType)
    {
        if (_entryAddService is null) return;
        using var form = new AddToWatchBanOverlay(_theme);
        form.Show(listType, summary.IdNumber, summary.FirstName ?? string.Empty, summary.LastName ?? string.Empty);
        _navigator.ShowOverlay(form);
        var result = await form.GetResultAsync().ConfigureAwait(true);
        _navigator.HideOverlay();
        if (result is null) return;
        try
        {
            var added = await _entryAddService.AddEntryAsync(
                new WatchBanEntryAddRequest(
                    ListType: result.ListType,
                    IdNumber: summary.IdNumber ?? string.Empty,
                    FirstName: summary.FirstName ?? string.Empty,
                    LastName: summary.LastName ?? string.Empty,
                    DateOfBirth: summary.DateOfBirth,
                    Reason: result.Reason,
                    RetentionDays: result.RetentionDays,
                    IsPermanent: result.IsPermanent,
                    InlineNotes: result.Notes),
                CancellationToken.None).ConfigureAwait(true);
            if (!added.LocalAdded) ShowAlert("Add failed", added.CloudWarning ?? "The entry could not be saved.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Gallery {ListType} add failed", listType);
            ShowAlert("Add failed", "The entry could not be saved. Try again.");
        }
    }

    private void ShowAlert(string title, string message)
    {
        var alert = new AlertOverlay(_theme);
        alert.ShowAlert(title, message, AlertOverlay.AlertIcon.Error);
        alert.DismissRequested += (_, _) => _navigator.HideOverlay();
        _navigator.ShowOverlay(alert);
    }
}
