using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Imaging;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Storage;
using QuaroTro.Bridge.Edge.Theme;
namespace QuaroTro.Bridge.Edge.Controls;

/// <summary>Four-slot row of session photos: webcam, ID portrait, and optionally the ID front/back scans.</summary>
public sealed class SessionPhotoTiles : TableLayoutPanel
{
    private const int CaptionRowHeight = 20;      // Label sits fixed below each tile; the 100% tile row fills everything above it
    private const int TileGutter = 8;             // Whitespace between adjacent tiles—the captions carry the per-slot meaning now the backgrounds match
    internal const string LockedPlaceholderText = "Supervisor PIN required\nClick to view";

    private readonly ILogger? _logger;
    // Read path picks the encrypted image up off disk through the same store-or-plaintext seam the writers use,
    // so no plaintext temp copy ever lands in the session folder.
    private readonly ISessionStore _sessionStore;
    private readonly Tile _webcam;   // Grid columns stay in sync because all four tiles are added in constructor order against a matching ColumnCount
    private readonly Tile _idPortrait;
    private readonly Tile? _idFront;
    private readonly Tile? _idBack;
    private readonly Tile[] _tiles;
    private readonly bool _cardImagesGated;                                            // Constructor-time flag: only FacesAndCard layouts can ever be gated
    private bool _cardImagesUnlocked;                                                  // Runtime-only unlock state; a SessionPhotoTiles instance is created per intake so it resets on every fresh intake by construction
    private IReadOnlyList<string> _folders = [];                                       // Captured on every LoadFromFolders call so UnlockCardImages can paint card images without a second session-folder walk
    public event EventHandler? CardImageUnlockRequested;                               // UI-thread only; intake screen handles the PIN dialog and calls UnlockCardImages on success

    public SessionPhotoTiles(IThemeProvider theme, ILogger? logger = null, string webcamCaption = "Webcam",
        string idPortraitCaption = "ID Portrait", string noWebcamText = "No Webcam", string noIdPortraitText = "No ID Portrait",
        SessionPhotoLayout layout = SessionPhotoLayout.FacesOnly, bool cardImagesLocked = false,
        ISessionStore? sessionStore = null)
    {
        ArgumentNullException.ThrowIfNull(theme);
        _logger = logger;
        _sessionStore = sessionStore ?? DpapiSessionStore.CreateUnlogged();
        // Gating needs both the flag and the card layout. A FacesOnly instance has no ID front or
        // back tiles, so it is never gated.
        _cardImagesGated = cardImagesLocked && layout == SessionPhotoLayout.FacesAndCard;
        var showCardImages = layout == SessionPhotoLayout.FacesAndCard;

        Dock = DockStyle.Fill;
        // This must be set before any MountTile call, because MountTile compares the column
        // against ColumnCount - 1 to find the last column.
        ColumnCount = showCardImages ? 4 : 2;
        RowCount = 2;
        BackColor = Color.Transparent;
        for (var column = 0; column < ColumnCount; column++)
        {
            // The columns split the width equally: 25% each for four columns, 50% each for two.
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / ColumnCount));
        }
        RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        RowStyles.Add(new RowStyle(SizeType.Absolute, CaptionRowHeight));

        _webcam = BuildTile(theme, noWebcamText, SessionPhotoFallbacks.WebcamPhotoCandidates);
        _idPortrait = BuildTile(theme, noIdPortraitText, SessionPhotoFallbacks.IdPortraitCandidates);
        MountTile(theme, _webcam, webcamCaption, 0);
        MountTile(theme, _idPortrait, idPortraitCaption, 1);

        if (showCardImages)
        {
            _idFront = BuildTile(theme, "No ID Front", SessionPhotoFallbacks.IdFrontCandidates);
            _idBack = BuildTile(theme, "No ID Back", SessionPhotoFallbacks.IdBackCandidates);
            MountTile(theme, _idFront, "ID Front", 2);
            MountTile(theme, _idBack, "ID Back", 3);
            // LoadFromFolders and Dispose walk the tiles in this order. _idFront and _idBack stay
            // null in FacesOnly, so code reaches them only through TileFor or ReferenceEquals.
            _tiles = [_webcam, _idPortrait, _idFront, _idBack];
            if (_cardImagesGated)
            {
                foreach (var tile in new[] { _idFront, _idBack })
                {
                    // Both controls get the handler because either Photo or Placeholder may be the
                    // visible one. The handlers are never removed, so OnLockedTileClicked
                    // re-checks the lock.
                    ShowLocked(tile);
                    tile.Placeholder.Click += (_, _) => OnLockedTileClicked();
                    tile.Photo.Click += (_, _) => OnLockedTileClicked();
                }
            }
        }
        else
        {
            _tiles = [_webcam, _idPortrait];
        }
    }

    private sealed class ClickableLabel : Label                                       // Placeholder label subclass that exposes OnClick as an internal test seam alongside Click
    {
        internal void RaiseClick() => OnClick(EventArgs.Empty);
    }

    private sealed class Tile
    {
        public required PictureBox Photo { get; init; }
        public required ClickableLabel Placeholder { get; init; }
        public required IReadOnlyList<string> Candidates { get; init; }
        public required string EmptyText { get; init; }
        public Image? Image { get; set; }
    }

    /// <summary>True when a slot shows no photo: the cloud-deleted session, or one that never captured that slot.</summary>
    public bool IsEmpty(PhotoTileKind kind) => TileFor(kind)?.Image is null;

    /// <summary>Loads photos from the session folder history, trying each slot's candidate file names in order.</summary>
    public void LoadFromFolders(IReadOnlyList<string> folders)
    {
        ArgumentNullException.ThrowIfNull(folders);
        // The list is stored before loading so a later UnlockCardImages scans the same folders. An
        // empty list leaves every unlocked tile showing its placeholder.
        _folders = folders;
        foreach (var tile in _tiles)
        {
            // When the card-image PIN gate is locked, don't leak the file-system exists-or-not bit: show the locked placeholder and skip the scan.
            if (IsLocked(tile)) ShowLocked(tile);
            else LoadTile(folders, tile);
        }
    }

    /// <summary>True when this instance was created in gated mode and the supervisor hasn't unlocked the card images yet.</summary>
    public bool CardImagesLocked => _cardImagesGated && !_cardImagesUnlocked;

    /// <summary>Paints the ID-scan tiles after a successful supervisor PIN check. No-op when already unlocked or when constructed ungated.</summary>
    public void UnlockCardImages()
    {
        // This guard makes repeat calls and ungated instances no-ops, so the PIN handler can call
        // it without tracking state.
        if (!CardImagesLocked) return;
        _cardImagesUnlocked = true;
        foreach (var tile in _tiles)
        {
            if (ReferenceEquals(tile, _idFront) || ReferenceEquals(tile, _idBack))
            {
                // Use the tile's own EmptyText so the empty-state copy matches the actual candidate set.
                tile.Placeholder.Text = tile.EmptyText;
                tile.Placeholder.Cursor = Cursors.Default;
                tile.Photo.Cursor = Cursors.Default;
                LoadTile(_folders, tile);
            }
        }
    }

    /// <summary>
    /// Only the two card tiles can be locked. Webcam and portrait always load.
    /// </summary>
    private bool IsLocked(Tile tile) => CardImagesLocked && (ReferenceEquals(tile, _idFront) || ReferenceEquals(tile, _idBack));

    private void ShowLocked(Tile tile)
    {
        tile.Placeholder.Text = LockedPlaceholderText;
        tile.Placeholder.Cursor = Cursors.Hand;
        tile.Photo.Cursor = Cursors.Hand;
        tile.Placeholder.Visible = true;
        tile.Photo.Visible = false;
    }

    /// <summary>
    /// The lock is re-checked here because clicks keep arriving after unlock.
    /// </summary>
    private void OnLockedTileClicked() { if (CardImagesLocked) CardImageUnlockRequested?.Invoke(this, EventArgs.Empty); }

    /// <summary>Seeds a tile with an already-resolved image, e.g. the live webcam frame, without another disk read.</summary>
    public void ApplyBytes(PhotoTileKind kind, byte[]? bytes)
    {
        // Null or empty bytes leave the tile exactly as it is.
        if (bytes is null or { Length: 0 }) return;
        var tile = TileFor(kind);
        // An image already on the tile wins, so this never replaces a photo loaded from disk or
        // from an earlier call.
        if (tile is null || tile.Image is not null) return;
        try
        {
            using var stream = new MemoryStream(bytes, false);
            using var decoded = Image.FromStream(stream);
            var image = new Bitmap(decoded);
            tile.Image = image;
            tile.Photo.Image = image;
            tile.Photo.Visible = true;
            tile.Placeholder.Visible = false;
        }
        catch (Exception ex)
        {
            // On a decode failure the tile keeps its previous state. The failure is only logged at
            // Debug level.
            _logger?.LogDebug(ex, "Session photo tile image decode failed");
        }
    }

    internal Image? ImageForTesting(PhotoTileKind kind) => TileFor(kind)?.Photo.Image;
    internal bool PlaceholderVisibleForTesting(PhotoTileKind kind) => TileFor(kind)?.Placeholder.Visible ?? false;
    internal string PlaceholderTextForTesting(PhotoTileKind kind) => TileFor(kind)?.Placeholder.Text ?? string.Empty;
    internal void ClickTileForTesting(PhotoTileKind kind) => TileFor(kind)?.Placeholder.RaiseClick();

    private Tile? TileFor(PhotoTileKind kind) => kind switch
    {
        PhotoTileKind.Webcam => _webcam,
        PhotoTileKind.IdPortrait => _idPortrait,
        PhotoTileKind.IdFront => _idFront,
        PhotoTileKind.IdBack => _idBack,
        _ => null,
    };

    private void LoadTile(IReadOnlyList<string> folders, Tile tile)
    {
        foreach (var folder in folders)
        {
            // Blank or missing folders are skipped. Folders are tried in list order, so the first
            // decodable candidate in the earliest folder wins.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) continue;
            foreach (var fileName in tile.Candidates)
            {
                var path = Path.Combine(folder, fileName);
                if (!File.Exists(path)) continue; // Tile falls through to the OTHER fallback names or the empty placeholder when the first candidate isn't on disk.
                try
                {
                    // OpenRead transparently decrypts; the decode runs only while the stream is alive.
                    using var stream = _sessionStore.OpenRead(path);
                    // A null stream from the store counts as a miss, the same as a missing file.
                    if (stream is null) continue;
                    using var decoded = Image.FromStream(stream);
                    var image = new Bitmap(decoded);
                    // The new image goes into the PictureBox before the old one is disposed, so
                    // the control never holds a disposed image.
                    var previous = tile.Image;
                    tile.Image = image;
                    tile.Photo.Image = image;
                    tile.Photo.Visible = true;
                    tile.Placeholder.Visible = false;
                    previous?.Dispose();
                    return;
                }
                catch (Exception ex)
                {
                    // Only the file name is logged, not the session path. A failed candidate falls
                    // through to the next one.
                    _logger?.LogDebug(ex, "Session photo tile load failed {File}", Path.GetFileName(path));
                }
            }
        }
        // Execution reaches this point only when no folder and candidate pair produced an image.
        tile.Photo.Image = null;
        tile.Image?.Dispose();
        tile.Image = null;
        tile.Photo.Visible = false;
        tile.Placeholder.Visible = true;
    }

    private static Tile BuildTile(IThemeProvider theme, string placeholderText, IReadOnlyList<string> candidates) => new()
    {
        Photo = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = theme.Colors.Surface },
        Placeholder = BuildPlaceholder(theme, placeholderText),
        Candidates = candidates,
        EmptyText = placeholderText
    };

    private void MountTile(IThemeProvider theme, Tile tile, string caption, int column)
    {
        // Zero gutter on the last column so the row still reaches the panel's right edge.
        var rightGutter = column == ColumnCount - 1 ? 0 : TileGutter;
        // Row 0 holds the tile and row 1 holds its fixed-height caption, both in the same column.
        Controls.Add(BuildTilePanel(theme, tile, rightGutter), column, 0);
        Controls.Add(BuildCaption(theme, caption, rightGutter), column, 1);
    }

    private static ClickableLabel BuildPlaceholder(IThemeProvider theme, string text) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        Font = new Font(theme.FontFamily, theme.FontSizeSmall),
        ForeColor = theme.Colors.TextDisabled,
        BackColor = theme.Colors.Surface,
        Visible = false // Starts hidden so a failed first paint never flashes placeholder text before LoadFromFolders runs
    };

    private static Panel BuildTilePanel(IThemeProvider theme, Tile tile, int rightGutter)
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = theme.Colors.Surface, Margin = new Padding(0, 0, rightGutter, 0) };
        panel.Controls.Add(tile.Placeholder);
        panel.Controls.Add(tile.Photo);
        return panel;
    }

    private static Label BuildCaption(IThemeProvider theme, string text, int rightGutter) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        Font = new Font(theme.FontFamily, theme.FontSizeSmall),
        ForeColor = theme.Colors.TextSecondary,
        Margin = new Padding(0, 4, rightGutter, 0)
    };

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (var tile in _tiles)
            {
                // The PictureBox reference is cleared before the image is disposed, so teardown
                // never paints a disposed image.
                tile.Photo.Image = null;
                tile.Image?.Dispose();
                tile.Image = null;
            }
        }
        base.Dispose(disposing);
    }
}
