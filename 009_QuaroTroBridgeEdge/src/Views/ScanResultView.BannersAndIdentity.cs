using System.Text.Json;
using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Scoring;
using QuaroTro.Bridge.Edge.Core.VisitHistory;
using QuaroTro.Bridge.Edge.Scanning;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Views;

public sealed partial class ScanResultView : UserControl, IContextualActions
{
    /// <summary>
    /// Emits one UI-interaction telemetry event for a result-screen gesture, tagged with the
    /// current verdict and scanner family when a session is bound.
    /// </summary>
    /// <remarks>
    /// The event name passes through <see cref="ToKebab"/>: a gesture named after its
    /// <c>…Requested</c> method loses that suffix, and the rest is kebab-cased
    /// (<c>lookupScanned</c> → <c>lookup-scanned</c>).
    /// </remarks>
    private void RecordResultAction(string eventName)
    {
        // Both the dictionary build and the sink call sit inside the try, so a failure in either
        // is only logged.
        try
        {
            var action = ToKebab(eventName);
            // No bound session sends no attributes. A session without a decision reports verdict
            // "Pending".
            IReadOnlyDictionary<string, string>? outcomeAttrs = _session is null
                ? null
                : new Dictionary<string, string>
                {
                    ["verdict"] = _session.Decision?.Verdict.ToString() ?? "Pending",
                    ["scanner"] = _session.ScannerFamily.ToString(),
                };
            _telemetry.RecordUiInteraction(UiSurface.ScanResultView, action, outcomeAttrs);
        }
        catch (Exception ex)
        {
            // A result-screen gesture must never throw out of its click handler.
            _logger.LogDebug(ex, "Scan-result UI telemetry sink failed for {EventName}", eventName);
        }
    }

    /// <summary>
    /// Converts a gesture name to its kebab-case action id: a trailing <c>Requested</c> is
    /// dropped and every inner capital starts a new dash-separated lowercase segment.
    /// </summary>
    internal static string ToKebab(string eventName)
    {
        const string RequestedSuffix = "Requested";
        // The suffix check is ordinal and case-sensitive and strips one occurrence only.
        // "lookupScannedRequested" becomes "lookup-scanned", and a lowercase "requested" stays. An
        // empty name returns an empty string.
        if (eventName.EndsWith(RequestedSuffix, StringComparison.Ordinal))
            eventName = eventName.Substring(0, eventName.Length - RequestedSuffix.Length);

        var sb = new System.Text.StringBuilder(eventName.Length + 4);
        for (int i = 0; i < eventName.Length; i++)
        {
            char c = eventName[i];
            // The i > 0 test keeps a leading capital from producing a leading dash. Consecutive
            // capitals each start a segment: "OCRRetry" becomes "o-c-r-retry".
            if (char.IsUpper(c) && i > 0)
                sb.Append('-');
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    internal void ApplyPresentationMode(ScanResultPresentationMode mode)
    {
        // Every mode other than SingleScreenCompact keeps the evidence panel visible.
        bool compact = mode == ScanResultPresentationMode.SingleScreenCompact;

        // Compact mode hides the evidence panel.
        _evidencePanel.Visible = !compact;

        // Compact mode pins the identity panel to a fixed width.
        if (compact)
            _identityPanel.Width = 320;
    }

    private void SetVerdictBanner(DecisionOutcome decision, ScanSession session)
    {
        // Background color encodes verdict.
        var bannerColor = decision.Verdict switch
        {
            DecisionVerdict.Allow => _theme.Colors.VerdictAllow,
            DecisionVerdict.Deny => _theme.Colors.VerdictDeny,
            DecisionVerdict.ManualReview => _theme.Colors.VerdictReview,
            DecisionVerdict.Error => _theme.Colors.VerdictError,
            _ => _theme.Colors.VerdictError,
        };

        // Ban and watch lists override the verdict color on any verdict, including allow.
        // A ban match on an allow scan means the ID is fine but the person is banned.
        if (decision.Reasons.Contains(ReviewReason.BanListMatch))
            bannerColor = _theme.Colors.BadgeBan;
        else if (decision.Reasons.Contains(ReviewReason.WatchListMatch))
            bannerColor = _theme.Colors.BadgeWatch;
        else if (decision.Verdict == DecisionVerdict.Allow
                 && decision.Reasons.Contains(ReviewReason.DuplicateScan))
            bannerColor = _theme.Colors.AlertDuplicate;

        _verdictBanner.BackColor = bannerColor;
        _verdictSentence.Text = DisplayFormatters.FormatVerdictSentence(decision, session);

        // Remember the computed banner color for the banner flash.
        _flashFromColor = bannerColor;

        // Only a banner with something to say gets screen space. ALLOW with no reasons
        // hides the banner block entirely.
        bool hasBadgesOrAlert = decision.Reasons.Count > 0;
        // Only Allow with zero reasons hides the banner. Any reason, even on Allow, keeps it. Deny
        // with an empty reasons list still shows it.
        bool commandReady = decision.Verdict == DecisionVerdict.Allow && !hasBadgesOrAlert;
        _verdictBanner.Visible = !commandReady;

        // Populate badges
        PopulateBadges(decision, session);
    }

    private void UpdateSubBanners(DecisionOutcome decision, ScanSession session)
    {
        // Expired banner — shown unless expiry is the leading reason of the decision.
        bool expired = decision.Reasons.Contains(ReviewReason.ExpiredId);
        // Expiry that leads the reasons list keeps this banner hidden. Expiry listed behind
        // another reason still shows it.
        bool dobOnlyExpiredBasis = decision.Reasons.Count > 0
                                   && decision.Reasons[0] == ReviewReason.ExpiredId;
        _expiredBanner.Visible = expired && !dobOnlyExpiredBasis;

        // Duplicate banner
        bool isDuplicate = decision.Reasons.Contains(ReviewReason.DuplicateScan);
        _duplicateBanner.Visible = isDuplicate;
        if (isDuplicate)
        {
            var detail = session.RecentDuplicateAlert;
            // Blank detail falls back to the fixed duplicate message; otherwise the detail is
            // upper-cased inside the markers.
            _duplicateLabel.Text = string.IsNullOrWhiteSpace(detail)
                ? "!!  RECENT DUPLICATE SCAN  !!"
                : $"!!  {detail.ToUpperInvariant()}  !!";
        }

        // Fraud banner — shown only when visual OCR is enabled and the comparison flagged
        // something; otherwise it stays fully hidden.
        bool ocrEnabled = SafeLoadSettings().OcrVisualEnabled;
        DisplayFormatters.FraudBanner fraudBanner = DisplayFormatters.BuildFraudBanner(decision);
        if (ocrEnabled && fraudBanner.Band != DisplayFormatters.FraudBannerBand.Hidden)
        {
            // Fail uses the fail colour; any other shown band uses the warn colour.
            _fraudBanner.BackColor = fraudBanner.Band == DisplayFormatters.FraudBannerBand.Fail
                ? _theme.Colors.AlertFraudFail
                : _theme.Colors.AlertFraudWarn;
            _fraudBannerLabel.Text = $"!!  {fraudBanner.Title}  —  {fraudBanner.Detail}  !!";
            _fraudBanner.Visible = true;
        }
        else
        {
            // Clearing the text keeps a hidden banner from carrying a previous scan's message.
            _fraudBanner.Visible = false;
            _fraudBannerLabel.Text = string.Empty;
        }

        // Cross-bridge banner — shows when another bridge scanned this ID; hidden otherwise.
        UpdateCrossBridgeBanner(session);

        // Address/State mismatch banner — shows when the cross-checker reports findings;
        // hidden otherwise.
        UpdateAddressMismatchBanner(session);

        // Crop warning banner — shows when the document is suspected to be a partial crop;
        // hidden otherwise.
        UpdateCropWarningBanner(session);
    }

    private void UpdateCropWarningBanner(ScanSession session)
    {
        var cw = DisplayFormatters.BuildCropReliabilityWarning(session);
        if (!cw.ShouldWarn)
        {
            _cropWarningBanner.Visible = false;
            _cropWarningLabel.Text = string.Empty;
            return;
        }
        _cropWarningLabel.Text = cw.Message;
        _cropWarningBanner.Visible = true;
    }

    /// <summary>
    /// Shows <see cref="_crossBridgeBanner"/> when the detector populated an alert
    /// on the current session. The message names the OTHER bridge when its display
    /// name is known (operator-friendly), falling back to the serial otherwise.
    /// </summary>
    /// <remarks>
    /// The elapsed time is clamped to at least one minute so the message stays grammatical.
    /// </remarks>
    private void UpdateCrossBridgeBanner(ScanSession session)
    {
        CrossBridgeAlert? alert = session.CrossBridgeAlert;
        if (alert is null)
        {
            _crossBridgeBanner.Visible = false;
            _crossBridgeLabel.Text = string.Empty;
            return;
        }

        // Prefer the human display name; never show the raw serial to operators when a
        // name is available.
        string otherBridge = !string.IsNullOrWhiteSpace(alert.OtherStationName)
            ? alert.OtherStationName!
            : (!string.IsNullOrWhiteSpace(alert.OtherSerial) ? $"serial {alert.OtherSerial}" : "another bridge");

        // Zero or negative minutes render as "1 MINUTE AGO".
        int minutes = alert.MinutesAgo < 1 ? 1 : alert.MinutesAgo;
        string elapsed = minutes == 1 ? "1 MINUTE" : $"{minutes} MINUTES";
        _crossBridgeLabel.Text =
            $"!!  CROSS-BRIDGE ALERT — ALSO SCANNED AT {otherBridge.ToUpperInvariant()} {elapsed} AGO  !!";
        _crossBridgeBanner.Visible = true;
    }

    private void UpdateAddressMismatchBanner(ScanSession session)
    {
        IReadOnlyList<AddressStateFinding> findings = AddressStateCrossChecker.Evaluate(session);
        if (findings.Count == 0)
        {
            _addressMismatchBanner.Visible = false;
            _addressMismatchLabel.Text = string.Empty;
            return;
        }

        _addressMismatchLabel.Text = BuildAddressMismatchText(findings);
        _addressMismatchBanner.Visible = true;
    }

    /// <summary>
    /// Compose the alert string from a non-empty finding set. Pure so a unit test can pin
    /// the operator-facing text without spinning up WinForms.
    /// </summary>
    internal static string BuildAddressMismatchText(IReadOnlyList<AddressStateFinding> findings)
    {
        ArgumentNullException.ThrowIfNull(findings);
        // An empty set returns an empty string, not the header alone.
        if (findings.Count == 0) return string.Empty;

        var sb = new System.Text.StringBuilder();
        // Example with one finding: the header line, then a line reading • State: "NY" vs SDK
        // "NJ".
        sb.Append("⚠  ADDRESS / STATE MISMATCH DETECTED");
        foreach (AddressStateFinding f in findings)
        {
            sb.Append('\n');
            sb.Append("• ");
            sb.Append(f.Field);
            sb.Append(": \"");
            sb.Append(f.BarcodeValue);
            sb.Append("\" vs SDK \"");
            sb.Append(f.VendorValue);
            sb.Append('"');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Re-applies label font sizes from <see cref="_baseFontSizes"/> scaled by the resolution
    /// factor from <see cref="ComputeResponsiveScale"/>. Returns without work when the scale
    /// has not changed meaningfully (<c>&lt; 0.01f</c> delta), and skips labels whose font
    /// already has the scaled size.
    /// </summary>
    internal void ApplyResponsiveScale()
    {
        // Clamp to a minimum font so a small window can never shrink labels to an
        // unreadable size.
        const float MinimumFontSize = 8f;

        float newScale = ComputeResponsiveScale(ClientSize.Width);
        // The whole pass is skipped when the tier is unchanged, so resizing within one width tier
        // creates no new fonts.
        if (Math.Abs(newScale - _currentScale) < 0.01f) return;
        _currentScale = newScale;

        foreach (var (label, baseSize) in _baseFontSizes)
        {
            // Example: width 2000 gives scale 1.20, so base 10 becomes 12 and base 6 becomes 7.2,
            // clamped up to 8.
            float scaled = Math.Max(MinimumFontSize, baseSize * newScale);
            if (Math.Abs(label.Font.Size - scaled) < 0.01f) continue;
            label.Font = new Font(label.Font.FontFamily, scaled, label.Font.Style);
        }
    }

    /// <summary>
    /// Returns the responsive font-size factor for a given client width. Pure so a unit test
    /// can pin the 2400/2000/1600/default tier thresholds without instantiating a WinForms control.
    /// </summary>
    internal static float ComputeResponsiveScale(int clientWidth)
    {
        // Thresholds are inclusive: 1599 gives 1.0 and 1600 gives 1.10.
        if (clientWidth >= 2400) return 1.30f;
        if (clientWidth >= 2000) return 1.20f;
        if (clientWidth >= 1600) return 1.10f;
        return 1.0f;
    }

    /// <summary>
    /// Identity-panel width as a fraction of the body panel for the current layout breakpoint.
    /// Pure so a unit test can pin every tier without a live layout.
    /// </summary>
    internal static float ComputeIdentityPanelWidthFraction(int clientWidth)
    {
        // Inclusive breakpoints: 1279 gives 0.38, 1280 gives 0.45, 1600 gives 0.55.
        if (clientWidth >= 1600) return 0.55f;
        if (clientWidth >= 1280) return 0.45f;
        return 0.38f;
    }

    /// <summary>
    /// Responsive evidence-panel height: the lookup height while the unknown-lookup panel is
    /// visible, otherwise a shorter height on short viewports and the default height elsewhere.
    /// Pure so tests pin every tier without instantiating a WinForms control.
    /// </summary>
    internal static int ComputeEvidencePanelHeight(int clientHeight, bool unknownLookupVisible = false)
    {
        // A visible lookup panel takes precedence over viewport height.
        if (unknownLookupVisible)
            return EvidencePanelLookupHeight;
        return clientHeight < EvidencePanelShortViewportThreshold
            ? EvidencePanelShortHeight
            : EvidencePanelDefaultHeight;
    }

    private void PopulateBadges(DecisionOutcome decision, ScanSession session)
    {
        // Ban and watch chips are independent, so both can show at once.
        _banChip.Visible = decision.Reasons.Contains(ReviewReason.BanListMatch);
        _watchChip.Visible = decision.Reasons.Contains(ReviewReason.WatchListMatch);

        // Verified badge — NULL means no verification was attempted: keep the chip hidden
        // rather than asserting UNVERIFIED, which would conflate "not checked" with
        // "failed the check".
        switch (session.ProfileVerified)
        {
            // A nullable bool switch: true and false show the chip, null hides it.
            case true:
                _verifiedChip.Text = "VERIFIED";
                _verifiedChip.BackColor = _theme.Colors.VerdictAllow;
                _verifiedChip.Visible = true;
                break;
            case false:
                _verifiedChip.Text = "UNVERIFIED";
                _verifiedChip.BackColor = _theme.Colors.VerdictReview;
                _verifiedChip.Visible = true;
                break;
            default:
                _verifiedChip.Visible = false;
                break;
        }
    }

    private static Label CreateIdentityLabel(
        IThemeProvider theme,
        float fontSize,
        FontStyle style,
        Color foreColor) => new()
        {
            Font = new Font(theme.FontFamily, fontSize, style),
            ForeColor = foreColor,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 2, 8, 2),
            TextAlign = ContentAlignment.MiddleLeft,
        };

    private Label AddLabelValueRow(
        TableLayoutPanel grid,
        IThemeProvider theme,
        string labelText,
        Control valueControl,
        int row,
        Label? statusLabel = null)
    {
        // A supplied statusLabel is placed instead of a new label and takes labelText. Column 0
        // holds the label and column 1 the value.
        var label = statusLabel ?? new Label
        {
            Text = labelText,
            Font = new Font(theme.FontFamily, theme.FontSizeSmall, FontStyle.Bold),
            ForeColor = theme.Colors.TextSecondary,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 6, 16, 2),
            TextAlign = ContentAlignment.MiddleLeft,
        };
        // A reused statusLabel takes the new label text.
        if (statusLabel is not null) statusLabel.Text = labelText;
        grid.Controls.Add(label, 0, row);
        grid.Controls.Add(valueControl, 1, row);
        return label;
    }

    /// <summary>
    /// Chips start hidden; PopulateBadges reveals them per decision.
    /// </summary>
    private static Label CreateListHitChip(IThemeProvider theme, string text, Color backColor) => new()
    {
        Text = text,
        Font = new Font(theme.FontFamily, theme.FontSizeLarge, FontStyle.Bold),
        ForeColor = Color.White,
        BackColor = backColor,
        AutoSize = true,
        Padding = new Padding(10, 4, 10, 4),
        Margin = new Padding(0, 0, 8, 0),
        TextAlign = ContentAlignment.MiddleCenter,
        Visible = false,
    };

    /// <summary>
    /// Refreshes the birthday accent chip from the already-parsed barcode DOB.
    /// <c>Visible = false</c> when the toggle is off, decision isn't Allow, DOB is missing, or
    /// the calendar day falls outside the configured window — no chip at all (no explanatory
    /// filler). The chip fires only on an Allow decision, never on a denied ID.
    /// </summary>
    private void PopulateBirthdayChip(ScanSession session)
    {
        if (!_uiOptions.BirthdayCelebrationEnabled)
        {
            _birthdayChip.Visible = false;
            _birthdayChip.Text = string.Empty;
            return;
        }

        DecisionOutcome? decision = session.Decision;
        DateOnly? dateOfBirth = session.BarcodeData?.DateOfBirth;
        // A missing decision also fails this test, so the chip never shows before a verdict.
        if (decision?.Verdict != DecisionVerdict.Allow || dateOfBirth is null)
        {
            _birthdayChip.Visible = false;
            _birthdayChip.Text = string.Empty;
            return;
        }

        var proximity = BirthdayProximity.Evaluate(
            dateOfBirth.Value, ResolveBirthdayReferenceDay(), _uiOptions.BirthdayCelebrationWindowDays);
        string accent = BirthdayProximity.FormatChipAccent(proximity);
        // An empty accent means the day falls outside the window; each hide path also clears the
        // text.
        if (string.IsNullOrEmpty(accent))
        {
            _birthdayChip.Visible = false;
            _birthdayChip.Text = string.Empty;
            return;
        }

        _birthdayChip.Text = accent;
        _birthdayChip.BackColor = _theme.Colors.AccentSecondary;
        _birthdayChip.Visible = true;
    }

    private void PopulateIdentity(ScanSession session)
    {
        // The == true turns a missing decision into "not banned".
        bool isBanned = session.Decision?.Reasons.Contains(ReviewReason.BanListMatch) == true;

        var fullName = DisplayFormatters.FormatIdentity(session);

        // For a remote bridge-sync scan, append the sending station's name so the operator
        // sees where the scan came from. Ban red still wins; local scans keep the bare name.
        if (session.ScannerFamily == ScannerFamily.Remote
            && !string.IsNullOrWhiteSpace(session.RemoteStationName))
        {
            string bridgeId = session.RemoteStationName.Trim();
            // With an empty formatted name, only the station name shows.
            fullName = string.IsNullOrWhiteSpace(fullName) ? bridgeId : $"{fullName}  ·  {bridgeId}";
        }

        _nameLabel.Text = fullName;
        _nameLabel.ForeColor = isBanned ? _theme.Colors.BadgeBan : _theme.Colors.TextPrimary;

        var identity = IdentityResolver.Resolve(session);
        _dobLabel.Text = DisplayFormatters.FormatDateOfBirthValue(identity.DateOfBirth);
        _idNumberLabel.Text = DisplayFormatters.FormatIdNumberValue(identity.IdNumber);
        _issuerLabel.Text = string.IsNullOrWhiteSpace(identity.IssuingState)
            ? "—" : identity.IssuingState.Trim().ToUpperInvariant();

        if (session.Decision is not null)
        {
            // Gate age — the cloud value once settings sync has delivered one, otherwise
            // the configured fallback.
            int gateAge = _settingsSync is { HasMinAgeFromCloud: true } sync ? sync.EffectiveMinAge : _minAge;

            DisplayFormatters.AgeChip ageChip = DisplayFormatters.BuildAgeChip(
                session.Decision, session, gateAge, today: null);

            _ageChip.Text = ageChip.Text;
            // Unknown chip states fall back to the review colour.
            _ageChip.BackColor = ageChip.State switch
            {
                DisplayFormatters.AgeChipState.Ok => _theme.Colors.VerdictAllow,
                DisplayFormatters.AgeChipState.Underage => _theme.Colors.BadgeBan,
                DisplayFormatters.AgeChipState.Unverified => _theme.Colors.VerdictReview,
                _ => _theme.Colors.VerdictReview,
            };
            // Mirror the chip state for tests.
            _ageChipStateForTesting = ageChip.State;
            _ageChip.Visible = true;
        }
        else
        {
            _ageChip.Text = string.Empty;
            _ageChip.Visible = false;
        }

        // Birthday accent chip — a sibling to AGE, hidden in every case it does not apply
        // and never shown on a denied scan.
        PopulateBirthdayChip(session);

        _sexLabel.Text = DisplayFormatters.FormatSexValue(identity.Sex);
        _documentTypeLabel.Text = DisplayFormatters.FormatDocumentTypeValue(identity.DocumentType);

        // Nationality — only a genuine FOREIGN nationality renders. A value equal to the
        // issuing state is noise, so the row stays hidden rather than showing a filler.
        string? nationality = string.IsNullOrWhiteSpace(identity.Nationality) ? null : identity.Nationality;
        // Comparison ignores case and surrounding whitespace, so "us " equals "US" and hides the
        // row. A nationality with no issuing state counts as foreign.
        string? natKey = nationality?.Trim().ToUpperInvariant();
        string? issuerKey = identity.IssuingState?.Trim().ToUpperInvariant();
        bool foreignNationality = !string.IsNullOrEmpty(natKey)
                                  && !string.Equals(natKey, issuerKey, StringComparison.Ordinal);

        _countryLabel.Text = foreignNationality
            ? DisplayFormatters.FormatNationalityValue(nationality)
            : "—";
        // The row caption and value hide together so no orphan caption remains.
        _countryLabel.Visible = foreignNationality;
        _countryRowLabel.Visible = foreignNationality;

        _expirationLabel.Text = DisplayFormatters.FormatExpirationValue(identity.ExpirationDate);

        // Military strip — military service IDs carry Branch + Rank;
        // only render the line for those scans so civilian ID rows are unaffected.
        string militaryStrip = DisplayFormatters.FormatMilitaryStrip(identity.Branch, identity.Rank);
        _militaryStripLabel.Text = militaryStrip;
        _militaryStripLabel.Visible = !string.IsNullOrEmpty(militaryStrip);
    }

    private void PopulateStatus(ScanSession session)
    {
        // A repeated populate for the same session must not cancel and relaunch the
        // already-running status lookup. Only a new session retriggers it.
        if (LookupAlreadyDispatchedForSession(_loyaltyCts, _statusBoundSessionId, session.SessionId))
            return;

        // Cancel comes before Dispose so the running lookup observes cancellation; the field is
        // cleared so no later call touches the disposed source.
        _loyaltyCts?.Cancel();
        _loyaltyCts?.Dispose();
        _loyaltyCts = null;
        _loyaltyRefreshTask = null;

        LoyaltyTierIdentity? identity = _loyalty is null ? null : LoyaltyTierController.ResolveIdentity(session);
        // Rebinding here is what makes an in-flight lookup from the previous session fail its
        // ReferenceEquals checks. When _loyalty is null the binding becomes null, which also
        // invalidates any older completion.
        _statusBoundIdentity = identity;
        _statusBoundSessionId = session.SessionId;

        _statusLabel.Visible = false;
        _statusValue.Visible = false;
        _statusValue.Text = string.Empty;

        if (identity is null) return;

        _loyaltyCts = new CancellationTokenSource();
        _loyaltyRefreshTask = RefreshCurrentTierAsync(identity, _loyaltyCts.Token);
        // The task is kept in _loyaltyRefreshTask; failures are caught inside and never surface
        // here.
        _ = _loyaltyRefreshTask;
    }

    /// <summary>
    /// Reads the member's current loyalty tier and renders it via
    /// <see cref="LoyaltyTierController.FormatTierDisplay"/>. The REWARDS TIER row stays
    /// hidden when there is no tier or the lookup fails.
    /// </summary>
    private async Task RefreshCurrentTierAsync(LoyaltyTierIdentity identity, CancellationToken ct)
    {
        string? tier;
        try
        {
            tier = await _loyalty!.GetCurrentTierAsync(identity, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Loyalty tier pre-populate failed; leaving REWARDS TIER hidden");
            return;
        }

        if (ct.IsCancellationRequested)
            return;

        // A newer session may have rebound the status row while this lookup awaited —
        // a stale completion must not render the previous guest's tier.
        if (!ReferenceEquals(_statusBoundIdentity, identity))
            return;

        void ApplyTier()
        {
            if (ct.IsCancellationRequested || !ReferenceEquals(_statusBoundIdentity, identity))
                return;

            if (string.IsNullOrWhiteSpace(tier))
            {
                _statusLabel.Visible = false;
                _statusValue.Visible = false;
                _statusValue.Text = string.Empty;
                return;
            }

            _statusValue.Text = LoyaltyTierController.FormatTierDisplay(tier.Trim());
            _statusLabel.Visible = true;
            _statusValue.Visible = true;
        }

        // Marshal back to the WinForms thread; the await continuation can run on a thread-pool thread.
        if (IsHandleCreated && InvokeRequired)
            BeginInvoke(new Action(ApplyTier));
        else
            ApplyTier();
    }

    private void PopulateRecentVisits(ScanSession session)
    {
        // A repeated populate for the same session keeps the lookup already in flight.
        if (LookupAlreadyDispatchedForSession(_recentVisitsCts, _recentVisitsBoundSessionId, session.SessionId))
            return;

        _recentVisitsCts?.Cancel();
        _recentVisitsCts?.Dispose();
        _recentVisitsCts = null;
        // The session id is bound before any early return. A late render from an earlier session
        // is then dropped even when this session launches no lookup of its own.
        _recentVisitsBoundSessionId = session.SessionId;

        _recentVisitsPanel.Visible = false;
        _recentVisitsBodyLabel.Text = string.Empty;

        if (_recentVisits is null) return;

        ExtractedBarcodeData? barcode = session.BarcodeData;
        if (barcode is null) return;

        // The lookup receives these values captured at dispatch, not the session object.
        string? idNumber = barcode.IdNumber;
        string? firstName = barcode.FirstName;
        string? lastName = barcode.LastName;
        DateOnly? dob = barcode.DateOfBirth;

        // The lookup needs an ID number, or a full name together with a date of birth.
        bool hasLookupKey = !string.IsNullOrWhiteSpace(idNumber)
                            || (!string.IsNullOrWhiteSpace(firstName)
                                && !string.IsNullOrWhiteSpace(lastName)
                                && dob.HasValue);
        if (!hasLookupKey) return;

        _recentVisitsCts = new CancellationTokenSource();
        _ = RefreshRecentVisitsAsync(session.SessionId, idNumber, firstName, lastName, dob, _recentVisitsCts.Token);
    }

    /// <summary>
    /// Reads the recent visits for the scanned identity within a 3000 ms budget and renders
    /// them into <see cref="_recentVisitsPanel"/>. Offline, a timed-out read or an unavailable
    /// cloud read render a "History unavailable" state instead; no prior visits render a
    /// placeholder line.
    /// </summary>
    /// <remarks>
    /// The panel is display-only context: it never blocks a verdict and never throws into UI.
    /// </remarks>
    private async Task RefreshRecentVisitsAsync(
        string sessionId,
        string? idNumber,
        string? firstName,
        string? lastName,
        DateOnly? dob,
        CancellationToken ct)
    {
        // Offline — no need to wait for the cloud.
        if (_connectivity is { IsOnline: false })
        {
            RenderRecentVisitsBody(sessionId, "History unavailable (offline)", ct);
            return;
        }

        string? errorState = null;
        // The read runs under a linked budget so a slow cloud read cannot leave the panel
        // waiting indefinitely.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(TimeSpan.FromMilliseconds(3000));
        IReadOnlyList<RecentVisitEntry>? rows = null;
        try
        {
            RecentVisitsOutcome fetchOutcome = await _recentVisits!.GetRecentForIdentityAsync(
                idNumber, firstName, lastName, dob, maxResults: 5, sessionId, budget.Token).ConfigureAwait(false);

            // Distinct no-history vs cloud-unavailable: an unavailable read is NOT
            // "no prior visits".
            if (fetchOutcome.Status == RecentVisitsStatus.Unavailable)
                errorState = "History unavailable";
            else
                rows = fetchOutcome.Visits;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return; // Superseded or closed mid-fetch.
        }
        catch (OperationCanceledException)
        {
            // The budget fired with the read still in flight.
            errorState = "History unavailable (timed out)";
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Recent visits cloud read failed; surfacing 'unavailable' row");
            errorState = "History unavailable";
        }

        if (ct.IsCancellationRequested) return;
        // Drop a stale render rather than paint one session's visits behind the next
        // session's identity fields.
        if (!string.Equals(_recentVisitsBoundSessionId, sessionId, StringComparison.Ordinal))
            return;

        // An error state wins over rows. A null or empty row list gives the placeholder, so an
        // unavailable read is never shown as "no prior visits".
        string text = errorState
                      ?? (rows is { Count: > 0 }
                          ? BuildRecentVisitsText(rows)
                          : "—  (no prior visits)");

        RenderRecentVisitsBody(sessionId, text, ct);
    }

    /// <summary>
    /// Applies the body string to the panel on the UI thread, dropping it when the lookup
    /// was cancelled or the view is bound to another session by then.
    /// </summary>
    private void RenderRecentVisitsBody(string sessionId, string body, CancellationToken ct)
    {
        void Render()
        {
            // Both checks repeat on the UI thread because the session can be rebound between the
            // continuation's own checks and this queued call.
            if (ct.IsCancellationRequested) return;
            // Only render the body if this control is still bound to the session
            // whose lookup just completed. A new scan replaces
            // _recentVisitsBoundSessionId; the stale continuation must NOT paint
            // the previous member's rows over the new member's screen.
            if (!string.Equals(_recentVisitsBoundSessionId, sessionId, StringComparison.Ordinal)) return;
            _recentVisitsBodyLabel.Text = body;
            _recentVisitsPanel.Visible = true;
        }

        if (IsHandleCreated && InvokeRequired)
        {
            BeginInvoke(new Action(Render));
            return;
        }

        Render();
    }
}
