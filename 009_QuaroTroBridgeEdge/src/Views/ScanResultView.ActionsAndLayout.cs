using System.Drawing;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Overlays;
using Microsoft.Extensions.Logging;
using WinFormsControl = System.Windows.Forms.Control;

namespace QuaroTro.Bridge.Edge.Views;

/// <summary>
/// ScanResult screen. Displays scan results: verdict banner with reasons,
/// profile/webcam/ID images, identity info, and the supervisor actions.
/// </summary>
public sealed partial class ScanResultView : UserControl, IContextualActions
{
    /// <summary>
    /// Tap-to-preview handler. Tag holds the tile caption. Resolves the matching byte[]
    /// from the current session and shows the full-screen ImagePreviewOverlay; closing
    /// the overlay hides it.
    /// </summary>
    private void ShowPreview(PictureBox box, string caption)
    {
        // Without a session there is nothing to preview, so the tap does nothing and no overlay is
        // pushed.
        if (_session is null) return;
        var bytes = GetBytesForTile(box);
        // A tile with no image bytes, or zero-length ones, opens nothing, so the preview never
        // shows an empty frame.
        if (bytes is null || bytes.Length == 0) return;

        // Revealing an ID image (ID Front / ID Back / Remote Card) is a just-in-time data
        // access: record an 'id_image' access row before showing.
        if (caption == "ID Front" || caption == "ID Back" || caption == RemoteCardTileCaption)
            _viewAudit?.RecordIdImageAccess(_session.SessionId,
                SessionViewSurface.EdgeScanResult, SessionViewGate.None);

        var overlay = new ImagePreviewOverlay(_theme);
        overlay.ShowImage(bytes, caption);
        // The overlay does not remove itself: its close request is routed to the navigator, which
        // owns overlay display.
        overlay.CloseRequested += (_, _) => _navigator.HideOverlay();
        _navigator.ShowOverlay(overlay);
    }

    private byte[]? GetBytesForTile(PictureBox box)
    {
        if (_session is null) return null;
        // The tile caption stored in Tag picks the image. A non-string Tag or an unknown caption
        // yields null, which ShowPreview treats as nothing to show.
        return box.Tag is not string caption ? null : caption switch
        {
            ProfileTileCaption => _session.FaceResult?.CroppedJpeg
                                  ?? _referenceFaceBytes
                                  ?? (_session.ScannerFamily == ScannerFamily.Webcam
                                      ? _session.WebcamImage
                                      : null),
            WebcamTileCaption => _session.WebcamImage,
            LastWebcamTileCaption => _referenceWebcamBytes,
            RemoteCardTileCaption => _remoteCardBytes,
            "ID Front" => _session.Captured?.VisFrontImage
                          ?? _session.Captured?.IrFrontImage,
            "ID Back" => _session.Captured?.VisBackImage
                         ?? _session.Captured?.IrBackImage,
            _ => null,
        };
    }

    private async Task OnOverrideAsync()
    {
        var decision = _session?.Decision;
        // With no session or no decision there is no verdict to override, so no PIN is requested.
        if (decision is null) return;

        // User interaction — restart the auto-return clock before the PIN overlay
        // goes on screen.
        RestartAutoReturn();

        var pinOverlay = new PinOverlay(_theme);
        _navigator.ShowOverlay(pinOverlay);

        string? pin = await pinOverlay.GetPinAsync();

        // The PIN overlay is hidden before the cancel check, so both the cancel and submit paths
        // leave the screen clear.
        _navigator.HideOverlay();

        if (pin is null) return; // Cancelled

        try
        {
            // We use the first valid one for this prototype.
            var allowedOverrideVerdicts = OverrideValidation.GetAllowedOverrideVerdicts(decision.Verdict);
            // The first entry of the allowed list is always applied; the supervisor does not
            // choose among verdicts here.
            var newVerdict = allowedOverrideVerdicts[0];

            // Fraud signals are passed through so the cloud row carries the same
            // fraud breakdown that was computed for this scan.
            var result = await _overrideService.OverrideAsync(
                _session!.SessionId,
                decision,
                newVerdict,
                "Supervisor Approval via shell UI",
                pin,
                _session.FraudBreakdown);

            if (result.Success)
            {
                // This flag is set only after the service reports success; a failed or thrown
                // override leaves it false.
                _overrideApplied = true;

                // Banner-swap feedback: a single banner announces
                // "SUPERVISOR APPROVAL — <VERDICT>".
                _verdictSentence.Text = "SUPERVISOR APPROVAL — "
                                      + newVerdict.ToString().ToUpperInvariant();
                _verdictBanner.Visible = true;
                // Allow and Deny get their own colours, and every other verdict uses the review
                // colour.
                _verdictBanner.BackColor = newVerdict switch
                {
                    DecisionVerdict.Allow  => _theme.Colors.VerdictAllow,
                    DecisionVerdict.Deny   => _theme.Colors.VerdictDeny,
                    _                      => _theme.Colors.VerdictReview,
                };
                // The flash timer is stopped once the override banner is showing, so it does not
                // keep running against the new verdict.
                _flashTimer.Stop();

                _logger.LogInformation("Supervisor Approval applied for {SessionId}", _session.SessionId);

                // Re-evaluate menu visibility for the post-override verdict.
                NotifyContextualActionsChanged();
            }
            else
            {
                var alert = new AlertOverlay(_theme);
                alert.ShowAlert("Supervisor Approval Failed", result.ErrorMessage ?? "Unknown error", AlertOverlay.AlertIcon.Warning);
                _navigator.ShowOverlay(alert);
            }
        }
        catch (Exception ex)
        {
            // An exception here is only logged and no alert is shown; the verdict on screen stays
            // as it was.
            _logger.LogError(ex, "Supervisor Approval error for {SessionId}", _session!.SessionId);
        }
    }

    /// <summary>
    /// Supervisor-PIN ignore handler for a watch-ban hit. Asks the supervisor
    /// for a PIN via the PinOverlay (same UX as supervisor approval), then
    /// hands the ban entry + PIN to <see cref="INetworkBanOverrideService.IgnoreNetworkBanAsync"/>.
    /// </summary>
    private async Task OnIgnoreNetworkBanAsync()
    {
        // Without a ban-override service the ignore action does nothing.
        if (_networkBanOverride is null) return;
        var banEntry = _session?.WatchBanResult?.BanEntry;
        // A ban entry with no source tenant serial cannot be ignored, so the supervisor is never
        // asked for a PIN in that case.
        if (banEntry is null || string.IsNullOrEmpty(banEntry.SourceTenantSerial)) return;

        RestartAutoReturn();

        var pinOverlay = new PinOverlay(_theme);
        _navigator.ShowOverlay(pinOverlay);

        string? pin = await pinOverlay.GetPinAsync();

        _navigator.HideOverlay();

        // A null PIN means the supervisor cancelled, and nothing is sent.
        if (pin is null) return;

        try
        {
            var result = await _networkBanOverride.IgnoreNetworkBanAsync(banEntry, pin, CancellationToken.None);

            if (result.Success)
            {
                // This flag is set only after the service reports success; the following alert
                // tells the operator that other venues' bans still apply.
                _networkBanIgnored = true;
                _logger.LogInformation("Network ban ignored for {SessionId}", _session!.SessionId);

                NotifyContextualActionsChanged();

                var info = new AlertOverlay(_theme);
                info.ShowAlert(
                    "Network Ban Ignored",
                    "This venue's network ban for this person has been ignored. Other venues' bans (if any) still apply.",
                    AlertOverlay.AlertIcon.Info);
                _navigator.ShowOverlay(info);
            }
            else
            {
                var alert = new AlertOverlay(_theme);
                alert.ShowAlert(
                    "Ignore Network Ban Failed",
                    result.ErrorMessage ?? "Unknown error",
                    AlertOverlay.AlertIcon.Warning);
                _navigator.ShowOverlay(alert);
            }
        }
        catch (Exception ex)
        {
            // As with supervisor approval, a thrown error is logged and no alert is shown.
            _logger.LogError(ex, "Ignore Network Ban error for {SessionId}", _session!.SessionId);
        }
    }

    /// <summary>
    /// Best-effort settings load for the override gate. Any load exception collapses
    /// to default settings (= policy off, supervisor approval unchanged).
    /// </summary>
    private UserSettings SafeLoadSettings()
    {
        try
        {
            return _settingsStore.Load();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to load user settings for Supervisor Approval gate; defaulting to off");
            // A new UserSettings stands in after a failed load, so a broken settings file cannot
            // block the screen.
            return new UserSettings();
        }
    }

    /// <summary>
    /// Records operator activity: resets the idle clock and makes sure the
    /// auto-return timer is running. No-op until the view has been shown.
    /// </summary>
    private void RestartAutoReturn()
    {
        // _shownAtUtc is DateTime.MinValue until the view is shown. Activity before that neither
        // sets the idle clock nor starts the timer.
        if (_shownAtUtc == DateTime.MinValue) return;

        _lastActivityUtc = DateTime.UtcNow;
        if (!_autoReturnTimer.Enabled)
            _autoReturnTimer.Start();
    }

    private void OnAutoReturnTick(object? sender, EventArgs e)
    {
        // This latch prevents a second Home navigation from a tick that was already queued after
        // dismissal or Escape.
        if (_autoDismissed) return;

        // An operator working in a lookup, dialog or overlay counts as activity.
        if (IsOperatorBusy())
        {
            // Restarting the idle clock while the operator is busy holds off both the auto-return
            // and the watchdog, because both measure idle time from _lastActivityUtc.
            RestartAutoReturn();
            return;
        }

        var now = DateTime.UtcNow;
        // Auto-return is checked first, so when both thresholds are met the normal path wins and
        // is logged at Information rather than as a watchdog warning.
        if (ShouldAutoDismiss(now, _shownAtUtc, _lastActivityUtc,
                _uiOptions.ScanResultAutoReturnSeconds, _uiOptions.ScanResultMinDisplaySeconds))
        {
            _autoDismissed = true;
            _autoReturnTimer.Stop();
            _logger.LogInformation(
                "ScanResultView auto-dismissing after idle={IdleSeconds:F0}s, shown={ShownSeconds:F0}s",
                (now - _lastActivityUtc).TotalSeconds, (now - _shownAtUtc).TotalSeconds);
            _navigator.NavigateTo(NavigationTarget.Home);
            return;
        }

        // The watchdog ignores the minimum display time. With auto-return disabled (0) and a
        // watchdog of 120 s, the view still goes Home after 120 s idle.
        if (ShouldTriggerWatchdog(now, _shownAtUtc, _lastActivityUtc, _uiOptions.ScanResultWatchdogSeconds))
        {
            _autoDismissed = true;
            _autoReturnTimer.Stop();
            _logger.LogWarning(
                "ScanResultView watchdog force-close after idle={IdleSeconds:F0}s (threshold={ThresholdSeconds}s); navigating home, NOT restarting app",
                (now - _lastActivityUtc).TotalSeconds, _uiOptions.ScanResultWatchdogSeconds);
            _navigator.NavigateTo(NavigationTarget.Home);
        }
    }

    /// <summary>
    /// True when the view has been shown, the watchdog is enabled (&gt; 0) and the
    /// idle time has reached the watchdog threshold.
    /// </summary>
    internal static bool ShouldTriggerWatchdog(
        DateTime utcNow, DateTime shownAtUtc, DateTime lastActivityUtc, int watchdogSeconds)
    {
        // MinValue means the view has not been shown yet. Without this check, idle time would be
        // measured against an unset clock.
        if (shownAtUtc == DateTime.MinValue) return false;
        if (watchdogSeconds <= 0) return false;
        // Example: last activity at 10:00:00 and now 10:02:00 gives 120 s idle, which fires a 120
        // s watchdog. The time since the view was shown is not considered.
        return (utcNow - lastActivityUtc).TotalSeconds >= watchdogSeconds;
    }

    /// <summary>
    /// True when the view has been shown, auto-return is enabled (&gt; 0), the idle
    /// time has reached <paramref name="idleSeconds"/> and the result has been on
    /// screen for at least <paramref name="minDisplaySeconds"/>.
    /// </summary>
    internal static bool ShouldAutoDismiss(
        DateTime utcNow, DateTime shownAtUtc, DateTime lastActivityUtc,
        int idleSeconds, int minDisplaySeconds)
    {
        if (shownAtUtc == DateTime.MinValue) return false;
        if (idleSeconds <= 0) return false;

        var idle  = utcNow - lastActivityUtc;
        var shown = utcNow - shownAtUtc;
        // Both thresholds must be met. With idle 30 s and minimum 10 s, shown at t0, last activity
        // at t0+25 and now t0+55: idle 30 ≥ 30 and shown 55 ≥ 10, so it dismisses. A negative
        // minimum is clamped to 0.
        return idle.TotalSeconds >= idleSeconds
            && shown.TotalSeconds >= Math.Max(0, minDisplaySeconds);
    }

    private void OnKeyDownForEscape(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Escape) return;

        // Escape is consumed even when the view is already dismissed, so the key press never
        // reaches other controls.
        e.Handled = true;
        e.SuppressKeyPress = true;

        // The same latch as the timer path, so Escape and a tick cannot both navigate Home.
        if (_autoDismissed) return;
        _autoDismissed = true;
        _autoReturnTimer.Stop();
        _navigator.NavigateTo(NavigationTarget.Home);
    }

    private void LayoutBanner()
    {
        ApplySmallScreenLayout();

        // Position the timing label in the bottom-right corner.
        _timingLabel.Location = new Point(
            _verdictBanner.Width  - _timingLabel.Width  - 16,
            _verdictBanner.Height - _timingLabel.Height - 8);
    }

    /// <summary>
    /// Small-screen chrome compaction. When the outer ScanResultView width drops below
    /// <see cref="NarrowChromeWidthThreshold"/>, the image-panel padding and the tile
    /// margin shrink so the content gains real estate without changing any control's role.
    /// Idempotent: every assignment is change-gated, so repeated layout passes apply the
    /// same values without extra PerformLayout work.
    /// </summary>
    private void ApplySmallScreenLayout()
    {
        // The identity-panel width is only assigned on an actual change; reassigning
        // an identical Width still forces a synchronous layout pass.
        if (_uiOptions.ScanResultMode != ScanResultPresentationMode.Stacked)
        {
            // Stacked mode leaves the identity panel width alone. In other modes the width is the
            // view width times a fraction that itself depends on that width.
            int targetIdWidth  = (int)(Width * ComputeIdentityPanelWidthFraction(Width));
            if (_identityPanel.Width != targetIdWidth)
                _identityPanel.Width = targetIdWidth;
        }

        // Band height for the evidence panel follows the OUTER view height.
        int outerHeight     = Height;
        var unknownLookup   = _unknownLookupPanel;
        // The evidence band height depends on whether the unknown-scan lookup panel exists and is
        // visible.
        int targetEvidenceH = ComputeEvidencePanelHeight(
            outerHeight, unknownLookup is { Visible: true });

        // Only reassign when the value actually changes.
        if (_evidencePanel.Height != targetEvidenceH)
            _evidencePanel.Height = targetEvidenceH;

        // Below the threshold, panel padding drops to 8 px and tile margin to 2 px; otherwise the
        // captured base values are restored.
        bool isNarrow = Width < NarrowChromeWidthThreshold;
        int targetPadding = isNarrow ? 8 : _imagesPanelBasePadding;
        if (_imagesPanel.Padding.Left != targetPadding)
            _imagesPanel.Padding = new Padding(targetPadding);

        int targetMargin = isNarrow ? 2 : _tileBaseMargin;
        // The ID-front container stands in for all tiles. ApplyTileMargin always sets all five
        // together, so checking one is enough.
        if (_idFrontContainer.Margin.Left != targetMargin)
            ApplyTileMargin(new Padding(targetMargin));
    }

    /// <summary>
    /// Apply <paramref name="margin"/> to every image-tile container.
    /// </summary>
    private void ApplyTileMargin(Padding margin)
    {
        // For the profile and webcam tiles the margin goes on the parent container, not on the
        // PictureBox itself.
        _profileTile.Parent.Margin   = margin;
        _webcamTile.Parent.Margin    = margin;
        _lastWebcamContainer.Margin  = margin;
        _idFrontContainer.Margin     = margin;
        _idBackContainer.Margin      = margin;
    }

    // ── Public API ──

    /// <summary>
    /// Exposes the unknown-scan lookup search-box text so the shell can seed its
    /// identification search with whatever the operator typed before escalating.
    /// </summary>
    public string UnknownScanLookupSearchText => _unknownLookupPanel?.SearchText ?? string.Empty;

    /// <summary>
    /// Test-only read-only accessor for the EXPIRED-as-REVIEW banner's visibility.
    /// </summary>
    internal bool ExpiredBannerVisibleForTesting => _expiredBanner.Visible;

    internal bool UnknownLookupVisibleForTesting =>
        _unknownLookupPanel is { Visible: true };

    /// <summary>
    /// Diagnostic: the unknown-scan lookup panel.
    /// </summary>
    internal UnknownScanLookupPanel? UnknownLookupPanelForTesting => _unknownLookupPanel;

    /// <summary>
    /// Test-only read-only accessor for the duplicate-scan banner's visibility.
    /// </summary>
    internal bool DuplicateBannerVisibleForTesting => _duplicateBanner.Visible;

    /// <summary>
    /// Test-only read-only accessors for the fraud banner's visibility, body text, and color.
    /// </summary>
    internal bool FraudBannerVisibleForTesting => _fraudBanner.Visible;
    internal string FraudBannerTextForTesting => _fraudBannerLabel.Text;
    internal System.Drawing.Color FraudBannerColorForTesting => _fraudBanner.BackColor;

    /// <summary>Test-only read-only accessor for the <c>FRAUD SCORE: N%</c> footer line.</summary>
    internal bool FraudScoreLabelVisibleForTesting => _fraudScoreLabel.Visible;
    internal string FraudScoreLabelTextForTesting => _fraudScoreLabel.Text;

    /// <summary>Test-only read-only accessor for the rendered localized reason bullets.</summary>
    internal IReadOnlyList<string> ReasonsListItemsForTesting =>
        _reasonsList.Items.Cast<object>().Select(i => i?.ToString() ?? string.Empty).ToList();

    /// <summary>Test-only read-only accessor for the address-mismatch banner.</summary>
    internal bool AddressMismatchBannerVisibleForTesting => _addressMismatchBanner.Visible;
    internal string AddressMismatchBannerTextForTesting => _addressMismatchLabel.Text;

    /// <summary>Test-only read-only accessor for the crop-warning row.</summary>
    internal bool CropWarningBannerVisibleForTesting => _cropWarningBanner.Visible;
    internal string CropWarningBannerTextForTesting => _cropWarningLabel.Text;

    /// <summary>Test-only read-only accessor for the Recent Visits panel (visibility + body line).</summary>
    internal bool RecentVisitsPanelVisibleForTesting => _recentVisitsPanel.Visible;
    internal string RecentVisitsBodyTextForTesting => _recentVisitsBodyLabel.Text;
    internal async Task WaitForRecentVisitsPopulateForTesting(
        TimeSpan timeout, CancellationToken ct = default)
    {
        // Polls every 20 ms until the panel turns visible or the deadline passes. Hitting the
        // timeout returns normally, so callers must check visibility themselves. A cancel during
        // the delay surfaces as an exception from Task.Delay.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (ct.IsCancellationRequested) return;
            if (_recentVisitsPanel.Visible) return;
            await Task.Delay(20, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Test-only read-only accessor for the Flags panel (visibility + body line).</summary>
    internal bool FlagsPanelVisibleForTesting => _flagsPanel.Visible;
    internal string FlagsBodyTextForTesting => _flagsBodyLabel.Text;

    /// <summary>Test-only read-only accessor for the User Notes panel (visibility + body line).</summary>
    internal bool UserNotesPanelVisibleForTesting => _userNotesPanel.Visible;
    internal string UserNotesBodyTextForTesting => _userNotesBodyLabel.Text;

    /// <summary>
    /// Test seam: wait until the Flags / User Notes panel has been set Visible (or the
    /// timeout elapses). Mirrors <see cref="WaitForRecentVisitsPopulateForTesting"/>.
    /// </summary>
    internal async Task WaitForAnnotationsPopulateForTesting(
        TimeSpan timeout, CancellationToken ct = default)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (ct.IsCancellationRequested) return;
            // Either panel turning visible ends the wait.
            if (_flagsPanel.Visible || _userNotesPanel.Visible) return;
            await Task.Delay(20, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fire-and-forget async fetch of the cloud notes keyed off the resolved identity,
    /// with a 5 s timeout. On success, paints the most-recent note text onto
    /// <see cref="_notesLabel"/>; on no notes / timeout / error, hides the banner.
    /// </summary>
    /// <remarks>
    /// Caching: dedupes against the most-recent IdNumber so repeated calls for the same
    /// identity don't trigger redundant fetches.
    /// </remarks>
    private async Task TryFetchNotesAsync(ScanSession session)
    {
        // With no cloud portal configured, the notes banner is left untouched.
        if (_cloudPortal is null) return;
        var resolved = IdentityResolver.Resolve(session);
        // A blank resolved ID number hides the banner instead of querying with no key.
        if (string.IsNullOrWhiteSpace(resolved.IdNumber))
        {
            HideNotesBanner();
            return;
        }

        // The cursor is advanced before the fetch. A timeout or failure for the same ID number is
        // therefore not retried, and a repeat call leaves the banner as it was.
        if (string.Equals(_lastNotesFetchIdNumber, resolved.IdNumber, StringComparison.Ordinal)) return;
        _lastNotesFetchIdNumber = resolved.IdNumber;

        try
        {
            // The 5 s timeout surfaces as OperationCanceledException, caught below, which hides
            // the banner.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var result = await _cloudPortal.GetNotesAsync(
                resolved.IdNumber, resolved.FirstName, resolved.LastName,
                resolved.DateOfBirth?.ToString("yyyy-MM-dd"),
                cts.Token).ConfigureAwait(true);

            if (!result.Success || result.Notes.Count == 0)
            {
                HideNotesBanner();
                return;
            }

            // Only the most recent note (notes[0]) surfaces on the banner.
            var mostRecent = result.Notes[0];
            var label = $"CLOUD NOTE — {mostRecent.Text}";

            void Apply()
            {
                _notesLabel.Text = label;
                _notesLabel.Visible = true;
            }
            // The view may be disposed while the fetch is pending; a disposed control must not be
            // touched or invoked on.
            if (IsDisposed) return;
            if (InvokeRequired) BeginInvoke(new Action(Apply));
            else Apply();
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Cloud notes fetch timed out for session {SessionId}", session.SessionId);
            HideNotesBanner();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Cloud notes fetch threw for session {SessionId}", session.SessionId);
            HideNotesBanner();
        }
    }

    private void HideNotesBanner()
    {
        // Follows the same dispose check and thread marshalling as the success path, since the
        // hide can be called from a continuation.
        void Apply() { _notesLabel.Text = string.Empty; _notesLabel.Visible = false; }
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(new Action(Apply));
        else Apply();
    }

    /// <summary>Test accessor: backing color of the verdict banner Panel.</summary>
    internal Color VerdictBannerColorForTesting => _verdictBanner.BackColor;

    /// <summary>Test accessor: whether the top verdict banner is currently shown.</summary>
    internal bool VerdictBannerVisibleForTesting => _verdictBanner.Visible;

    /// <summary>
    /// Test accessor: the Label on the verdict banner carrying the plain-language sentence.
    /// </summary>
    internal string VerdictSentenceTextForTesting => _verdictSentence.Text;

    /// <summary>
    /// Test-only read of the currently-derived width scale factor.
    /// </summary>
    internal float CurrentScaleForTesting => _currentScale;

    /// <summary>
    /// Test-only read of the verdict-label font size.
    /// </summary>
    internal float VerdictLabelFontSizeForTesting => _verdictSentence.Font.Size;

    /// <summary>
    /// Test-only read of the name-label font size.
    /// </summary>
    internal float NameLabelFontSizeForTesting => _nameLabel.Font.Size;

    // ---- Identity panel testing accessors ----

    internal string NameLabelTextForTesting => _nameLabel.Text;
    internal string DobLabelTextForTesting => _dobLabel.Text;
    internal string AgeChipTextForTesting => _ageChip.Text;
    internal Color AgeChipBackColorForTesting => _ageChip.BackColor;
    internal bool AgeChipVisibleForTesting => _ageChip.Visible;
    internal DisplayFormatters.AgeChipState AgeChipStateForTesting => _ageChipStateForTesting;
    internal string BirthdayChipTextForTesting => _birthdayChip.Text;
    internal bool BirthdayChipVisibleForTesting => _birthdayChip.Visible;
    internal string IdNumberLabelTextForTesting => _idNumberLabel.Text;
    internal string IssuerLabelTextForTesting => _issuerLabel.Text;
    internal string SexLabelTextForTesting => _sexLabel.Text;
    internal string DocumentTypeLabelTextForTesting => _documentTypeLabel.Text;
    internal string CountryLabelTextForTesting => _countryLabel.Text;
    internal bool CountryRowVisibleForTesting => _countryLabel.Visible;
    internal string ExpirationLabelTextForTesting => _expirationLabel.Text;
    internal string MilitaryStripTextForTesting => _militaryStripLabel.Text;
    internal bool MilitaryStripVisibleForTesting => _militaryStripLabel.Visible;

    /// <summary>Test-only read-only accessor for the status label's visibility.</summary>
    internal bool StatusLabelVisibleForTesting => _statusValue.Visible;

    /// <summary>
    /// Test-only read-only accessor for the status label's text.
    /// </summary>
    internal string StatusLabelTextForTesting => _statusValue.Text;

    /// <summary>
    /// Test-only await shim that awaits the <c>_loyaltyRefreshTask</c>, if any.
    /// </summary>
    internal async Task WaitForStatusPopulateForTesting()
    {
        // The field is copied first so a task swapped in mid-wait does not change what is awaited.
        // Only cancellation is swallowed; any other fault reaches the test.
        var t = _loyaltyRefreshTask;
        if (t is null) return;
        try { await t.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    // ---- Auto-return watchdog testing accessors ----

    /// <summary>
    /// Test-only read-only accessor for the auto-return latch.
    /// </summary>
    internal bool AutoDismissedForTesting => _autoDismissed;

    /// <summary>Test-only read-only accessor for whether the auto-return timer is running.</summary>
    internal bool AutoReturnTimerEnabledForTesting => _autoReturnTimer.Enabled;

    // ---- Fraud-feedback testing accessors ----

    /// <summary>Test-only: is the THIS IS A FRAUD pill visible on the banner.</summary>
    internal bool AcceptButtonVisibleForTesting => _session is not null && _showFraudButtons;
    /// <summary>Test-only: is the THIS IS FINE pill visible on the banner.</summary>
    internal bool RejectButtonVisibleForTesting => _session is not null && _showFraudButtons;
    /// <summary>Test-only: is the THIS IS A FRAUD pill enabled (clickable).</summary>
    internal bool AcceptButtonEnabledForTesting =>
        _session is not null && _showFraudButtons && !_verdictSubmitted && !_verdictConfirmationInFlight;
    /// <summary>Test-only: is the THIS IS FINE pill enabled (clickable).</summary>
    internal bool RejectButtonEnabledForTesting =>
        AcceptButtonEnabledForTesting;
    /// <summary>Test-only: programmatically trigger THIS IS A FRAUD click.</summary>
    internal void ClickAcceptForTesting() => OnVerdictClick(OperatorVerdict.Fraud);
    /// <summary>Test-only: programmatically trigger THIS IS FINE click.</summary>
    internal void ClickRejectForTesting() => OnVerdictClick(OperatorVerdict.RealNotFraud);

    /// <summary>
    /// True iff this decision is a candidate for operator fraud-feedback:
    /// fraud feedback is enabled, the verdict is not Allow, and at least one
    /// fraud-relevant review reason is present.
    /// </summary>
    private static bool IsFraudVerdictReviewable(DecisionOutcome decision, bool fraudFeedbackEnabled)
    {
        if (!fraudFeedbackEnabled) return false;
        if (decision.Verdict == DecisionVerdict.Allow) return false;

        foreach (var reason in decision.Reasons)
        {
            // Only face-match and document-authenticity reasons make a non-Allow verdict eligible
            // for fraud feedback; any other reason alone does not.
            if (reason is ReviewReason.FaceMismatch
                or ReviewReason.FaceMatchLowConfidence
                or ReviewReason.DocumentTampered
                or ReviewReason.DocumentAuthenticityFailed)
                return true;
        }

        return false;
    }

    private static bool HasOpenModalDialog()
    {
        try
        {
            // Only a form that is both modal and visible counts as an open dialog.
            foreach (Form form in Application.OpenForms)
            {
                if (form.Modal && form.Visible) return true;
            }
        }
        catch
        {
            // OpenForms can change while enumerating; treat as no modal dialog.
        }
        return false;
    }

    private void HideUnknownLookupPanel()
    {
        if (_unknownLookupPanel is null) return;
        _unknownLookupPanel.Visible = false;
    }

    public void ActivateUnknownLookup()
    {
        if (_unknownLookupPanel is null) return;
        _unknownLookupPanel.Visible = true;
        // The panel is made visible before Begin, so the lookup also counts as operator activity
        // for the auto-return.
        _unknownLookupPanel.Begin();
    }

    internal bool IsUnknownLookupActive => _unknownLookupPanel is { Visible: true };

    /// <summary>
    /// True while the operator is working in the unknown-scan lookup, a modal dialog,
    /// or a shell overlay; the auto-return timer treats that as activity.
    /// </summary>
    private bool IsOperatorBusy()
    {
        if (IsUnknownLookupActive) return true;
        if (HasOpenModalDialog()) return true;

        try
        {
            // If the shell presenter throws, the exception is logged and the view treats it as no
            // overlay, so the auto-return can still fire.
            if (_shellPresenter is { IsOverlayVisible: true }) return true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "ScanResultView shell-overlay-visible probe threw");
        }

        return false;
    }

    /// <summary>
    /// Test-only knob: invokes the auto-return timer handler synchronously without
    /// waiting on a WinForms message loop.
    /// </summary>
    internal void SimulateAutoReturnTickForTesting()
    {
        // Runs the same handler the timer uses, including the busy check and the latch.
        OnAutoReturnTick(this, EventArgs.Empty);
    }

    /// <summary>
    /// Test-only knob: simulates operator activity by invoking
    /// <see cref="RestartAutoReturn"/> directly.
    /// </summary>
    internal void SimulateActivityForTesting()
    {
        RestartAutoReturn();
    }

    /// <summary>Test-only knob: simulates an Escape key press.</summary>
    internal void SimulateEscapeKeyForTesting()
    {
        var args = new KeyEventArgs(Keys.Escape);
        OnKeyDownForEscape(this, args);
    }

    internal Color AccentBarColorForTesting => _verdictBanner.BackColor;
    internal bool EvidencePanelVisibleForTesting => _evidencePanel.Visible;
    internal int EvidencePanelHeightForTesting => _evidencePanel.Height;
    internal WinFormsControl? EvidencePanelParentForTesting => _evidencePanel.Parent;
    internal Panel ContentPanelForTesting => _contentPanel;
    internal Panel IdentityPanelForTesting => _identityPanel;
    internal int VerdictBannerHeightForTesting => _verdictBanner.Height;

    /// <summary>
    /// Test seam: raises the add-to-ban action as if the operator had chosen it.
    /// </summary>
    internal void ClickAddBanForTesting() => RaiseAction(AddToBanRequested, nameof(AddToBanRequested));
}
