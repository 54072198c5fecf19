using System.Drawing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.UserAnnotations;
using QuaroTro.Bridge.Edge.Controls;
using System.Globalization;
using QuaroTro.Bridge.Edge.Core.VisitHistory;

namespace QuaroTro.Bridge.Edge.Views;

/// <summary>
/// Result panel shown inside the shell after a scan, filling the area below
/// the primary header the shell’s title-band chrome already owns — the
/// document title, the record outcome and the elapsed time — together with
/// two-face ID-card tiles and Flags/Notes placeholders, with Back to return to
/// the prompt. The factual/advisory warning banner is raised separately
/// (<see cref="ScanWarningDialogHost"/>) so it is never merged into the
/// approve/deny integrity advice.
/// </summary>
public sealed partial class ScanResultView : UserControl, IContextualActions
{
    /// <summary>
    /// One line per visit in the form "yyyy-MM-dd HH:mm  ·  verdict  ·  family", with no trailing
    /// newline. Invariant culture keeps the digits and separators fixed whatever the kiosk locale
    /// is. An empty list gives an empty string, not "—".
    /// </summary>
    internal static string BuildRecentVisitsText(IReadOnlyList<RecentVisitEntry> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        if (rows.Count == 0)
            return string.Empty;

        var builder = new System.Text.StringBuilder();
        for (var i = 0; i < rows.Count; i++)
        {
            if (i > 0)
                builder.Append('\n');

            var entry = rows[i];
            builder.Append(entry.ScanTimeLocal.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
            builder.Append("  ·  ");
            builder.Append(string.IsNullOrWhiteSpace(entry.Verdict) ? "—" : entry.Verdict);
            builder.Append("  ·  ");
            builder.Append(string.IsNullOrWhiteSpace(entry.ScannerFamily) ? "—" : entry.ScannerFamily);
        }

        return builder.ToString();
    }

    private void PopulateAnnotations(ScanSession session)
    {
        // This check runs before the cancel below. When it returns true, the existing token source
        // and bound session id stay as they are.
        if (LookupAlreadyDispatchedForSession(_annotationsCts, _annotationsBoundSessionId, session.SessionId))
            return;

        // Cancel any previous query that hadn’t completed before the new
        // session arrived (race scenario on a fast scan-fail loop).
        _annotationsCts?.Cancel();
        _annotationsCts?.Dispose();
        _annotationsCts = null;
        // Bound before the query starts. Every later stage compares its own session id against
        // this field and drops its result on a mismatch.
        _annotationsBoundSessionId = session.SessionId;

        // Hide while the query is in flight, so this prevents a one-frame
        // flash of the previously rendered session’s header.
        _flagsPanel.Visible = false;
        _flagsBodyLabel.Text = string.Empty;
        _userNotesPanel.Visible = false;
        _userNotesBodyLabel.Text = string.Empty;

        // In all three early exits only cloud flags can appear. The Notes panel stays hidden.
        if (_annotations is null)
        {
            // No annotation store wired (isolated tests / annotations off): still
            // mirror the cloud’s merged flags so capture-time warnings survive.
            TryShowCloudFlagsOnly(session);
            return;
        }

        var identity = session.BarcodeData;
        if (identity is null)
        {
            TryShowCloudFlagsOnly(session);
            return;
        }

        // Quick guard against blank IDs (e.g. microscan grade-C/U barcodes
        // emit empty text in places). No identity → no lookup → no row.
        var key = UserAnnotationKey.FromIdentity(
            identity.IdNumber,
            identity.FirstName,
            identity.LastName,
            identity.DateOfBirth);
        if (key is null)
        {
            TryShowCloudFlagsOnly(session);
            return;
        }

        _annotationsCts = new CancellationTokenSource();
        // The task is discarded. RefreshAnnotationsAsync catches its own read failures and
        // cancellation.
        _ = RefreshAnnotationsAsync(session, identity, _annotationsCts.Token);
    }

    private void TryShowCloudFlagsOnly(ScanSession session)
    {
        // Null or whitespace-only cloud text leaves the Flags panel hidden.
        if (string.IsNullOrWhiteSpace(session.CloudFlagsText))
            return;

        _flagsBodyLabel.Text = session.CloudFlagsText;
        _flagsPanel.Visible = true;
    }

    private async Task RefreshAnnotationsAsync(ScanSession session, ExtractedBarcodeData identity, CancellationToken ct)
    {
        var sessionId = session.SessionId;
        string flagsBody = string.Empty;
        string notesBody = string.Empty;
        // Linked to ct, so this token fires on user cancel and on the timeout. The catch filters
        // below tell the two apart by checking ct alone.
        var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        IReadOnlyList<UserFlagEntry> flags;
        string? errorState;
        try
        {
            // One 250 ms budget covers the flags and notes reads together, because both run at
            // once on the same token.
            budget.CancelAfter(TimeSpan.FromMilliseconds(250));
            errorState = null;
            IReadOnlyList<UserNoteEntry> localNotes;
            try
            {
                var flagsTask = _annotations!.GetFlagsForIdentityAsync(
                    identity.IdNumber,
                    identity.FirstName,
                    identity.LastName,
                    identity.DateOfBirth,
                    budget.Token);
                var notesTask = _annotations.GetNotesForIdentityAsync(
                    identity.IdNumber,
                    identity.FirstName,
                    identity.LastName,
                    identity.DateOfBirth,
                    budget.Token);
                // WhenAll rethrows the first fault from either read. Both tasks are already
                // finished when they are awaited again, so those awaits only pull out the results.
                await Task.WhenAll(flagsTask, notesTask).ConfigureAwait(false);
                flags = await flagsTask.ConfigureAwait(false);
                localNotes = await notesTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // User navigated away — drop silently.
                return;
            }
            catch (OperationCanceledException)
            {
                errorState = "Unavailable (timed out)";
                flags = Array.Empty<UserFlagEntry>();
                localNotes = Array.Empty<UserNoteEntry>();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Annotations read failed; surfacing 'unavailable' row");
                errorState = "Unavailable";
                flags = Array.Empty<UserFlagEntry>();
                localNotes = Array.Empty<UserNoteEntry>();
            }

            // The cloud merge gets ct, not budget, so it has its own 200 ms window. It runs even
            // when the local read failed or timed out.
            var notes = await MergeCloudNotesAsync(session, localNotes, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // Discard the result if the user advanced to a new session before
            // the query returned — stops a stale flag from the previous
            // visitor lighting up the current visitor’s record.
            if (!string.Equals(_annotationsBoundSessionId, sessionId, StringComparison.Ordinal))
            {
                return;
            }

            flagsBody = errorState
                ?? (flags.Count == 0 ? "—" : BuildFlagsText(flags));
            // Cloud-only warnings merge into Flags when the local store returns
            // no rows.
            if (flagsBody == "—"
                && !string.IsNullOrWhiteSpace(session.CloudFlagsText))
            {
                flagsBody = session.CloudFlagsText;
            }

            // errorState wins over any notes. After a local timeout or failure the Notes row shows
            // the error text even if the cloud merge returned rows.
            notesBody = errorState
                ?? (notes.Count == 0 ? "—" : BuildNotesText(notes));
            if (IsHandleCreated && InvokeRequired)
            {
                BeginInvoke(new Action(renderAnnotations));
                return;
            }

            renderAnnotations();
        }
        finally
        {
            // The render callback reads only ct and the captured strings, never budget. Disposing
            // budget before a queued render has run is therefore fine.
            budget?.Dispose();
        }

        void renderAnnotations()
        {
            // The BeginInvoke callback runs later on the UI thread. A newer session may have been
            // bound in between, so the session check is repeated here.
            if (ct.IsCancellationRequested
                || !string.Equals(_annotationsBoundSessionId, sessionId, StringComparison.Ordinal))
                return;

            _flagsBodyLabel.Text = flagsBody;
            _flagsPanel.Visible = true;
            _userNotesBodyLabel.Text = notesBody;
            _userNotesPanel.Visible = true;
        }
    }

    /// <summary>
    /// Merges the cloud’s notes for this identity into the local rows.
    /// Soft-fails on every layer; a dead cloud must never delay the local
    /// sticky-notes strip.
    /// </summary>
    private async Task<IReadOnlyList<UserNoteEntry>> MergeCloudNotesAsync(
        ScanSession session,
        IReadOnlyList<UserNoteEntry> localNotes,
        CancellationToken ct)
    {
        if (_cloudPortal is null)
            return localNotes;

        var identity = session.BarcodeData;
        if (identity is null || string.IsNullOrWhiteSpace(identity.IdNumber))
            return localNotes;

        NotesResult? cloudResult = null;
        try
        {
            // Linked to ct, so user cancel also ends the cloud call. Both cases land in the
            // OperationCanceledException catch and return the local rows, and the caller then
            // checks ct itself.
            using var cloudCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cloudCts.CancelAfter(TimeSpan.FromMilliseconds(200));

            cloudResult = await _cloudPortal.GetNotesAsync(
                identity.IdNumber,
                identity.FirstName,
                identity.LastName,
                identity.DateOfBirth is { } dob
                    ? dob.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : null,
                cloudCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug(
                "Cloud notes merge skipped (soft timeout) for session {SessionId}",
                session.SessionId);
            return localNotes;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Cloud notes merge threw for session {SessionId}",
                session.SessionId);
            return localNotes;
        }

        // A failed, null or empty cloud result returns the local list unchanged.
        if (cloudResult is null || !cloudResult.Success || cloudResult.Notes.Count == 0)
            return localNotes;

        return NoteMerge.Merge(localNotes, cloudResult.Notes);
    }

    internal static string BuildFlagsText(IReadOnlyList<UserFlagEntry> flags)
    {
        ArgumentNullException.ThrowIfNull(flags);

        if (flags.Count == 0)
            return string.Empty;

        var builder = new System.Text.StringBuilder();
        for (var i = 0; i < flags.Count; i++)
        {
            if (i > 0)
                builder.Append('\n');

            var entry = flags[i];
            // Converted to kiosk local time first, so the shown date follows the local day
            // boundary. Only the date part is printed.
            builder.Append(entry.TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            builder.Append("  ·  ");
            // A blank flag type prints "—". The description is appended only when non-blank, so a
            // line has either two fields or three.
            builder.Append(string.IsNullOrWhiteSpace(entry.FlagType) ? "—" : entry.FlagType.ToUpperInvariant());

            if (!string.IsNullOrWhiteSpace(entry.Description))
            {
                builder.Append("  ·  ");
                builder.Append(entry.Description);
            }
        }

        return builder.ToString();
    }

    internal static string BuildNotesText(IReadOnlyList<UserNoteEntry> notes)
    {
        ArgumentNullException.ThrowIfNull(notes);

        if (notes.Count == 0)
            return string.Empty;

        var builder = new System.Text.StringBuilder();
        for (var i = 0; i < notes.Count; i++)
        {
            if (i > 0)
                builder.Append('\n');

            var entry = notes[i];
            // Same layout as flags minus the type. A blank note text prints "—".
            builder.Append(entry.TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            builder.Append("  ·  ");
            builder.Append(string.IsNullOrWhiteSpace(entry.Text) ? "—" : entry.Text);
        }

        return builder.ToString();
    }

    private void PopulateImages(ScanSession session)
    {
        // All reference state is reset before any tile is set, so bytes or a bound profile from
        // the previous session never carry into this one.
        _referenceProfileId = null;
        _referenceBoundSessionId = null;
        _referenceFaceBytes = null;
        _referenceWebcamBytes = null;
        _scanProfileImagePainted = false;
        _remoteCardBytes = null;
        CancelAndClear(ref _portraitGateCts);
        _portraitGateTask = null;
        // Local tiles are always captures of this session, never a prior
        // visit, so reset the prior-visit instrument captions.
        _profileCaptionLabel.Text = ProfileTileCaption;
        _webcamCaptionLabel.Text = WebcamTileCaption;
        _lastWebcamCaptionLabel.Text = LastWebcamTileCaption;
        SetTileImage(_lastWebcamTile, null);
        SetTileImage(_remoteCardTile, null);
        // Only BioSelfie promotes the Last-webcam tile. The tile stays hidden here until reference
        // imagery arrives.
        PromoteLastWebcam(session.ScannerFamily == ScannerFamily.BioSelfie);
        SetLastWebcamVisible(false);

        // The Profile tile shows this session’s face crop. BioSelfie without
        // a face crop falls back to the self-portrait webcam.
        if (session.ScannerFamily == ScannerFamily.BioSelfie
            && session.FaceResult?.CroppedJpeg is not { Length: > 0 })
        {
            SetProfileTileImage(session.WebcamImage);
            // The caption switches to the webcam caption only when webcam bytes actually exist.
            // Otherwise the tile is empty and keeps the profile caption.
            if (session.WebcamImage is { Length: > 0 })
                _profileCaptionLabel.Text = WebcamTileCaption;
        }
        else
        {
            SetProfileTileImage(session.FaceResult?.CroppedJpeg);
        }

        SetTileImage(_webcamTile, session.WebcamImage);

        // Fall back to the IR image when VIS has no capture so both ID tiles can show.
        byte[]? imFront = session.Captured?.VisFrontImage;
        // `??=` replaces only a null VIS image. An empty VIS array is kept as it is and does not
        // fall back to the IR capture.
        imFront ??= session.Captured?.IrFrontImage;
        byte[]? imBack = session.Captured?.VisBackImage;
        imBack ??= session.Captured?.IrBackImage;
        ApplyIdCardTiles(imFront, imBack);
    }

    private void ApplyIdCardTiles(byte[]? frontCard, byte[]? backCard)
    {
        // Re-posts itself to the UI thread, because tile images must be set there.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => ApplyIdCardTiles(frontCard, backCard)));
            return;
        }

        // Full card images fill the ID tiles; the row itself stays hidden
        // when none of them captured anything (e.g. passport with no VIS).
        SetTileImage(_idFrontTile, frontCard);
        SetTileImage(_backTile, backCard);
        // Any one of four sources shows the row. The last-webcam tile counts only while promoted.
        // When called from PopulateImages, the remote card tile has just been cleared.
        SetIdCardRowVisible(_idFrontTile.Image is not null || _backTile.Image is not null
            || _remoteCardTile.Image is not null
            || (_lastWebcamPromoted && _lastWebcamTile.Image is not null));
    }

    /// <summary>
    /// Binds reference imagery for a recognised profile on the result panel.
    /// No-op unless the profile image cache is wired. The Profile tile shows
    /// the prior-visit portrait only when <see cref="_session"/> has no current
    /// face; the Webcam tile shows the most recent prior-visit webcam.
    /// <paramref name="currentSessionId"/> is excluded from the webcam fetch
    /// (unless the cloud stamped its own source session) so the in-flight
    /// session row doesn’t collapse both tiles to the same bytes.
    /// </summary>
    public void ShowReferenceImages(long profileId, string? currentSessionId = null)
    {
        // Returns before marshalling, so a missing cache never queues UI work.
        if (_profileImageCache is null)
            return;

        if (InvokeRequired)
        {
            BeginInvoke(new System.Action(() => ShowReferenceImages(profileId, currentSessionId)));
            return;
        }

        _referenceProfileId = profileId;
        // The bound session comes from _session, not from currentSessionId. The parameter only
        // feeds the webcam exclusion.
        _referenceBoundSessionId = _session?.SessionId;
        EnsureReferenceImageHandler();

        // Gate the paint on "no current-session face" so the present capture
        // is never replaced by the prior-visit portrait.
        var currentHasFace = _session?.FaceResult?.CroppedJpeg is { Length: > 0 };
        // Skipped when this scan already painted a profile image, so a scan portrait is never
        // overwritten.
        if (!currentHasFace && !_scanProfileImagePainted)
        {
            // Kick the face-crop profile image before fetching the webcam
            // row, so the visitor card appears without waiting on it.
            var faceBytes = SafeGetOrFetch(profileId, ProfileImageKind.FaceCrop, excludeSessionId: null);
            if (faceBytes is { Length: > 0 })
                BeginPriorVisitPortrait(faceBytes);
        }

        // Webcam tile shows the most recent prior-visit webcam. Excludes the
        // current session via the cloud's own pointer when it stamped one, so
        // a re-scan never collapses the two tiles to one image.
        var webcamExcludeId = ResolveWebcamExcludeSessionId(currentSessionId);

        var webcamBytes = SafeGetOrFetch(profileId, ProfileImageKind.Webcam, webcamExcludeId);
        if (webcamBytes is { Length: > 0 })
        {
            var webcamCapturedAt = TrySafeGetCapturedAt(profileId, ProfileImageKind.Webcam, webcamExcludeId);
            ApplyReferenceImage(ProfileImageKind.Webcam, webcamBytes, webcamCapturedAt);
        }
    }

    /// <summary>
    /// Exclude-session for the webcam-tile fallback fetch. The cloud's
    /// reference-images pointer wins over <paramref name="explicitExclude"/>
    /// when present — that is what keeps the two tiles distinct across days.
    /// </summary>
    private string? ResolveWebcamExcludeSessionId(string? explicitExclude)
    {
        // A cloud-stamped source session always wins, even over an explicit id passed by the
        // caller.
        if (!string.IsNullOrWhiteSpace(_session?.CloudSourceSessionId))
            return _session.CloudSourceSessionId;
        return explicitExclude;
    }

    /// <summary>
    /// Backfills cloud-only reference imagery after a remote dispatch: the
    /// ID-card back thumbnail and the prior-visit profile face crop (gated by
    /// the portrait check). Fire-and-forget; discards the result when the
    /// constable has already gone Back to the prompt.
    /// </summary>
    public void BeginRemoteReferenceImages(ScanSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Only BioSelfie sessions get the remote backfill.
        if (session.ScannerFamily != ScannerFamily.BioSelfie)
            return;

        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => BeginRemoteReferenceImages(session)));
            return;
        }

        // Bind the cloud's profile id when it stamped one, so reference-image
        // updates reach this session.
        if (session.CloudProfileId is > 0)
        {
            _referenceProfileId = session.CloudProfileId.Value;
            _referenceBoundSessionId = session.SessionId;
            EnsureReferenceImageHandler();
        }

        // The previous backfill is cancelled first, so at most one run writes the tiles.
        CancelAndClear(ref _remoteRefsCts);
        _remoteRefsCts = new CancellationTokenSource();
        _remoteRefsTask = RunRemoteReferenceImagesAsync(session, _remoteRefsCts.Token);
    }

    private async Task RunRemoteReferenceImagesAsync(ScanSession session, CancellationToken ct)
    {
        var sessionId = session.SessionId;
        // Excludes the cloud's source session when stamped, otherwise this session, so the
        // Last-webcam tile never repeats the current capture.
        var webcamExcludeId = !string.IsNullOrWhiteSpace(session.CloudSourceSessionId)
            ? session.CloudSourceSessionId!
            : sessionId;
        var usedLocalFallback = false;

        try
        {
            // Step 1: paint the ID-card back as soon as its bytes are home.
            byte[]? cardBytes = null;
            if (_scanImageClient is not null && !string.IsNullOrWhiteSpace(session.ReferenceBackImageUrl))
            {
                var result = await _scanImageClient.FetchAsync(
                    session.ReferenceBackImageUrl!,
                    null,
                    sessionId,
                    ct).ConfigureAwait(false);
                if (result.Status == ScanImageStatus.Ok && result.Bytes is { Length: > 0 } card)
                {
                    cardBytes = card;
                    RunOnUi(sessionId, () =>
                    {
                        _remoteCardBytes = card;
                        SetTileImage(_remoteCardTile, card);
                        SetIdCardRowVisible(true);
                    });
                }
            }

            // Checked between steps so a Back press stops further fetches.
            ct.ThrowIfCancellationRequested();

            // Step 2: the prior-visit portrait, painted the moment it is home.
            if (_scanImageClient is not null && !string.IsNullOrWhiteSpace(session.ReferenceProfileImageUrl))
            {
                var profileResult = await _scanImageClient.FetchAsync(
                    session.ReferenceProfileImageUrl!,
                    session.ReferenceProfileImageAvailable,
                    sessionId,
                    ct).ConfigureAwait(false);

                // The portrait is used only while this session is still current and has no face
                // crop of its own.
                if (profileResult.Status == ScanImageStatus.Ok
                    && profileResult.Bytes is { Length: > 0 } jpeg
                    && string.Equals(_session?.SessionId, sessionId, StringComparison.Ordinal)
                    && _session?.FaceResult?.CroppedJpeg is not { Length: > 0 })
                {
                    // Gate the backfilled portrait before it becomes the
                    // prior-visit reference.
                    var isPriorVisit = session.ReferenceProfileImageIsPriorVisit;
                    // cardBytes may be null here when no card back was fetched.
                    var decision = await GatePortraitAsync(jpeg, cardBytes, ct).ConfigureAwait(false);
                    if (decision.Accepted)
                    {
                        var portrait = decision.Portrait!;
                        RunOnUi(sessionId, () =>
                        {
                            ApplyReferenceImage(ProfileImageKind.FaceCrop, portrait, capturedAt: null);
                            PromotePriorVisitLabel(isPriorVisit);
                        });
                    }

                    // Depends only on the gate decision, not on Accepted. A rejected portrait that
                    // was not Gated still arms the reminder.
                    if (cardBytes is null && decision.Decision != PortraitCandidateDecision.Gated)
                    {
                        // No front-card face to warn about — keep the visitor
                        // orientation reminder on screen.
                        RunOnUi(sessionId, () => ArmTurnAroundReminder());
                    }
                }
            }

            ct.ThrowIfCancellationRequested();

            // Step 3: resolve the authoritative profile and bind its
            // reference imagery.
            if (!string.Equals(_session?.SessionId, sessionId, StringComparison.Ordinal))
                return;

            var resolved = session.CloudProfileId;
            // The cloud-stamped id is used when positive. The local store and cloud lookup run
            // only when it is missing.
            if (resolved is not > 0)
                resolved = await ResolveRemoteProfileIdAsync(session, ct).ConfigureAwait(false);

            if (resolved is > 0)
            {
                var profileId = resolved.Value;
                if (string.Equals(_session?.SessionId, sessionId, StringComparison.Ordinal))
                {
                    if (IsHandleCreated && InvokeRequired)
                        BeginInvoke(new Action(applyResolvedProfile));
                    else
                        applyResolvedProfile();
                }

                void applyResolvedProfile()
                {
                    if (!string.Equals(_session?.SessionId, sessionId, StringComparison.Ordinal))
                        return;

                    // ShowReferenceImages still prefers _session's own CloudSourceSessionId over
                    // this exclude id.
                    ShowReferenceImages(profileId, webcamExcludeId);
                }
            }

            ct.ThrowIfCancellationRequested();

            if (!string.Equals(_session?.SessionId, sessionId, StringComparison.Ordinal))
                return;

            // Runs last, so local disk images only fill what the cloud steps left empty.
            usedLocalFallback = ApplyLocalPriorImagesIfNeeded(session);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Constable went Back to the prompt.
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Remote reference-image backfill failed");
        }
        finally
        {
            // The summary is logged only while this session is still current.
            if (string.Equals(_session?.SessionId, sessionId, StringComparison.Ordinal))
            {
                _logger.LogInformation(
                    "Remote refs done {SessionId}: profile={HasProfile} lastWebcam={HasLastWebcam} localFallback={UsedLocal} cloudProfileId={HasCloudPid} cloudSourceSessionId={HasCloudSid}",
                    sessionId,
                    (_referenceFaceBytes is { Length: > 0 } || _profileTile.Image is not null),
                    (_referenceWebcamBytes is { Length: > 0 } || _lastWebcamTile.Image is not null),
                    usedLocalFallback,
                    session.CloudProfileId is > 0,
                    !string.IsNullOrWhiteSpace(session.CloudSourceSessionId));
            }
        }
    }

    /// <summary>
    /// Best-effort prior-visit imagery from this station's own Sessions columns.
    /// Only fills tiles still empty after cloud bytes settled.
    /// </summary>
    private bool ApplyLocalPriorImagesIfNeeded(ScanSession session)
    {
        // No profile image is needed when the current session already has a face crop.
        var needProfile = _referenceFaceBytes is not { Length: > 0 }
            && _session?.FaceResult?.CroppedJpeg is not { Length: > 0 };
        var needWebcam = _referenceWebcamBytes is not { Length: > 0 };
        if (!needProfile && !needWebcam)
            return false;

        var basePath = _sessionStorageOptions?.BasePath;
        var prior = RemoteLocalPriorImageLookup.Find(
            basePath,
            session.SessionId,
            session.BarcodeData,
            _logger,
            maxFolders: 200,
            store: _sessionStore);

        if (prior is null)
            return false;

        if (IsHandleCreated && InvokeRequired)
            BeginInvoke(new Action(() => ApplyLocalPriorImages(prior, session, needProfile, needWebcam)));
        else
            ApplyLocalPriorImages(prior, session, needProfile, needWebcam);

        // Counts a prior webcam image as covering the profile need as well.
        return (needProfile
            && (prior.FaceCropJpeg is { Length: > 0 } || prior.WebcamJpeg is { Length: > 0 }))
            || (needWebcam && prior.WebcamJpeg is { Length: > 0 });
    }

    /// <summary>
    /// Resolves the profile id for the scanned ID number, preferring this
    /// station's local profile store and falling back to the cloud lookup.
    /// </summary>
    private async Task<System.Nullable<long>> ResolveRemoteProfileIdAsync(ScanSession session, CancellationToken ct)
    {
        // Trimmed before the blank check, so a whitespace-only id resolves to null.
        var idNumber = session.BarcodeData?.IdNumber?.Trim();
        if (string.IsNullOrWhiteSpace(idNumber))
            return null;

        if (_profileStore is not null)
        {
            try
            {
                var local = await _profileStore.GetByPreferredIdNumberAsync(idNumber, ct).ConfigureAwait(false);
                if (local is not null)
                    return local.ProfileId;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Remote local profile resolve failed");
            }
        }

        if (_profileLookup is null)
            return null;

        try
        {
            var result = await _profileLookup.FindProfileAsync(idNumber, ct).ConfigureAwait(false);
            // The cloud id must parse as an invariant integer greater than zero. Anything else
            // yields null.
            if (result.Success
                && !string.IsNullOrWhiteSpace(result.ProfileId)
                && long.TryParse(result.ProfileId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var remoteId)
                && remoteId > 0)
            {
                return remoteId;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Remote cloud profile resolve failed");
        }

        return null;
    }

    private void PopulatePreviousVisitWebcam(ScanSession session)
    {
        if (LookupAlreadyDispatchedForSession(_previousWebcamCts, _previousWebcamBoundSessionId, session.SessionId))
            return;

        // The previous lookup is cancelled and the new session bound before the family check.
        // BioSelfie and Remote sessions still clear any earlier in-flight fetch.
        CancelAndClear(ref _previousWebcamCts);
        _previousWebcamBoundSessionId = session.SessionId;

        // Remote dispatch keeps the designed single-tile look until the
        // previous-visit face shows up (see PopulateImages).
        if (session.ScannerFamily is ScannerFamily.BioSelfie or ScannerFamily.Remote)
            return;

        // Re-scan: fill the Last-webcam tile from THIS station’s prior local
        // session immediately, before any cloud wait.
        if (ApplyLocalPriorWebcamIfAvailable(session))
        {
            _logger.LogInformation(
                "Previous-visit webcam {SessionId}: fromDisk=True",
                session.SessionId);
            return;
        }

        // Webcam tile needs the reference-images store; no wiring → skip and
        // leave the placeholder visible.
        if (_profileImageCache is null)
            return;

        var idNumber = session.BarcodeData?.IdNumber?.Trim();
        // A blank id ends here, and no cloud fetch starts.
        if (string.IsNullOrWhiteSpace(idNumber))
            return;

        // ResolvePreviousVisitWebcamAsync needs the local profile store or
        // the cloud resolver; if neither is wired the webcam slot is
        // unreachable at scan time.
        if (_profileStore is null && _profileLookup is null)
            return;

        _previousWebcamCts = new CancellationTokenSource();
        _previousWebcamTask = ResolvePreviousVisitWebcamAsync(session.SessionId, idNumber, _previousWebcamCts.Token);
    }

    /// <summary>
    /// Prefers the last-webcam bytes this station already holds
    /// (<see cref="ScanSession.DuplicatePriorSessionId"/> / disk lookup) before
    /// any cloud fetch.
    /// </summary>
    private bool ApplyLocalPriorWebcamIfAvailable(ScanSession session)
    {
        // Already holding webcam bytes counts as success without touching the disk.
        if (_referenceWebcamBytes is { Length: > 0 })
            return true;

        var basePath = _sessionStorageOptions?.BasePath;
        if (string.IsNullOrWhiteSpace(basePath))
            return false;

        var priorSessionId = session.DuplicatePriorSessionId;
        // A prior id equal to the current one is skipped, so the current capture is never shown as
        // the prior visit.
        if (!string.IsNullOrWhiteSpace(priorSessionId)
            && !string.Equals(priorSessionId, session.SessionId, StringComparison.Ordinal))
        {
            var webcam = TryReadPriorSessionWebcam(basePath, priorSessionId);
            if (webcam is { Length: > 0 })
            {
                ApplyReferenceImage(ProfileImageKind.Webcam, webcam, capturedAt: null);
                // Success is judged by the stored field, not by the bytes read.
                if (_referenceWebcamBytes is { Length: > 0 })
                    return true;
            }
        }

        // Falls through to the wider local lookup. The result reports only whether a webcam image
        // is now held.
        ApplyLocalPriorImagesIfNeeded(session);
        return _referenceWebcamBytes is { Length: > 0 };
    }
}
