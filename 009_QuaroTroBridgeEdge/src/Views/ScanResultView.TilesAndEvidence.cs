using System.IO;
using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.Occupancy;
using QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;
using QuaroTro.Bridge.Edge.Core.Decision;
using static QuaroTro.Bridge.Edge.Core.Decision.DisplayFormatters;
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Views;

/// <summary>
/// Image tiles, reference (prior-visit) imagery, the evidence list, the underage flash and the
/// occupancy recount: the helpers the other parts of the view call.
/// </summary>
public sealed partial class ScanResultView
{
    private const string TurnAroundReminderText = "Ask the visitor to turn the ID card over";

    private PictureBox CreateTile(string caption, out Panel container) => CreateTile(caption, out container, out _);

    /// <summary>A captioned picture tile in its own container panel.</summary>
    private PictureBox CreateTile(string caption, out Panel container, out Label captionLabel)
    {
        container = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(6),
            Padding = new Padding(4),
            BackColor = _theme.Colors.Background,
        };
        var picture = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = _theme.Colors.Background,
        };
        captionLabel = new Label
        {
            Text = caption,
            Dock = DockStyle.Bottom,
            Height = 22,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(_theme.FontFamily, _theme.FontSizeSmall),
            ForeColor = _theme.Colors.TextSecondary,
            BackColor = _theme.Colors.Background,
        };
        container.Controls.Add(picture);
        container.Controls.Add(captionLabel);
        return picture;
    }

    /// <summary>Shows the JPEG on the tile (null or undecodable bytes clear it); the previous image is disposed.</summary>
    private void SetTileImage(PictureBox tile, byte[]? bytes)
    {
        Image? image = null;
        if (bytes is { Length: > 0 })
        {
            try
            {
                using var stream = new MemoryStream(bytes, writable: false);
                using var decoded = Image.FromStream(stream);
                image = new Bitmap(decoded);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Scan result tile image could not be decoded");
            }
        }
        var previous = tile.Image;
        tile.Image = image;
        previous?.Dispose();
    }

    /// <summary>This scan's own portrait; an empty tile shows the empty-state text instead.</summary>
    private void SetProfileTileImage(byte[]? bytes)
    {
        SetTileImage(_profileTile, bytes);
        _scanProfileImagePainted = _profileTile.Image is not null;
        _profileEmptyState.Text = ProfileEmptyStateText;
        _profileEmptyState.Visible = _profileTile.Image is null;
    }

    /// <summary>The ID card row collapses to zero height when it has nothing to show.</summary>
    private void SetIdCardRowVisible(bool visible)
    {
        var style = _imageGrid.RowStyles[IdCardRowIndex];
        style.SizeType = visible ? SizeType.Percent : SizeType.Absolute;
        style.Height = visible ? IdCardRowPercent : 0f;
    }

    /// <summary>The LAST WEBCAM strip under the grid; a promoted tile lives in the card row instead.</summary>
    private void SetLastWebcamVisible(bool visible)
    {
        var show = visible && !_lastWebcamPromoted;
        _lastWebcamStrip.Height = show ? Math.Max(120, _imagesPanel.Height / 3) : 0;
        _lastWebcamStrip.Visible = show;
        if (_lastWebcamPromoted) _lastWebcamContainer.Visible = visible;
    }

    /// <summary>
    /// BioSelfie scans have no card back: the LAST WEBCAM tile takes the card row's right cell.
    /// Other scans keep it in its strip.
    /// </summary>
    private void PromoteLastWebcam(bool promote)
    {
        _lastWebcamPromoted = promote;
        if (promote && _lastWebcamContainer.Parent != _cardRowRightHost)
        {
            _lastWebcamStrip.Controls.Remove(_lastWebcamContainer);
            _cardRowRightHost.Controls.Add(_lastWebcamContainer);
            _lastWebcamContainer.BringToFront();
        }
        else if (!promote && _lastWebcamContainer.Parent != _lastWebcamStrip)
        {
            _cardRowRightHost.Controls.Remove(_lastWebcamContainer);
            _lastWebcamStrip.Controls.Add(_lastWebcamContainer, 0, 0);
            _lastWebcamContainer.Visible = true;
        }
    }

    /// <summary>
    /// Prior-visit imagery: a face crop fills the profile tile unless this scan painted its own
    /// portrait; a webcam fills the LAST WEBCAM tile with its capture date.
    /// </summary>
    private void ApplyReferenceImage(ProfileImageKind kind, byte[] bytes, DateTimeOffset? capturedAt)
    {
        if (bytes is not { Length: > 0 }) return;
        if (kind is ProfileImageKind.FaceCrop)
        {
            if (_scanProfileImagePainted || _session?.FaceResult?.CroppedJpeg is { Length: > 0 }) return;
            _referenceFaceBytes = bytes;
            SetTileImage(_profileTile, bytes);
            _profileEmptyState.Visible = _profileTile.Image is null;
            _profileCaptionLabel.Text = ProfileTileReferenceCaption;
            return;
        }
        if (kind != ProfileImageKind.Webcam) return;
        _referenceWebcamBytes = bytes;
        SetTileImage(_lastWebcamTile, bytes);
        _lastWebcamCaptionLabel.Text = capturedAt is { } at
            ? $"{LastWebcamTileReferenceCaption} · {at.ToLocalTime():MM/dd/yyyy}"
            : LastWebcamTileReferenceCaption;
        SetLastWebcamVisible(_lastWebcamTile.Image is not null);
        if (_lastWebcamPromoted) SetIdCardRowVisible(true);
    }

    private void PromotePriorVisitLabel(bool isPriorVisit)
        => _profileCaptionLabel.Text = isPriorVisit ? ProfileTileReferenceCaption : ProfileTileCaption;

    /// <summary>With no card face to compare, the empty profile tile asks for the card's other side.</summary>
    private void ArmTurnAroundReminder()
    {
        if (_profileTile.Image is not null) return;
        _profileEmptyState.Text = TurnAroundReminderText;
        _profileEmptyState.Visible = true;
        _profileEmptyState.BringToFront();
    }

    private void EnsureReferenceImageHandler()
    {
        if (_referenceImageHandlerWired || _profileImageCache is null) return;
        _profileImageCache.ProfileImageReady += OnReferenceImageReady;
        _referenceImageHandlerWired = true;
    }

    /// <summary>A fetched profile image lands on the tiles only while its profile is still bound to the shown session.</summary>
    private void OnReferenceImageReady(object? sender, ProfileImageReadyEventArgs e)
    {
        if (_referenceProfileId != e.ProfileId) return;
        var boundSession = _referenceBoundSessionId;
        RunOnUi(boundSession, () =>
        {
            if (_referenceProfileId != e.ProfileId) return;
            if (e.Kind is ProfileImageKind.FaceCrop)
            {
                BeginPriorVisitPortrait(e.Bytes);
            }
            else
            {
                ApplyReferenceImage(e.Kind, e.Bytes, e.CapturedAtUtc);
            }
        });
    }

    private byte[]? SafeGetOrFetch(long profileId, ProfileImageKind kind, string? excludeSessionId)
    {
        try
        {
            return _profileImageCache?.GetOrFetch(profileId, kind, excludeSessionId);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Profile image cache read failed for {Kind}", kind);
            return null;
        }
    }

    /// <summary>
    /// The cache keeps no capture time for what it already holds; the time arrives only with
    /// <see cref="ProfileImageCache.ProfileImageReady"/>.
    /// </summary>
    private static DateTimeOffset? TrySafeGetCapturedAt(long profileId, ProfileImageKind kind, string? excludeSessionId) => null;

    /// <summary>Gates a prior-visit portrait, then shows the accepted crop.</summary>
    private void BeginPriorVisitPortrait(byte[] faceBytes)
    {
        var sessionId = _session?.SessionId;
        CancelAndClear(ref _portraitGateCts);
        _portraitGateCts = new CancellationTokenSource();
        var ct = _portraitGateCts.Token;
        _portraitGateTask = Task.Run(async () =>
        {
            var decision = await GatePortraitAsync(faceBytes, _remoteCardBytes, ct).ConfigureAwait(false);
            if (decision.Accepted)
            {
                var portrait = decision.Portrait!;
                RunOnUi(sessionId, () => ApplyReferenceImage(ProfileImageKind.FaceCrop, portrait, capturedAt: null));
            }
        }, ct);
    }

    /// <summary>Without a gate every candidate is shown as it is; a failing gate rejects it.</summary>
    private async Task<PortraitCandidateResult> GatePortraitAsync(byte[] candidate, byte[]? knownCardBytes, CancellationToken ct)
    {
        if (_portraitGate is null) return new PortraitCandidateResult(PortraitCandidateDecision.AcceptAsIs, candidate);
        try
        {
            return await _portraitGate.EvaluateAsync(candidate, knownCardBytes, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Portrait gate failed; candidate rejected");
            return PortraitCandidateResult.Rejected;
        }
    }

    private void ApplyLocalPriorImages(RemoteLocalPriorImageLookup.PriorImages prior, ScanSession session, bool needProfile, bool needWebcam)
    {
        if (!string.Equals(_session?.SessionId, session.SessionId, StringComparison.Ordinal)) return;
        if (needProfile)
        {
            var face = prior.FaceCropJpeg is { Length: > 0 } ? prior.FaceCropJpeg : prior.WebcamJpeg;
            if (face is { Length: > 0 }) ApplyReferenceImage(ProfileImageKind.FaceCrop, face, null);
        }
        if (needWebcam && prior.WebcamJpeg is { Length: > 0 } webcam)
        {
            ApplyReferenceImage(ProfileImageKind.Webcam, webcam, prior.WebcamCapturedAtUtc);
        }
    }

    /// <summary>Finds the person's profile (local store, then cloud) and asks the cache for their last webcam.</summary>
    private async Task ResolvePreviousVisitWebcamAsync(string sessionId, string idNumber, CancellationToken ct)
    {
        try
        {
            long? profileId = null;
            if (_profileStore is not null)
            {
                var local = await _profileStore.GetByPreferredIdNumberAsync(idNumber, ct).ConfigureAwait(false);
                profileId = local?.ProfileId;
            }
            if (profileId is not > 0 && _profileLookup is not null)
            {
                var found = await _profileLookup.FindProfileAsync(idNumber, ct).ConfigureAwait(false);
                if (found.Success && long.TryParse(found.ProfileId, out var remote) && remote > 0) profileId = remote;
            }
            if (profileId is not > 0 || ct.IsCancellationRequested) return;
            var id = profileId.Value;
            RunOnUi(sessionId, () =>
            {
                _referenceProfileId = id;
                _referenceBoundSessionId = sessionId;
                EnsureReferenceImageHandler();
                var webcam = SafeGetOrFetch(id, ProfileImageKind.Webcam, sessionId);
                if (webcam is { Length: > 0 }) ApplyReferenceImage(ProfileImageKind.Webcam, webcam, null);
            });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Previous-visit webcam lookup failed for {SessionId}", sessionId);
        }
    }

    /// <summary>The webcam JPEG a prior session on this station saved, or null.</summary>
    private byte[]? TryReadPriorSessionWebcam(string basePath, string priorSessionId)
    {
        try
        {
            foreach (var folder in Directory.EnumerateDirectories(basePath, priorSessionId, SearchOption.AllDirectories))
            {
                foreach (var name in SessionPhotoFallbacks.WebcamPhotoCandidates)
                {
                    var path = Path.Combine(folder, name);
                    if (File.Exists(path)) return _sessionStore.ReadBytes(path);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Prior session webcam unreadable for {SessionId}", priorSessionId);
        }
        return null;
    }

    /// <summary>Marshals to the UI thread and runs only while <paramref name="sessionId"/> is still the shown session.</summary>
    private void RunOnUi(string? sessionId, Action action)
    {
        void Guarded()
        {
            if (IsDisposed || !string.Equals(_session?.SessionId, sessionId, StringComparison.Ordinal)) return;
            action();
        }

        if (IsDisposed) return;
        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(Guarded));
            }
            catch (InvalidOperationException)
            {
            }
        }
        else
        {
            Guarded();
        }
    }

    /// <summary>The verdict's reasons in words, and the fraud score when document fraud analysis is on.</summary>
    private void PopulateEvidence(DecisionOutcome decision, ScanSession session)
    {
        _reasonsList.BeginUpdate();
        _reasonsList.Items.Clear();
        foreach (var reason in decision.Reasons) _reasonsList.Items.Add(FormatReason(reason));
        if (decision.Reasons.Count == 0) _reasonsList.Items.Add("No review reasons");
        _reasonsList.EndUpdate();

        var showScore = session.FraudScore is not null && SafeLoadSettings().OcrVisualEnabled;
        _fraudScoreLabel.Visible = showScore;
        _fraudScoreLabel.Text = showScore ? $"Fraud score: {session.FraudScore:0.00}" : string.Empty;
    }

    /// <summary>An underage deny flashes the verdict banner unless motion is reduced; any other verdict stops it.</summary>
    private void ConfigureFlashAnimation(DecisionOutcome decision)
    {
        _flashTimer.Stop();
        _flashState = false;
        _verdictBanner.BackColor = _flashFromColor;
        if (ShouldFlashVerdict(decision) && !_uiOptions.ReduceMotion) _flashTimer.Start();
    }

    private void OnFlashTick(object? sender, EventArgs e)
    {
        _flashState = !_flashState;
        _verdictBanner.BackColor = _flashState ? DrawingHelper.BlendOverlay(_flashFromColor, Color.White, 0.45f) : _flashFromColor;
    }

    /// <summary>Counts the person in again at the venue (the operator confirmed a repeat scan as a new entry).</summary>
    private async Task AdjustOccupancyStaffAsync(ScanSession session, string reason)
    {
        if (_occupancyClient is null) return;
        try
        {
            var result = await _occupancyClient.AdjustAsync(
                    new VenueOccupancyAdjustRequest(Delta: 1, Reason: reason, Source: "bridge_staff", ScanId: session.SessionId),
                    CancellationToken.None)
                .ConfigureAwait(true);
            if (result.Snapshot is not null) _occupancyState?.Apply(result.Snapshot);
            else if (!result.Success) _logger.LogWarning("Occupancy adjust failed: {Error}", result.ErrorMessage ?? result.ErrorCode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Occupancy adjust threw for {SessionId}", session.SessionId);
        }
    }
}
