namespace QuaroTro.Bridge.Edge.Overlays;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Imaging;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Storage;
using QuaroTro.Bridge.Edge.Core.UserAnnotations;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;

/// <summary>
/// Read-only detail panel for one scanned session. From top to bottom it shows the session's
/// photo tiles (webcam, ID portrait and card images, with the card images optionally locked
/// until the operator re-authorizes), a fixed table of identity fields (Name, DOB, Age,
/// ID Number, State, Sex, Scan Time), the merged local + cloud notes, and a two-row action
/// bar (Add to Ban, Add to Watch, Add Note / Open Profile, View Full Scan, Close).
///
/// When a <see cref="ProfileImageCache"/> and profile id are supplied, empty photo tiles are
/// filled from the cache and updated live as the cache reports newly downloaded images.
/// </summary>
public sealed class GalleryDetailOverlay : UserControl, IOverlayDismissible
{
    private readonly IThemeProvider _theme;
    private readonly SessionSummary _summary;
    private readonly CloudPortalService? _cloudPortal;
    private readonly IShellCloudProfileOpener? _profileOpener;
    private readonly Action? _onViewFullScan;
    private readonly ILogger _logger;

    // Image rendering (bitmap load, fit and placeholder labels) lives in the shared
    // SessionPhotoTiles component; this overlay supplies the placeholder texts for the tiles.
    private readonly ProfileImageCache? _profileImageCache;
    private readonly long? _profileId;
    private readonly IUserAnnotationStore? _annotations;
    private readonly Func<System.Threading.Tasks.Task<bool>>? _authorizeIdImages;
    private readonly ISessionStore _sessionStore;
    private int _idImageAuthorizeInFlight;

    private readonly SessionPhotoTiles _photos;
    private readonly Label _notesLabel;
    private readonly Button _openProfileButton;
    private readonly Button _viewFullScanButton;
    private readonly Button _addNoteButton;
    private readonly Button _addToBanButton;
    private readonly Button _addToWatchButton;
    private readonly Button _closeButton;

    // Notes load INSIDE the modal (D2). HandleCreated/VisibleChanged kicks off LoadNotesAsync
    // exactly once; Dispose / IOverlayDismissible.CancelPendingResult cancels it.
    private CancellationTokenSource? _notesCts;
    private bool _notesLoadStarted;

    public event EventHandler? CloseRequested;
    public event EventHandler? AddNoteRequested;
    public event EventHandler? AddToBanRequested;
    public event EventHandler? AddToWatchRequested;

    public GalleryDetailOverlay(
        SessionSummary summary,
        IThemeProvider theme,
        CloudPortalService? cloudPortal,
        IShellCloudProfileOpener? profileOpener,
        Action? onViewFullScan,
        ILogger logger,
        ProfileImageCache? profileImageCache = null,
        long? profileId = null,
        IUserAnnotationStore? annotations = null,
        Func<System.Threading.Tasks.Task<bool>>? authorizeIdImages = null,
        ISessionStore? sessionStore = null)
    {
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        // A null summary is accepted. Every reader below treats it as missing data: "N/A" or
        // "Unknown" text, disabled buttons, and no folder load.
        _summary = summary!;
        _cloudPortal = cloudPortal;
        _profileOpener = profileOpener;
        _onViewFullScan = onViewFullScan;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _profileImageCache = profileImageCache;
        _profileId = profileId;
        _annotations = annotations;
        _authorizeIdImages = authorizeIdImages;
        // Nullable disk store only for fetch-error diagnostic sidecars.
        _sessionStore = sessionStore ?? DpapiSessionStore.CreateUnlogged();

        if (_profileImageCache is not null)
        {
            // Subscribed for the overlay's lifetime and removed in Dispose. Otherwise the cache
            // would keep this overlay reachable and keep calling into it after close.
            _profileImageCache.ProfileImageReady += OnProfileImageReady;
        }

        BackColor = theme.Colors.SurfaceElevated;
        MinimumSize = new Size(680, 624);
        Padding = new Padding(0);

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = Color.Transparent,
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 34));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 28));
        // The button bar gets a fixed 112 px, and the three percent rows split what remains. At
        // the 624 px minimum, 512 px is left: about 194 for photos, 174 for details and 143 for
        // notes, before margins.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));

        // Card tiles are locked only when an authorize callback exists, because without one
        // nothing could ever unlock them. They also need at least one card front or back file in
        // the folder, so the "click to reveal" placeholder is never shown over an empty tile.
        _photos = new SessionPhotoTiles(
            theme,
            logger,
            webcamCaption: "Webcam",
            idPortraitCaption: "ID Portrait",
            noWebcamText: "No Webcam",
            noIdPortraitText: "No ID Portrait",
            layout: SessionPhotoLayout.FacesAndCard,
            cardImagesLocked: authorizeIdImages is not null && HasCardImagesOnDisk(summary),
            sessionStore: _sessionStore)
        {
            Margin = new Padding(0, 0, 0, 8),
        };
        _photos.CardImageUnlockRequested += OnIdImageUnlockRequested;
        root.Controls.Add(_photos, 0, 0);

        var detailsPanel = BuildDetailsPanel();
        detailsPanel.Margin = new Padding(0, 0, 0, 8);
        root.Controls.Add(detailsPanel, 0, 1);

        var notesPanel = BuildNotesPanel(out _notesLabel);
        notesPanel.Margin = new Padding(0, 0, 0, 8);
        root.Controls.Add(notesPanel, 0, 2);

        var buttonRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 2,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 8, 0, 0),
        };
        for (var i = 0; i < 3; i++)
        {
            buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
        }
        buttonRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        buttonRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

        _closeButton = BuildButton("Close", theme.Colors.Surface, theme.Colors.TextPrimary);
        _closeButton.FlatAppearance.BorderColor = theme.Colors.Border;
        _closeButton.FlatAppearance.BorderSize = 1;
        _closeButton.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);

        _openProfileButton = BuildButton("Open Profile", theme.Colors.AccentPrimary, Color.White);
        // Open Profile needs an ID number that is not blank, "N/A" or "Unknown", plus an opener.
        // Its state is fixed here, at construction.
        _openProfileButton.Enabled = HasUsableIdNumber() && _profileOpener is not null;
        // The async lambda is effectively async void. OnOpenProfileClickedAsync catches everything
        // itself, so no exception reaches the message loop.
        _openProfileButton.Click += async (_, _) =>
        {
            await OnOpenProfileClickedAsync().ConfigureAwait(true);
        };

        _viewFullScanButton = BuildButton("View Full Scan", theme.Colors.AccentPrimary, Color.White);
        _viewFullScanButton.Enabled = _onViewFullScan is not null;
        // Exceptions from the host callback are logged instead of escaping the Click handler into
        // the WinForms message loop.
        _viewFullScanButton.Click += (_, _) =>
        {
            try
            {
                _onViewFullScan?.Invoke();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Gallery detail view-full-scan callback threw");
            }
        };

        // Add-Note (split from Open Profile into its own button so the two actions are never
        // rendered on top of each other). Enabled when a note store is wired AND the summary
        // has a usable ID number.
        _addNoteButton = BuildButton("Add Note", theme.Colors.Surface, theme.Colors.TextPrimary);
        _addNoteButton.FlatAppearance.BorderColor = theme.Colors.Border;
        _addNoteButton.FlatAppearance.BorderSize = 1;
        // Notes are keyed on identity, so adding one requires both a note store and a usable ID
        // number.
        _addNoteButton.Enabled = _annotations is not null && HasUsableIdNumber();
        _addNoteButton.Click += (_, _) => AddNoteRequested?.Invoke(this, EventArgs.Empty);

        // Add to Ban: enabled whenever the card has any usable identity (symmetry with Add to Watch).
        _addToBanButton = BuildButton("Add to Ban", theme.Colors.BadgeBan, Color.White);
        // Ban and Watch accept a name alone; either a first or a last name is enough without an ID
        // number.
        _addToBanButton.Enabled = HasAnyIdentity();
        _addToBanButton.Click += (_, _) => AddToBanRequested?.Invoke(this, EventArgs.Empty);

        // Add to Watch: same identity gate as Add to Ban.
        _addToWatchButton = BuildButton("Add to Watch", theme.Colors.BadgeWatch, Color.White);
        _addToWatchButton.Enabled = HasAnyIdentity();
        _addToWatchButton.Click += (_, _) => AddToWatchRequested?.Invoke(this, EventArgs.Empty);

        // Arrangement, left→right: [Add to Ban][Add to Watch][Add Note] /
        // [Open Profile][View Full Scan][Close].
        foreach (var b in new[] { _addToBanButton, _addToWatchButton, _addNoteButton, _openProfileButton, _viewFullScanButton, _closeButton })
        {
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(3, 3, 3, 3);
        }

        buttonRow.Controls.Add(_addToBanButton, 0, 0);
        buttonRow.Controls.Add(_addToWatchButton, 1, 0);
        buttonRow.Controls.Add(_addNoteButton, 2, 0);
        buttonRow.Controls.Add(_openProfileButton, 0, 1);
        buttonRow.Controls.Add(_viewFullScanButton, 1, 1);
        buttonRow.Controls.Add(_closeButton, 2, 1);
        root.Controls.Add(buttonRow, 0, 3);

        Controls.Add(root);

        // Photos load in OnLoad, NOT in the constructor, so building the overlay stays cheap.
        Load += (_, _) => LoadPhoto();

        // D2: kick the notes load as soon as the modal is alive. HandleCreated fires once;
        // VisibleChanged covers the control becoming visible later. The started-flag
        // guarantees exactly one fetch per modal instance even if multiple events fire.
        HandleCreated += (_, _) => BeginLoadNotes();
        // VisibleChanged also fires on hide, so only the transition to visible tries the load.
        VisibleChanged += (_, _) =>
        {
            if (Visible)
            {
                BeginLoadNotes();
            }
        };
    }

    /// <summary>
    /// TEST-ONLY: run the photo load (folder files + profile image cache fallback) directly.
    /// </summary>
    internal void LoadPhotosForTesting()
    {
        LoadPhoto();
    }

    internal System.Drawing.Image? TileImageForTesting(PhotoTileKind kind)
    {
        return _photos.ImageForTesting(kind);
    }

    internal bool TilePlaceholderVisibleForTesting(PhotoTileKind kind)
    {
        return _photos.PlaceholderVisibleForTesting(kind);
    }

    /// <summary>
    /// TEST-ONLY: deliver a profile-image update to the modal as if the cache
    /// had fired its ProfileImageReady event after a background fetch.
    /// </summary>
    internal void ApplyProfileImageForTesting(ProfileImageKind kind, byte[] bytes)
    {
        // A missing profile id is sent as 0, but OnProfileImageReady returns early whenever
        // _profileId is null, so nothing is applied in that case.
        OnProfileImageReady(this, new ProfileImageReadyEventArgs(
            _profileId ?? 0,
            kind,
            bytes,
            null));
    }

    private static bool HasCardImagesOnDisk(SessionSummary? summary)
    {
        var folder = summary?.FolderPath;
        if (string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }

        // Uses the card front and back candidate names: the lock placeholder's
        // "click to reveal" only makes sense when some card image is actually on disk.
        return SessionPhotoFallbacks.IdFrontCandidates
            .Concat(SessionPhotoFallbacks.IdBackCandidates)
            .Any(name => File.Exists(Path.Combine(folder, name)));
    }

    internal bool IdImagesLockedForTesting => _photos.CardImagesLocked;

    internal string TilePlaceholderTextForTesting(PhotoTileKind kind)
    {
        return _photos.PlaceholderTextForTesting(kind);
    }

    internal void ClickTileForTesting(PhotoTileKind kind)
    {
        _photos.ClickTileForTesting(kind);
    }

    private async void OnIdImageUnlockRequested(object? sender, EventArgs e)
    {
        await AuthorizeAndRevealIdImagesAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Runs the ID-image authorization callback and, on success, reveals the card
    /// photos in place. A second placeholder click while a prompt is in flight is
    /// ignored (re-entrancy guard).
    /// </summary>
    internal async Task AuthorizeAndRevealIdImagesAsync()
    {
        var authorize = _authorizeIdImages;
        if (authorize is null)
        {
            return;
        }

        // Atomic 0→1 swap: if the flag was already 1, another authorization prompt is still
        // awaiting, so a second placeholder click returns without opening another prompt. The
        // finally block below resets the flag to 0 even when the callback throws, so a failed
        // prompt never leaves the tiles permanently unclickable.
        if (Interlocked.CompareExchange(ref _idImageAuthorizeInFlight, 1, 0) != 0)
        {
            return; // a prompt is already open
        }

        try
        {
            // ConfigureAwait(true) resumes on the captured UI context, so UnlockCardImages touches
            // the tile controls on the UI thread. A false result leaves the card images locked and
            // logs nothing.
            if (await authorize().ConfigureAwait(true))
            {
                _photos.UnlockCardImages();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Gallery detail ID-image authorization threw");
        }
        finally
        {
            Interlocked.Exchange(ref _idImageAuthorizeInFlight, 0);
        }
    }

    internal bool AddToBanEnabledForTesting => _addToBanButton.Enabled;

    internal bool AddToWatchEnabledForTesting => _addToWatchButton.Enabled;

    /// <summary>
    /// These raise the events directly, without checking whether the button is enabled.
    /// </summary>
    internal void ClickAddToBanForTesting() => AddToBanRequested?.Invoke(this, EventArgs.Empty);

    internal void ClickAddToWatchForTesting() => AddToWatchRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Builds the readonly detail block: Name, DOB, Age, ID Number, State, Sex, Scan Time.
    /// Field labels render in TextSecondary and values in TextPrimary against
    /// <c>Colors.Surface</c>; missing values show "N/A".
    /// </summary>
    private Control BuildDetailsPanel()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = _theme.Colors.Surface,
            Padding = new Padding(12),
        };

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            AutoSize = false,
            BackColor = Color.Transparent,
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var summary = _summary;
        var nameText = BuildDisplayName(summary);
        var dobText = summary?.DateOfBirth is { } dob
            ? dob.ToString("yyyy-MM-dd")
            : "N/A";
        var ageText = ComputeAge(summary?.DateOfBirth);
        var idNumberText = string.IsNullOrWhiteSpace(summary?.IdNumber) ? "N/A" : summary!.IdNumber!;
        var stateText = string.IsNullOrWhiteSpace(summary?.IssuingState) ? "N/A" : summary!.IssuingState!;
        var sexText = string.IsNullOrWhiteSpace(summary?.Sex) ? "N/A" : summary!.Sex!;
        var scanTimeText = summary?.CapturedAtUtc is { } scanTime
            ? scanTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
            : "N/A";

        var rows = new[]
        {
            ("Name:", nameText),
            ("Date of Birth:", dobText),
            ("Age:", ageText),
            ("ID Number:", idNumberText),
            ("State:", stateText),
            ("Sex:", sexText),
            ("Scan Time:", scanTimeText),
        };

        table.RowCount = rows.Length;
        for (var i = 0; i < rows.Length; i++)
        {
            // Seven rows each take 100/7 ≈ 14.29 % of the table height.
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows.Length));
        }

        for (var i = 0; i < rows.Length; i++)
        {
            var label = BuildDetailLabel(rows[i].Item1, bold: true, foreground: _theme.Colors.TextSecondary);
            var value = BuildDetailLabel(rows[i].Item2, bold: false, foreground: _theme.Colors.TextPrimary);
            table.Controls.Add(label, 0, i);
            table.Controls.Add(value, 1, i);
        }

        panel.Controls.Add(table);
        return panel;
    }

    private Label BuildDetailLabel(string text, bool bold, Color foreground)
    {
        return new Label
        {
            Text = text,
            Font = new Font(_theme.FontFamily, _theme.FontSizeSmall, bold ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = foreground,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
        };
    }

    /// <summary>
    /// Builds the notes panel — a SURFACE-backed scroll host under a bold header. The inner
    /// <c>_notesLabel</c> starts as a "Loading…" placeholder; <see cref="LoadNotesAsync"/>
    /// replaces the text once the local store and <see cref="CloudPortalService.GetNotesAsync"/>
    /// return. Wrapping the AutoSize label inside an AutoScroll panel gives vertical
    /// scroll if the note set is long without forcing the whole modal to grow.
    /// </summary>
    private Control BuildNotesPanel(out Label notesTextLabel)
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = _theme.Colors.Surface,
            Padding = new Padding(12),
        };

        var notesHeader = new Label
        {
            Text = "Notes",
            Font = new Font(_theme.FontFamily, _theme.FontSizeSmall, FontStyle.Bold),
            ForeColor = _theme.Colors.TextSecondary,
            Dock = DockStyle.Top,
            Height = 22,
            TextAlign = ContentAlignment.MiddleLeft,
        };

        var scrollHost = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = _theme.Colors.Surface,
        };

        var notesLabel = new Label
        {
            Text = "Loading notes…",
            Font = new Font(_theme.FontFamily, _theme.FontSizeSmall, FontStyle.Italic),
            ForeColor = _theme.Colors.TextSecondary,
            Dock = DockStyle.Top,
            AutoSize = true,
            TextAlign = ContentAlignment.TopLeft,
        };
        // The field is readonly, so the constructor receives the label through this out parameter.
        notesTextLabel = notesLabel;

        // Bound the AutoSize inner wrapping label to the scroll host's client width so long
        // notes wrap instead of turning the panel into a horizontal scroller.
        scrollHost.ClientSizeChanged += (_, _) => notesLabel.MaximumSize =
            new Size(Math.Max(0, scrollHost.ClientSize.Width), 0);
        notesLabel.MaximumSize = new Size(Math.Max(0, scrollHost.ClientSize.Width), 0);

        scrollHost.Controls.Add(notesLabel);

        // The Fill host is added before the Top header, so docking gives the header its 22 px
        // strip first and the host fills the rest.
        panel.Controls.Add(scrollHost);
        panel.Controls.Add(notesHeader);
        return panel;
    }

    private Button BuildButton(string text, Color fill, Color foreground)
    {
        return new Button
        {
            Text = text,
            Font = new Font(_theme.FontFamily, _theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = foreground,
            BackColor = fill,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(160, 44),
            Margin = new Padding(8, 0, 0, 0),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false,
            TextAlign = ContentAlignment.MiddleCenter,
            FlatAppearance = { BorderSize = 0 },
        };
    }

    // Loads the session folder's images through the shared SessionPhotoTiles loader,
    // then falls back to the profile image cache for any empty tile.
    private void LoadPhoto()
    {
        // Without a folder, an empty root list is passed, so every tile stays empty and the cache
        // fallback runs.
        var folder = _summary?.FolderPath;
        var roots = string.IsNullOrWhiteSpace(folder)
            ? Array.Empty<string>()
            : new[] { folder! };
        _photos.LoadFromFolders(roots);

        // The cache is consulted only when a face tile is still empty after the folder load. Each
        // tile is re-checked individually, so a tile filled from disk is never overwritten.
        if (_photos.IsEmpty(PhotoTileKind.Webcam) || _photos.IsEmpty(PhotoTileKind.IdPortrait))
        {
            TryFillTilesFromProfileCache();
        }
    }

    /// <summary>
    /// Bytes-cache fallback (B1). When the modal was given a cloud profile id and the
    /// <see cref="ProfileImageCache"/>, any tile still empty after the folder load is filled
    /// from the cache. D3: a subscription to <see cref="ProfileImageCache.ProfileImageReady"/>
    /// makes this modal update itself live with bytes that arrive after it opened.
    /// </summary>
    private void TryFillTilesFromProfileCache()
    {
        if (_profileImageCache is null || _profileId is null) return;

        TryFillTileFromProfileCache(ProfileImageKind.Webcam, PhotoTileKind.Webcam);
        TryFillTileFromProfileCache(ProfileImageKind.FaceCrop, PhotoTileKind.IdPortrait);
    }

    private void TryFillTileFromProfileCache(ProfileImageKind kind, PhotoTileKind tile)
    {
        if (!_photos.IsEmpty(tile))
        {
            return;
        }

        byte[]? bytes = null;
        try
        {
            // This runs synchronously on the UI thread during Load. Any exception is logged at
            // debug level and leaves the tile on its placeholder.
            bytes = _profileImageCache!.GetOrFetch(_profileId!.Value, kind, presignedUrl: null);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Gallery detail profile image cache fetch threw for {ProfileId}", _profileId!.Value);
        }

        // Null or zero-length results are ignored so the empty-tile placeholder stays.
        if (bytes is { Length: > 0 })
        {
            _photos.ApplyBytes(tile, bytes);
        }
    }

    /// <summary>
    /// Live event-based fill (D3). Filters on <c>e.ProfileId == _profileId</c> and
    /// marshals to the modal's UI thread via BeginInvoke if invoked from a worker.
    /// </summary>
    private void OnProfileImageReady(object? sender, ProfileImageReadyEventArgs e)
    {
        // The cache event is shared by every listener, so updates for other profiles are dropped.
        // Without a profile id, nothing is ever applied, including the test path that passes id 0.
        if (_profileId is not { } pid || e.ProfileId != pid) return;
        if (IsDisposed) return; // Event handler outlived its modal — bail early.

        PhotoTileKind tile;
        switch (e.Kind)
        {
            // Same mapping as TryFillTilesFromProfileCache: the FaceCrop image fills the ID Portrait
            // tile and Webcam fills the Webcam tile.
            case ProfileImageKind.FaceCrop: tile = PhotoTileKind.IdPortrait; break;
            case ProfileImageKind.Webcam: tile = PhotoTileKind.Webcam; break;
            default:
                _logger.LogDebug(
                    "Gallery detail ignoring unmapped cloud profile image kind {Kind}", e.Kind);
                return;
        }

        // Cache events may arrive on a worker thread. BeginInvoke queues the tile update onto the
        // UI thread and returns immediately. It throws if the handle is gone or was never created,
        // and in that case the update is dropped.
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(() => _photos.ApplyBytes(tile, e.Bytes))); }
            catch (ObjectDisposedException) { /* modal closed mid-marshal */ }
            catch (InvalidOperationException) { /* handle gone */ }
            return;
        }

        _photos.ApplyBytes(tile, e.Bytes);
    }

    // D2 - Notes load. Fire once when the modal first has a handle and is visible, then never
    // again for that instance. Missing notes / null service / null id are each non-fatal: the
    // operator just sees a status line and the rest of the modal is unaffected.

    private void BeginLoadNotes()
    {
        if (_notesLoadStarted) return;

        // HandleCreated can fire while the control is still hidden. This returns without setting
        // the flag, so the later VisibleChanged(true) gets another chance to start the load.
        if (!IsHandleCreated || !Visible) return;
        // The flag is set before the task starts so a re-entrant HandleCreated or VisibleChanged
        // cannot start a second fetch. It is never reset, so the notes load at most once per
        // instance.
        _notesLoadStarted = true;
        _notesCts = new CancellationTokenSource();
        _ = LoadNotesAsync(_notesCts.Token); // fire-and-forget; failures swallowed inside
    }

    private async Task LoadNotesAsync(CancellationToken ct)
    {
        // Each notes source degrades independently: the local annotation store needs
        // only identity, the cloud needs the ID number too, and its absence doesn't skip the
        // local read.
        var summary = _summary;
        var idNumber = summary?.IdNumber;

        IReadOnlyList<UserNoteEntry> localNotes = Array.Empty<UserNoteEntry>();
        // The key is used only as a gate. If UserAnnotationKey.FromIdentity throws or yields null
        // for this identity, the local read is skipped rather than handed an identity the store
        // cannot key.
        var localKey = TryComputeAnnotationKey(summary);
        if (_annotations is not null && localKey is not null)
        {
            try
            {
                localNotes = await _annotations.GetNotesForIdentityAsync(
                    summary!.IdNumber,
                    summary.FirstName,
                    summary.LastName,
                    summary.DateOfBirth,
                    ct).ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Gallery detail local notes read threw");
            }
        }

        IReadOnlyList<PortalNote> cloudNotes = Array.Empty<PortalNote>();
        var cloudReached = false;
        if (_cloudPortal is not null && !string.IsNullOrWhiteSpace(idNumber))
        {
            try
            {
                // Bound just this call so a stalled portal can't leave the modal on
                // "Loading notes…" forever; the overlay-level ct still governs a dismissed modal.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked source fires on whichever comes first: the 10 s timeout or the
                // overlay token.
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                var result = await _cloudPortal.GetNotesAsync(
                    idNumber,
                    summary!.FirstName,
                    summary.LastName,
                    summary.DateOfBirth?.ToString("yyyy-MM-dd"),
                    timeout.Token).ConfigureAwait(true);
                // cloudReached stays false on a failed result, a timeout or an exception.
                // RenderMergedNotes uses it to tell a cloud outage apart from a genuine "no
                // notes".
                cloudReached = result.Success;
                if (result.Success) cloudNotes = result.Notes;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (OperationCanceledException)
            {
                // Cloud lookup timed out: degrade to whatever local notes we have.
                _logger.LogDebug("Gallery detail cloud notes lookup timed out for session {SessionId}",
                    summary?.SessionId);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Gallery detail notes fetch threw");
            }
        }

        RenderMergedNotes(localNotes, cloudNotes, cloudReached, idNumber);
    }

    private static UserAnnotationKey? TryComputeAnnotationKey(SessionSummary? summary)
    {
        if (summary is null) return null;
        try
        {
            return UserAnnotationKey.FromIdentity(
                summary.IdNumber,
                summary.FirstName,
                summary.LastName,
                summary.DateOfBirth);
        }
        catch
        {
            return null;
        }
    }

    private void RenderMergedNotes(
        IReadOnlyList<UserNoteEntry> localNotes,
        IReadOnlyList<PortalNote> cloudNotes,
        bool cloudReached,
        string? idNumber)
    {
        var merged = NoteMerge.Merge(localNotes, cloudNotes);
        // With no merged notes, the status reflects the first cause that applies: nothing to query
        // at all, then no cloud service, then a cloud that was not reached. Only a reached cloud
        // with an empty result reports "No notes for this visitor."
        if (merged.Count == 0)
        {
            if (string.IsNullOrWhiteSpace(idNumber) && _annotations is null)
            {
                SetNotesText("(no notes available for this session)");
            }
            else if (_cloudPortal is null)
            {
                SetNotesText("(cloud portal service unavailable)");
            }
            else if (!cloudReached)
            {
                // Nothing local and the cloud failed: never render a cloud outage as a
                // confident "no notes".
                SetNotesText("No notes available (cloud unreachable).");
            }
            else
            {
                SetNotesText("No notes for this visitor.");
            }

            return;
        }

        // One line per note, in the merge's order, stamped with its local date.
        var lines = new string[merged.Count];
        for (var i = 0; i < merged.Count; i++)
        {
            var note = merged[i];
            // Each note becomes one line: its UTC timestamp converted to a local "yyyy-MM-dd"
            // date, an em dash, then the text.
            lines[i] = $"{note.TimestampUtc.ToLocalTime():yyyy-MM-dd} — {note.Text}";
        }

        SetNotesText(string.Join(Environment.NewLine, lines));
    }

    private async Task OnOpenProfileClickedAsync()
    {
        if (_profileOpener is null || _summary is null) return;

        // A gallery session's idNumber may legitimately be null/empty when the OCR pass
        // failed to read a license — short-circuit rather than sending a broken lookup key.
        if (string.IsNullOrWhiteSpace(_summary.IdNumber))
        {
            // The notes label doubles as the status line, so this message replaces any notes
            // already shown.
            SetNotesText("No ID number — cannot resolve profile.");
            return;
        }

        // Re-entry guard. Disable the Open Profile button while the shell's
        // launch flow is mid-await; re-enabled in the finally block regardless of outcome.
        // Routes through SetButtonEnabled so the WinForms marshal is safe off the UI thread.
        SetButtonEnabled(_openProfileButton, false);
        try
        {
            var displayName = BuildDisplayName(_summary);
            var result = await _profileOpener
                .OpenAsync(_summary.IdNumber, string.IsNullOrEmpty(displayName) ? null : displayName, CancellationToken.None)
                .ConfigureAwait(true);
            var message = result.Outcome switch
            {
                PortalOpenOutcome.OpenedAutoLogin => "Opened cloud profile in your browser.",
                PortalOpenOutcome.OpenedDashboardFallback => "Opened cloud profile page in your browser.",
                PortalOpenOutcome.OpenedTenantRootFallback => "Auto-login unavailable — opened tenant portal root.",
                PortalOpenOutcome.PinCancelled => "Cancelled.",
                PortalOpenOutcome.PinRejected => "Invalid PIN.",
                _ => "Couldn't open cloud profile.",
            };
            SetNotesText(message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Gallery detail Open Profile threw");
            SetNotesText("Profile launch failed.");
        }
        finally
        {
            // Always re-enabled, including after an exception. The button could only be clicked if
            // it was enabled to begin with.
            SetButtonEnabled(_openProfileButton, true);
        }
    }

    private bool HasUsableIdNumber()
    {
        var id = _summary?.IdNumber;
        // "N/A" and "Unknown" are rejected in any casing, because they are placeholders rather
        // than real ID numbers.
        return !string.IsNullOrWhiteSpace(id) && !id.Equals("N/A", StringComparison.OrdinalIgnoreCase) && !id.Equals("Unknown", StringComparison.OrdinalIgnoreCase);
    }

    private bool HasAnyIdentity()
    {
        if (_summary is null) return false;
        return HasUsableIdNumber() || !string.IsNullOrWhiteSpace(_summary.FirstName) || !string.IsNullOrWhiteSpace(_summary.LastName);
    }

    private static string BuildDisplayName(SessionSummary? summary)
    {
        if (summary is null) return "Unknown";
        var first = (summary.FirstName ?? string.Empty).Trim();
        var last = (summary.LastName ?? string.Empty).Trim();
        // For example, first " Ana " with a null last name gives "Ana". If both are blank, the
        // result is "Unknown", never an empty string.
        var composed = (first + " " + last).Trim();
        if (!string.IsNullOrEmpty(composed)) return composed;
        return "Unknown";
    }

    private static string ComputeAge(DateOnly? dob)
    {
        if (dob is null) return "N/A";
        var today = DateOnly.FromDateTime(DateTime.Today);
        var age = today.Year - dob.Value.Year;
        // One year is subtracted when this year's birthday has not arrived yet. For example, a
        // year difference of 25 with the birthday one day away gives 24. A Feb 29 birth counts the
        // new year from Mar 1 in non-leap years.
        if (dob.Value > today.AddYears(-age)) age--;
        // A future date of birth (negative age) or an age above 120 shows "N/A" instead of a
        // number.
        return age is >= 0 and <= 120 ? age.ToString(CultureInfo.InvariantCulture) : "N/A";
    }

    private void SetNotesText(string text)
    {
        if (_notesLabel.IsDisposed) return;
        // The open-profile flow may resume off the UI thread. The text is then queued onto the
        // label's thread and re-checked for disposal when the delegate runs.
        if (_notesLabel.InvokeRequired)
        {
            try { _notesLabel.BeginInvoke(new Action(() => { if (!_notesLabel.IsDisposed) _notesLabel.Text = text; })); }
            catch (ObjectDisposedException) { /* control wound down */ }
            catch (InvalidOperationException) { /* handle gone */ }
            return;
        }

        _notesLabel.Text = text;
    }

    private static void SetButtonEnabled(Button button, bool enabled)
    {
        if (button.IsDisposed) return;
        if (button.InvokeRequired)
        {
            try { button.BeginInvoke(new Action(() => { if (!button.IsDisposed) button.Enabled = enabled; })); }
            catch (ObjectDisposedException) { /* control wound down */ }
            catch (InvalidOperationException) { /* handle gone */ }
            return;
        }

        button.Enabled = enabled;
    }

    // IOverlayDismissible ---------------------------------------------------

    bool IOverlayDismissible.AllowBackdropDismiss => true;

    void IOverlayDismissible.CancelPendingResult()
    {
        // Dismissal cancels only the notes load. The overlay itself is released later by Dispose.
        try { _notesCts?.Cancel(); }
        catch (ObjectDisposedException) { /* CTS already gone with the modal */ }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancel comes before Dispose so an in-flight notes load sees the overlay token as
            // cancelled and returns without rendering. The field is set to null so a later
            // CancelPendingResult is a no-op.
            try { _notesCts?.Cancel(); }
            catch (ObjectDisposedException) { /* CTS already gone with the modal */ }
            _notesCts?.Dispose();
            _notesCts = null;

            if (_profileImageCache is not null)
            {
                // Removing the handler stops the cache from invoking a disposed overlay.
                // OnProfileImageReady still checks IsDisposed for events already in flight.
                try { _profileImageCache.ProfileImageReady -= OnProfileImageReady; }
                catch (Exception ex)
                {
                    // A misbehaving cache implementation shouldn't tank the modal's Dispose.
                    _logger.LogDebug(ex, "Gallery detail image cache unsubscribe threw");
                }
            }

            _photos.Dispose();
        }

        base.Dispose(disposing);
    }
}
