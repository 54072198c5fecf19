using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using QuaroTro.Bridge.Edge.Core.Cloud.Occupancy;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using static QuaroTro.Bridge.Edge.Core.Decision.DisplayFormatters;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Scoring;
using QuaroTro.Bridge.Edge.Core.VisitHistory;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Navigation;
using QuaroTro.Bridge.Edge.Overlays;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Views;

/// <summary>
/// Displays one completed scan: cardholder photo, name, DOB, ID number, and
/// the ID image captured at scan time. The decision banner + alert popups +
/// TTS cue fire once when the session loads.
/// </summary>
public sealed partial class ScanResultView : UserControl, IContextualActions
{
    /// <summary>
    /// Raised when the operator clicks Add to Ban. Shell threads this to the
    /// ban-modal flow with the active session.
    /// </summary>
    public event EventHandler<ScanSession>? AddToBanRequested;

    /// <summary>
    /// Raised when the operator clicks Add to Watch. Shell threads this to the
    /// watch-modal flow.
    /// </summary>
    public event EventHandler<ScanSession>? AddToWatchRequested;

    /// <summary>
    /// Raised when the operator clicks Add Flag.
    /// </summary>
    public event EventHandler<ScanSession>? AddFlagRequested;

    /// <summary>Raised when the operator clicks Add Note.</summary>
    public event EventHandler<ScanSession>? AddNoteRequested;

    /// <summary>
    /// Raised when the operator clicks Check In from the scan-result panel.
    /// </summary>
    public event EventHandler? CheckInRequested;

    /// <summary>
    /// Raised when an operator selects a watch/ban row from the not-found
    /// lookup panel.
    /// </summary>
    public event EventHandler<WatchBanEntry>? UnknownScanBanWatchSelected;

    /// <summary>
    /// Raised when an operator selects a cached visit row from the
    /// not-found lookup panel.
    /// </summary>
    public event EventHandler<VisitHistoryEntry>? UnknownScanReturningSelected;

    /// <summary>
    /// Raised once the operator submits the not-found lookup form.
    /// </summary>
    public event EventHandler<AddVisitorOutcome>? UnknownScanAddVisitorSubmitted;

    /// <summary>
    /// Raised when the operator clicks Done on the cached lookup panel.
    /// </summary>
    public event EventHandler? UnknownScanLookupDismissed;

    /// <summary>
    /// Raised when the operator asks to edit the scanned data so a misread
    /// can be corrected.
    /// </summary>
    public event EventHandler<ScanSession>? EditRequested;

    /// <summary>
    /// Shell requests the Quiet Override dialog for the active session.
    /// </summary>
    public event EventHandler<ScanSession>? QuietOverrideRequested;

    /// <summary>
    /// The result screen asks the shell to keep it topmost.
    /// </summary>
    public bool ShouldRequestTopMost => true;

    private void RaiseEditRequested(ScanSession session) => EditRequested?.Invoke(this, session);

    private void RaiseQuietOverrideRequested(ScanSession session)
    {
        QuietOverrideRequested?.Invoke(this, session);
    }

    /// <summary>
    /// Shell wires this to refresh its contextual <see cref="CommandBar"/> when
    /// card availability changes.
    /// </summary>
    public event EventHandler? ContextualActionsChanged;

    private void NotifyContextualActionsChanged()
    {
        // A throwing shell handler is logged so it cannot abort ShowSession or the verdict flow
        // that raised the event.
        try
        {
            ContextualActionsChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ContextualActionsChanged handler threw");
        }
    }

    /// <summary>Exposes the bound session ID for shell-level deduplication.</summary>
    public string? BoundSessionId => _session?.SessionId;

    /// <summary>
    /// Populate the view from a completed scan session.
    /// </summary>
    /// <param name="session">The decided scan session.</param>
    /// <param name="isLiveScan">
    /// True when the shell is surfacing the result of a real physical scan
    /// rather than a lookup / demo path. Passed on to the alert-queue builder.
    /// </param>
    public void ShowSession(ScanSession session, bool isLiveScan = false)
    {
        // A null session throws here, on the calling thread, before any marshalling.
        ArgumentNullException.ThrowIfNull(session);

        // Marshal onto the UI thread before any side-effecting work.
        if (InvokeRequired)
        {
            // Re-enters on the UI thread and returns at once, so the caller does not wait for the
            // view to finish populating.
            BeginInvoke(new Action(() => ShowSession(session, isLiveScan)));
            return;
        }

        // These per-session flags are reset before anything reads them, because
        // GetContextualActions and the alert chain read them to decide what to offer.
        _isLiveScan = isLiveScan;
        _session = session;
        _overrideApplied = false;
        _verdictSubmitted = false;
        _verdictConfirmationInFlight = false;
        // A session with no decision throws InvalidOperationException.
        DecisionOutcome decision = session.Decision
            ?? throw new InvalidOperationException("ScanResultView requires a decided session");
        // Fraud-feedback buttons follow the verdict and the settings flag.
        _showFraudButtons = IsFraudVerdictReviewable(decision, SafeLoadSettings().FraudFeedbackEnabled);

        // Coalesce the dozen-plus Text/BackColor/Visible assignments below into
        // one batched repaint.
        using (UiPaintBatch.Begin(this))
        {
            SetVerdictBanner(decision, session);
            UpdateSubBanners(decision, session);
            PopulateIdentity(session);
            HideUnknownLookupPanel();
            PopulateStatus(session);
            PopulateRecentVisits(session);
            PopulateAnnotations(session);
            PopulateImages(session);
            PopulatePreviousVisitWebcam(session);
            PopulateEvidence(decision, session);
            // F0 rounds to whole milliseconds, so 12.6 ms shows as "Decided in 13ms".
            _timingLabel.Text = $"Decided in {_telemetry.LastPipelineDuration.TotalMilliseconds:F0}ms";
            LayoutBanner();
            ApplyResponsiveScale();
        }

        // Restart the flash animation whenever a verdict applies.
        ConfigureFlashAnimation(decision);

        // Audible verdict cue.
        _sound.PlayForVerdict(decision.Verdict);

        // Enrich with person notes (cached for repeat visits, new for first scans)
        _ = TryFetchNotesAsync(session);

        // Reset the auto-return countdown. Stamp the auto-dismiss clock
        // BEFORE StartAlertQueue so the queue reads a real origin UTC.
        DateTime now = DateTime.UtcNow;
        _shownAtUtc = now;
        _lastActivityUtc = now;
        // This must be cleared before StartAlertQueue, because ShowNextAlert and the birthday and
        // recount steps all stop early while it is true.
        _autoDismissed = false;
        // Stop then Start restarts the countdown from zero rather than continuing a previous
        // session's interval.
        _autoReturnTimer.Stop();
        _autoReturnTimer.Start();

        StartAlertQueue(decision);
        // Raised after the session and flags are set, so the shell rebuilds the command bar from
        // this session's state.
        NotifyContextualActionsChanged();

        // Pin the identity panel scroll offset to (0,0) on every session load.
        ResetIdentityScroll();
    }

    private void ResetIdentityScroll()
    {
        // Before the handle exists the control has never been shown, so there is no scroll offset
        // to reset.
        if (!_identityPanel.IsHandleCreated)
        {
            return;
        }
        _identityPanel.AutoScrollPosition = new Point(0, 0);
    }

    private void StartAlertQueue(DecisionOutcome decision)
    {
        // Each session gets its own queue, and each can offer the birthday and recount prompts at
        // most once.
        _pendingAlerts.Clear();
        _occupancyRecountOffered = false;
        _birthdayCelebrationOffered = false;

        // Every exit from this method leads to MaybeShowBirthdayCelebration, which keeps the chain
        // of alerts, then birthday, then occupancy recount.
        if (!_uiOptions.ScanResultAlertQueueEnabled)
        {
            MaybeShowBirthdayCelebration();
            return;
        }

        // Evaluate the address/state cross-checks once up-front for the
        // alert builder.
        IReadOnlyList<AddressStateFinding>? addressFindings = null;
        try
        {
            // A failure here is tolerated, and the alert builder then receives null findings.
            addressFindings = AddressStateCrossChecker.Evaluate(_session!);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "AddressStateCrossChecker.Evaluate threw during alert-queue build");
        }

        IReadOnlyList<ScanResultAlert> alerts;
        try
        {
            alerts = DisplayFormatters.BuildScanResultAlertQueue(decision, _session!, addressFindings, _isLiveScan);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to build scan-result alert queue; skipping popups");
            MaybeShowBirthdayCelebration();
            return;
        }

        if (alerts.Count == 0)
        {
            MaybeShowBirthdayCelebration();
            return;
        }

        foreach (ScanResultAlert alert in alerts)
        {
            _pendingAlerts.Enqueue(alert);
        }

        _logger.LogInformation(
            "Draining {Count} scan-result alert(s) for session {SessionId}",
            alerts.Count,
            _session?.SessionId);

        ShowNextAlert();
    }

    private void ShowNextAlert()
    {
        // Auto-dismiss drops any remaining alerts and does not continue to the birthday or recount
        // steps.
        if (_autoDismissed)
        {
            _pendingAlerts.Clear();
            return;
        }

        if (_pendingAlerts.Count == 0)
        {
            MaybeShowBirthdayCelebration();
            return;
        }

        ScanResultAlert alert = _pendingAlerts.Dequeue();
        // Any kind not listed, including ones added later, shows the Warning icon.
        AlertOverlay.AlertIcon icon = alert.Kind switch
        {
            ScanResultAlertKind.BanList => AlertOverlay.AlertIcon.Ban,
            ScanResultAlertKind.WatchList => AlertOverlay.AlertIcon.Warning,
            ScanResultAlertKind.Underage => AlertOverlay.AlertIcon.Error,
            ScanResultAlertKind.FraudWarning => AlertOverlay.AlertIcon.Warning,
            ScanResultAlertKind.FraudFail => AlertOverlay.AlertIcon.Error,
            ScanResultAlertKind.ExpiredId => AlertOverlay.AlertIcon.Error,
            ScanResultAlertKind.DuplicateScan => AlertOverlay.AlertIcon.Warning,
            _ => AlertOverlay.AlertIcon.Warning,
        };

        // Capture the overlay reference in a local and subscribe via a typed
        // handler we can detach once it fires, so the teardown only touches
        // this overlay.
        AlertOverlay? overlay = null;
        // The handler is declared before it is assigned so the lambda can refer to itself to
        // unsubscribe.
        EventHandler handler = null!;
        handler = (_, _) =>
        {
            if (overlay is null)
            {
                return;
            }
            // Detaching first means a repeated DismissRequested from this overlay cannot advance
            // the queue twice.
            overlay.DismissRequested -= handler;
            try
            {
                _navigator.HideOverlay();
                overlay.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error tearing down scan-result alert overlay");
            }
            // Drain next alert by re-entering the show pipeline. ShowNextAlert
            // builds a fresh AlertOverlay per call.
            ShowNextAlert();
        };

        // Photo from the prior scan, so the operator can compare it against
        // the person standing in front of them. A missing/unreadable prior
        // shot leaves the photo null and the alert renders its no-photo shape.
        Image? duplicatePhoto = alert.Kind is ScanResultAlertKind.DuplicateScan
            ? TryLoadDuplicatePriorPhoto()
            : null;

        overlay = new AlertOverlay(_theme);
        overlay.ShowAlert(
            alert.Title,
            alert.Message,
            icon,
            photo: duplicatePhoto,
            photoCaption: duplicatePhoto is null ? null : DuplicatePriorPhotoCaption);
        // The handler is subscribed after overlay is assigned, so the null guard in the handler
        // does not fire for a real dismissal.
        overlay.DismissRequested += handler;
        _navigator.ShowOverlay(overlay);
    }

    /// <summary>
    /// Loads the webcam image captured on the prior session from local
    /// session storage so the operator can compare it with the person in
    /// front of them. Returns null when there is no prior session, no
    /// storage path, no captured webcam or an undecodable image.
    /// </summary>
    private Image? TryLoadDuplicatePriorPhoto()
    {
        string? priorSessionId = _session?.DuplicatePriorSessionId;
        if (string.IsNullOrWhiteSpace(priorSessionId))
        {
            return null;
        }

        // Missing storage options are treated the same as an empty base path.
        string? basePath = _sessionStorageOptions?.BasePath;
        if (string.IsNullOrWhiteSpace(basePath))
        {
            return null;
        }

        byte[]? snapshotBytes = TryReadPriorSessionWebcam(basePath, priorSessionId);
        // Both a null result and an empty byte array count as "no webcam".
        if (snapshotBytes is null || snapshotBytes.Length <= 0)
        {
            _logger.LogDebug("Duplicate alert photo unavailable: prior session captured no webcam");
            return null;
        }

        try
        {
            // GDI+ needs the source stream for the image's lifetime, so copy
            // into a standalone bitmap before the stream is disposed.
            using MemoryStream memoryStream = new(snapshotBytes);
            using Image decoded = Image.FromStream(memoryStream);
            return new Bitmap(decoded);
        }
        catch (ArgumentException ex)
        {
            // Only ArgumentException, which GDI+ raises for undecodable data, is turned into null;
            // other exceptions propagate.
            _logger.LogWarning(ex, "Prior-visit photo is not a decodable image");
            return null;
        }
    }

    private void MaybeShowBirthdayCelebration()
    {
        // Even when the birthday step is skipped, the recount step still runs, and it applies its
        // own guards.
        if (_birthdayCelebrationOffered || _autoDismissed || IsDisposed)
        {
            MaybeStartOccupancyRecountPrompt();
            return;
        }

        // Set before the eligibility checks, so an ineligible session is also evaluated only once.
        _birthdayCelebrationOffered = true;
        // Only Allow verdicts with a parsed date of birth can show the greeting.
        if (!_uiOptions.BirthdayCelebrationEnabled ||
            _session?.Decision?.Verdict != DecisionVerdict.Allow ||
            _session.BarcodeData?.DateOfBirth is not { } dob)
        {
            MaybeStartOccupancyRecountPrompt();
            return;
        }

        // Compare the DOB against the reference day; the debug override
        // pins "today" for exercising birthdays out of season.
        DateOnly referenceDay = ResolveBirthdayReferenceDay();
        BirthdayProximityKind kind = BirthdayProximity.Evaluate(
            dob, referenceDay, _uiOptions.BirthdayCelebrationWindowDays);
        if (kind == BirthdayProximityKind.None)
        {
            MaybeStartOccupancyRecountPrompt();
            return;
        }

        BirthdayCelebrationOverlay? overlay = null;
        EventHandler handler = null!;
        // Same pattern as the alert overlay: detach, tear down, then continue to the recount
        // prompt even if teardown threw.
        handler = (_, _) =>
        {
            if (overlay is null)
            {
                return;
            }
            overlay.DismissRequested -= handler;
            try
            {
                _navigator.HideOverlay();
                overlay.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error tearing down birthday celebration overlay");
            }
            MaybeStartOccupancyRecountPrompt();
        };

        overlay = new BirthdayCelebrationOverlay(_theme, _uiOptions.ReduceMotion);
        overlay.ShowCelebration(
            kind,
            _session.BarcodeData?.FirstName,
            _uiOptions.BirthdayCelebrationAutoCloseMs);
        overlay.DismissRequested += handler;
        _logger.LogInformation(
            "Showing birthday celebration ({Kind}) for session {SessionId}",
            kind,
            _session.SessionId);
        _navigator.ShowOverlay(overlay);
    }

    private DateOnly ResolveBirthdayReferenceDay()
    {
        // Debug override: pins "today" so the celebration can be exercised
        // from an out-of-season birthday.
        string? debugOverride = _uiOptions.BirthdayCelebrationDebugAsOf;
        // A blank or unparsable override falls back to the local calendar date. The override is
        // parsed with the invariant culture so it reads the same on any machine locale.
        if (!string.IsNullOrWhiteSpace(debugOverride) &&
            DateOnly.TryParse(debugOverride, System.Globalization.CultureInfo.InvariantCulture, out DateOnly debugDay))
        {
            return debugDay;
        }

        return DateOnly.FromDateTime(DateTime.Today);
    }

    /// <summary>
    /// Begins the optional duplicate-scan occupancy prompt after birthday
    /// celebration handling. The prompt runs off the UI callback stack so it
    /// does not block the scan result.
    /// </summary>
    private void MaybeStartOccupancyRecountPrompt()
    {
        // The recount prompt is offered at most once per session.
        if (_occupancyRecountOffered || _autoDismissed || IsDisposed)
        {
            return;
        }

        if (_occupancyClient is null || _occupancyState is null || _session is null)
        {
            return;
        }

        // Lookup-override sessions never prompt a recount.
        if (_session.ScannerFamily is ScannerFamily.LookupOverride)
        {
            return;
        }

        // Prompts only for allowed scans carrying the duplicate-scan reason whose
        // elapsed time is strictly greater than the threshold; an elapsed time equal to the
        // threshold does not prompt.
        if (_session.Decision?.Verdict != DecisionVerdict.Allow ||
            !_session.Decision.Reasons.Contains(ReviewReason.DuplicateScan) ||
            _session.DuplicateElapsed is not { } elapsed ||
            elapsed <= _occupancyRecountPromptAfter)
        {
            return;
        }

        // Set before the async work starts, so a re-entrant call cannot start a second prompt.
        _occupancyRecountOffered = true;
        Task recountTask = TryPromptOccupancyRecountAsync();
        _occupancyRecountTask = recountTask;
        // Observing the task logs its exceptions instead of leaving them unobserved.
        _ = ObserveOccupancyRecountPromptTaskAsync(recountTask);
    }

    private async Task ObserveOccupancyRecountPromptTaskAsync(Task task)
    {
        try
        {
            // ConfigureAwait(true) keeps continuations on the UI thread, which the overlay and
            // control state require.
            await task.ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Venue occupancy duplicate recount prompt failed");
        }
    }

    private async Task TryPromptOccupancyRecountAsync()
    {
        if (_autoDismissed || IsDisposed || _session is null)
        {
            return;
        }

        if (_occupancyClient is null || _occupancyState is null)
        {
            return;
        }

        // The snapshot is fetched only when none is cached. If the fetch fails, the result is not
        // applied and ShouldPrompt then sees null settings.
        if (_occupancyState.Snapshot is null)
        {
            try
            {
                VenueOccupancyGetResult fetched = await _occupancyClient
                    .GetSnapshotAsync(CancellationToken.None)
                    .ConfigureAwait(true);
                if (fetched.Success && fetched.Snapshot is not null)
                {
                    _occupancyState.Apply(fetched.Snapshot);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Venue occupancy snapshot fetch failed before duplicate recount prompt");
                // A thrown fetch ends the prompt attempt without asking the operator.
                return;
            }
        }

        // Re-checked after the await, because the view may have been dismissed or disposed
        // meanwhile.
        if (_autoDismissed || IsDisposed || _session is null)
        {
            return;
        }

        if (!VenueOccupancyRecountPrompt.ShouldPrompt(
                _occupancyState.Snapshot?.Settings,
                _session,
                _occupancyRecountPromptAfter))
        {
            _logger.LogDebug(
                "Venue occupancy duplicate recount prompt skipped after settings check for session {SessionId}",
                _session.SessionId);
            return;
        }

        _logger.LogInformation(
            "Showing venue occupancy duplicate recount prompt for session {SessionId}",
            _session.SessionId);

        AlertOverlay overlay = new(_theme);
        // The third action argument of each button is what the task returns; "yes" is compared
        // below.
        Task<string> promptTask = overlay.ShowWithActionsAsync(
            "Venue count",
            "Same person scanned again. Add to venue count?",
            AlertOverlay.AlertIcon.Info,
            "No",
            _theme.Colors.Surface,
            "no",
            "Yes",
            _theme.Colors.VerdictAllow,
            "yes");

        // If the view was dismissed while the overlay was built, it is disposed without ever being
        // shown.
        if (_autoDismissed || IsDisposed)
        {
            overlay.Dispose();
            _logger.LogDebug(
                "Venue occupancy duplicate recount prompt aborted (auto-dismissed) for session {SessionId}",
                _session.SessionId);
            return;
        }

        _navigator.ShowOverlay(overlay);
        string action;
        try
        {
            action = await promptTask.ConfigureAwait(true);
        }
        finally
        {
            try
            {
                // HideOverlay is skipped once this view is disposed.
                if (!IsDisposed)
                {
                    _navigator.HideOverlay();
                }

                overlay.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error tearing down occupancy duplicate recount overlay");
            }
        }

        if (_autoDismissed || IsDisposed || _session is null)
        {
            return;
        }

        // Anything other than an exact ordinal "yes" counts as declined.
        if (!string.Equals(action, "yes", StringComparison.Ordinal))
        {
            _logger.LogInformation(
                "Venue occupancy duplicate recount declined for session {SessionId}",
                _session.SessionId);
            return;
        }

        _logger.LogInformation(
            "Venue occupancy duplicate recount accepted for session {SessionId}",
            _session.SessionId);
        // This is awaited so that a failure surfaces in the observer's log.
        await AdjustOccupancyStaffAsync(_session, "duplicate_recount").ConfigureAwait(true);
    }

    /// <summary>
    /// Operator-action command-bar contract. The shell consumes this on
    /// result-view entry, dispose, and session changes so the "Add to Ban"
    /// tile follows the active screen instead of staying visible across
    /// unrelated views.
    /// </summary>
    public IReadOnlyList<CommandBarAction> GetContextualActions()
    {
        // With no session there are no actions, which clears the shell's command bar.
        if (_session is null)
        {
            return Array.Empty<CommandBarAction>();
        }

        List<CommandBarAction> actions = new(7)
        {
            new CommandBarAction("Add to Ban", () => RaiseAction(AddToBanRequested, nameof(AddToBanRequested)), _theme.Colors.BadgeBan),
            new CommandBarAction("Add to Watch", () => RaiseAction(AddToWatchRequested, nameof(AddToWatchRequested)), _theme.Colors.BadgeWatch),
            new CommandBarAction("Add Flag", () => RaiseAction(AddFlagRequested, nameof(AddFlagRequested)), _theme.Colors.AccentPrimary),
            new CommandBarAction("Add Note", () => RaiseAction(AddNoteRequested, nameof(AddNoteRequested)), _theme.Colors.AccentPrimary),
            // Releases the lane whenever a scan is loaded, in the green
            // VerdictAllow palette.
            new CommandBarAction("Check In", () =>
            {
                // Check In restarts the countdown and records the tap before raising, like the
                // other quick actions.
                RestartAutoReturn();
                RecordResultAction(nameof(CheckInRequested));
                CheckInRequested?.Invoke(this, EventArgs.Empty);
            }, _theme.Colors.VerdictAllow),
        };

        // Offered only when this session matched a network registry ban
        // entry and the ban has not already been ignored for it.
        if (_networkBanOverride is not null
            && !_networkBanIgnored
            && _session.WatchBanResult?.BanEntry?.SourceTenantSerial is { Length: > 0 })
        {
            actions.Add(new CommandBarAction(
                "Ignore Network Ban",
                () => OnIgnoreNetworkBanAsync(),
                _theme.Colors.VerdictReview));
        }

        // Accept / Reject feedback only for reviewable verdicts, until a
        // verdict was submitted or a confirmation is open.
        DecisionOutcome? decision = _session.Decision;
        if (decision is not null)
        {
            // Accept and Reject disappear once a verdict is submitted or while its confirmation is
            // open, which blocks a second labelling.
            if (_showFraudButtons && !_verdictSubmitted && !_verdictConfirmationInFlight)
            {
                actions.Add(new CommandBarAction(
                    "Accept",
                    () => OnVerdictClick(OperatorVerdict.Accept),
                    _theme.Colors.VerdictAllow));
                actions.Add(new CommandBarAction(
                    "Reject",
                    () => OnVerdictClick(OperatorVerdict.Reject),
                    _theme.Colors.VerdictDeny));
            }

            // Settings are reloaded on every rebuild, so toggling supervisor approval takes effect
            // the next time the actions are requested.
            if (decision.IsActionable && !_overrideApplied && SafeLoadSettings().SupervisorApprovalEnabled)
            {
                actions.Add(new CommandBarAction("Supervisor Approval", () => OnOverrideAsync(), null));
            }
        }

        return actions;
    }

    #region Operator Verdict Buttons

    /// <summary>
    /// Click handler for the Accept/Reject actions. Once a verdict is
    /// submitted, further clicks are short-circuited by
    /// <see cref="_verdictSubmitted"/> so a single mistap never records
    /// duplicate rows. The click also restarts the auto-return countdown.
    /// </summary>
    private void OnVerdictClick(OperatorVerdict verdict)
    {
        // The countdown restart and action record happen even when the click is then ignored
        // below.
        RestartAutoReturn();
        string actionName = verdict == OperatorVerdict.Accept
            ? "operator-accept"
            : "operator-reject";

        RecordResultAction(verdict == OperatorVerdict.Accept ? "Accept" : "Reject");
        if (_verdictSubmitted)
        {
            return;
        }

        if (_verdictConfirmationInFlight)
        {
            _logger.LogDebug("{Action} ignored - confirmation modal already open", actionName);
            return;
        }

        if (_session is null)
        {
            _logger.LogDebug("{Action} ignored - no active session", actionName);
            return;
        }

        // Without a modal service the verdict is submitted with no confirmation step.
        if (_modalAlerts is null)
        {
            SubmitVerdict(verdict);
            return;
        }

        // The flag is set and the bar refreshed before the modal opens, so repeat taps are ignored
        // and the buttons hide.
        _verdictConfirmationInFlight = true;
        NotifyContextualActionsChanged();
        _ = ShowVerdictConfirmationAsync(verdict);
    }

    /// <summary>
    /// Show a non-destructive confirmation before an operator fraud label is
    /// submitted. Kept as a host-owned modal so the decision screen stays
    /// usable after cancel, while still preventing accidental training rows.
    /// </summary>
    private async Task ShowVerdictConfirmationAsync(OperatorVerdict verdict)
    {
        const string Confirm = "confirm";
        const string Cancel = "cancel";

        try
        {
            bool accept = verdict == OperatorVerdict.Accept;
            string title = accept ? "Confirm Accept" : "Confirm Reject";
            string message = accept
                ? "Confirm this scan as a genuine document?\nThis labels the scan as false-positive fraud (label 0)."
                : "Confirm this scan as fraud?\nThis labels the scan as confirmed fraud (label 1).";
            AlertOverlay.AlertIcon icon = accept
                ? AlertOverlay.AlertIcon.Success
                : AlertOverlay.AlertIcon.Warning;

            // _modalAlerts is non-null here because OnVerdictClick checked it. autoDismiss is
            // false so the modal waits for an explicit choice.
            string result = await _modalAlerts.ShowWithActionsAsync(
                title,
                message,
                icon,
                "Cancel",
                _theme.Colors.Surface,
                Cancel,
                accept ? "Accept" : "Reject",
                accept ? _theme.Colors.VerdictAllow : _theme.Colors.VerdictDeny,
                Confirm,
                autoDismiss: false)
                .ConfigureAwait(true);

            // Cancel and any other result return without submitting; the finally block still
            // brings the buttons back.
            if (!string.Equals(result, Confirm, StringComparison.Ordinal))
            {
                return;
            }

            SubmitVerdict(verdict);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Operator verdict confirmation modal failed, submitting directly");
            // If the modal fails, the label is still recorded, without confirmation.
            SubmitVerdict(verdict);
        }
        finally
        {
            // This runs on every path, including cancel, so the in-flight state can never stick.
            _verdictConfirmationInFlight = false;
            NotifyContextualActionsChanged();
        }
    }

    private void SubmitVerdict(OperatorVerdict verdict)
    {
        // Guards against a second submission, for example the confirm path and the fallback path
        // both reaching here.
        if (_verdictSubmitted)
        {
            return;
        }

        if (_session is null)
        {
            return;
        }

        try
        {
            _verdictService.Record(_session, verdict);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Operator verdict {Verdict} threw for session {SessionId}",
                verdict,
                _session.SessionId);
        }

        // Marked submitted even when Record threw, so the buttons stay hidden and this view does
        // not retry.
        _verdictSubmitted = true;
        NotifyContextualActionsChanged();
    }

    #endregion

    private void RaiseAction(EventHandler<ScanSession>? handler, string eventName)
    {
        // Every tap restarts the countdown and is recorded, even with no active session.
        RestartAutoReturn();
        RecordResultAction(eventName);
        if (_session is null)
        {
            _logger.LogDebug("{EventName} ignored — no active session", eventName);
            return;
        }

        try
        {
            // Handler exceptions are logged rather than propagated into the command bar.
            handler?.Invoke(this, _session);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Scan-result quick action {EventName} threw", eventName);
        }
    }
}
