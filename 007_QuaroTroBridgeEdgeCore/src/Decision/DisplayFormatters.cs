/*
 * Turns a scan decision and its session into the strings and small view records the UI shows:
 * identity and name lines, field labels, age chips, verdict sentences, an alert queue, a fraud
 * banner and a crop-reliability pill. Most methods read a DecisionOutcome's verdict and reason
 * list together with the ScanSession's barcode data, watch/ban result, face result and scanner
 * family. The verdict sentence, alert queue and fraud banner each rank the same reasons by their
 * own rules, so for one decision they can lead with different reasons. All ages come from one
 * whole-years routine, measured against the local date unless a date is passed in. Missing field
 * values render as an em dash placeholder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.WatchBan;
namespace QuaroTro.Bridge.Edge.Core.Decision;

/// <summary>
/// Stateless helpers plus the view records they return; every member is static and can be called in
/// any order.
/// </summary>
public static class DisplayFormatters
{
    /// <summary>
    /// Resolves the session through IdentityResolver and then formats the result with the overload
    /// below, so both entry points produce the same line.
    /// </summary>
    public static string FormatIdentity(ScanSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return FormatIdentity(IdentityResolver.Resolve(session));
    }

    /// <summary>
    /// Builds a line such as "Jane Doe  |  CA", joined with a padded pipe; an identity flagged
    /// low-trust gets "  (OCR)" appended, for example "Jane Doe  |  CA  (OCR)".
    /// </summary>
    public static string FormatIdentity(ResolvedIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);

        // An identity without data short-circuits here, before the name or state is looked at.
        if (!identity.HasData)
        {
            return "Identity unavailable";
        }

        var parts = new List<string>();
        var name = FormatName(identity);
        if (!string.IsNullOrEmpty(name))
        {
            parts.Add(name);
        }

        // The issuing state is added as given, not trimmed or case-normalized.
        if (!string.IsNullOrEmpty(identity.IssuingState))
        {
            parts.Add(identity.IssuingState);
        }

        // For a verdict produced from printed text, the parenthetical
        // confidence badge travels on the identity the banner actually renders.
        var identityLine = parts.Count > 0
            ? string.Join("  |  ", parts)
            : "Identity unavailable";

        // The OCR badge is only added when a name or state was rendered, so the fallback text
        // "Identity unavailable" never carries the badge.
        return identity.IsLowTrust && parts.Count > 0
            ? $"{identityLine}  (OCR)"
            : identityLine;
    }

    public static string FormatName(ResolvedIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        return FormatName(identity.FirstName, identity.MiddleName, identity.LastName);
    }

    public static string FormatName(string? firstName, string? lastName) => FormatName(firstName, null, lastName);

    /// <summary>
    /// Any part may be null or blank; the joined string is split on whitespace with empty entries
    /// dropped, so a null middle name or stray spaces leave no double gaps. Example: ("MARY", null,
    /// "  SMITH ") gives "mary smith" and then "Mary Smith".
    /// </summary>
    public static string FormatName(string? firstName, string? middleName, string? lastName)
    {
        var fullName = $"{firstName} {middleName} {lastName}";
        // A null separator array splits on every whitespace character, not only spaces.
        var parts = fullName.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return string.Empty;
        }

        // Lowercasing first matters because TextInfo.ToTitleCase leaves words that are entirely
        // uppercase unchanged as acronyms; without it "MARY" would stay "MARY".
        var normalized = string.Join(' ', parts).ToLowerInvariant();
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(normalized);
    }

    /// <summary>
    /// The chip state comes from the decision's Underage reason, not from comparing the computed
    /// age with minAge. minAge only appears in the chip text. Passing today pins the age to a fixed
    /// day, for example in tests.
    /// </summary>
    public static AgeChip BuildAgeChip(DecisionOutcome decision, ScanSession? session, int minAge, DateOnly? today = null)
    {
        ArgumentNullException.ThrowIfNull(decision);

        // Only the barcode's date of birth is used; with no barcode data or no DOB the chip is
        // Unverified, whatever the verdict.
        var dob = session?.BarcodeData?.DateOfBirth;
        if (dob is null)
        {
            return new AgeChip("AGE UNVERIFIED — CHECK ID MANUALLY", AgeChipState.Unverified);
        }

        var age = ComputeDisplayAge(dob.Value, today ?? LocalToday());
        // Example: DOB 2006-03-10, today 2024-03-09 and an Underage reason, with minAge 21, gives
        // "UNDER 21 — 17 YEARS OLD".
        if (decision.Reasons.Contains(ReviewReason.Underage))
        {
            return new AgeChip($"UNDER {minAge} — {age} YEARS OLD", AgeChipState.Underage);
        }

        return new AgeChip($"AGE: {age}", AgeChipState.Ok);
    }

    /// <summary>
    /// Uses the machine's local calendar date, not UTC.
    /// </summary>
    public static DateOnly LocalToday() => DateOnly.FromDateTime(DateTime.Today);

    public static int ComputeDisplayAge(DateOnly dob) => ComputeDisplayAge(dob, LocalToday());

    /// <summary>
    /// Whole years completed. The year difference is reduced by one when this year's birthday has
    /// not yet arrived. Example: DOB 2000-06-15 and today 2024-06-14 give 24, but 2000-06-15 is
    /// later than 2000-06-14, so the result is 23; on 2024-06-15 the dates are equal and the result
    /// is 24.
    /// </summary>
    public static int ComputeDisplayAge(DateOnly dob, DateOnly today)
    {
        var age = today.Year - dob.Year;
        // today.AddYears(-age) is today moved back the candidate number of years. For a 29
        // February DOB with today 2025-02-28: 21 years back is 2004-02-28, which is earlier than
        // the DOB, so the result is 20 until 1 March.
        if (dob > today.AddYears(-age))
        {
            age--;
        }

        return age;
    }

    /// <summary>
    /// The labelled variants ("Age: ", "DOB: ", "Sex: " and so on) pair with the ...Value variants,
    /// which return just the value or a bare em dash.
    /// </summary>
    public static string FormatAge(DateOnly? dob, DateOnly? today = null) =>
        dob is null ? "Age: —" : $"Age: {ComputeDisplayAge(dob.Value, today ?? LocalToday())}";

    /// <summary>
    /// The "MMM dd, yyyy" pattern is formatted with the current culture, so month abbreviations
    /// follow the thread's culture.
    /// </summary>
    public static string FormatDateOfBirth(DateOnly? dob) =>
        dob is null ? "DOB: —" : $"DOB: {dob.Value:MMM dd, yyyy}";

    public static string FormatDateOfBirthValue(DateOnly? dob) =>
        dob is null ? "—" : dob.Value.ToString("MMM dd, yyyy");

    /// <summary>
    /// Sex codes are trimmed and uppercased but not mapped, so "f " shows as "Sex: F".
    /// </summary>
    public static string FormatSex(string? sex) =>
        string.IsNullOrWhiteSpace(sex) ? "Sex: —" : $"Sex: {sex.Trim().ToUpperInvariant()}";

    public static string FormatSexValue(string? sex) =>
        string.IsNullOrWhiteSpace(sex) ? "—" : sex.Trim().ToUpperInvariant();

    public static string FormatDocumentType(string? documentType) =>
        string.IsNullOrWhiteSpace(documentType) ? "Document: —" : $"Document: {FormatDocumentTypeValue(documentType)}";

    /// <summary>
    /// Maps known document-type codes to readable names after trimming and uppercasing. Unknown
    /// codes come back in that normalized form, so " dl " gives "Driver License" and "xy" gives
    /// "XY".
    /// </summary>
    public static string FormatDocumentTypeValue(string? documentType)
    {
        if (string.IsNullOrWhiteSpace(documentType))
        {
            return "—";
        }

        var normalized = documentType.Trim().ToUpperInvariant();
        return normalized switch
        {
            "DL" => "Driver License",
            "PA" or "PS" or "PD" or "PASSPORT" or "P" => "Passport",
            "IP" => "Passport Card",
            "ID" or "IC" or "AC" or "C" or "I" => "ID Card",
            "V" => "Visa",
            _ => normalized
        };
    }

    public static string FormatNationality(string? nationality) =>
        string.IsNullOrWhiteSpace(nationality) ? "Country: —" : $"Country: {nationality.Trim().ToUpperInvariant()}";

    public static string FormatNationalityValue(string? nationality) =>
        string.IsNullOrWhiteSpace(nationality) ? "—" : nationality.Trim().ToUpperInvariant();

    /// <summary>
    /// Returns an empty string when both inputs are blank, so callers can test for an empty result
    /// to hide the strip.
    /// </summary>
    public static string FormatMilitaryStrip(string? branch, string? rank)
    {
        var hasBranch = !string.IsNullOrWhiteSpace(branch);
        var hasRank = !string.IsNullOrWhiteSpace(rank);
        if (!hasBranch && !hasRank)
        {
            return string.Empty;
        }

        // With both present the strip reads "BRANCH — RANK", for example "ARMY — SGT" from " army
        // " and "sgt".
        if (hasBranch && hasRank)
        {
            return $"{branch!.Trim().ToUpperInvariant()} — {rank!.Trim().ToUpperInvariant()}";
        }

        return hasRank ? rank!.Trim().ToUpperInvariant() : branch!.Trim().ToUpperInvariant();
    }

    public static string FormatExpiration(DateOnly? expiration) =>
        expiration is null ? "Expires: —" : $"Expires: {expiration.Value:MMM dd, yyyy}";

    public static string FormatExpirationValue(DateOnly? expiration) =>
        expiration is null ? "—" : expiration.Value.ToString("MMM dd, yyyy");

    /// <summary>
    /// The ID number is only trimmed; its case and inner spacing are kept.
    /// </summary>
    public static string FormatIdNumberValue(string? idNumber) =>
        string.IsNullOrWhiteSpace(idNumber) ? "—" : idNumber.Trim();

    /// <summary>
    /// Coarse elapsed-time badge. Integer division truncates, so 59 gives "DUP &lt;1min", 125 gives
    /// "DUP 2min" and 7199 gives "DUP 1hr". Zero or negative input also falls under the first
    /// branch.
    /// </summary>
    public static string FormatDuplicateBadge(int seconds)
    {
        if (seconds < 60)
        {
            return "DUP <1min";
        }

        if (seconds < 3600)
        {
            return $"DUP {seconds / 60}min";
        }

        return $"DUP {seconds / 3600}hr";
    }

    /// <summary>
    /// Full-width outcome sentence. When a single underage signal is the verdict reason,
    /// prefer "UNDERAGE (age)" so it matches the ageChip.
    /// </summary>
    public static string FormatVerdictSentence(DecisionOutcome decision, ScanSession? session = null)
    {
        ArgumentNullException.ThrowIfNull(decision);

        // Unlike BuildAgeChip, the age here is always measured against LocalToday.
        var dob = session?.BarcodeData?.DateOfBirth;
        int? age = dob is null ? null : ComputeDisplayAge(dob.Value);
        // The primary reason is the first one in list order, skipping OrientationLowConfidence.
        // Casting to the nullable type makes an empty list give null rather than the enum's zero
        // member, which would read as a real reason.
        var primary = decision.Reasons
            .Where(r => r != ReviewReason.OrientationLowConfidence)
            .Cast<ReviewReason?>()
            .FirstOrDefault();

        // Reasons that are not listed fall to the last arm and show their enum name in uppercase.
        // A null primary, or JurisdictionSparseOcrTrusted with no DOB, leaves the fragment null so
        // the fallbacks below apply.
        var sentenceFragment = primary switch
        {
            ReviewReason.Underage => age is { } a ? $"UNDERAGE ({a})" : "UNDERAGE",
            ReviewReason.ExpiredId => decision.Reasons.Contains(ReviewReason.DuplicateScan)
                ? "EXPIRED ID · DUPLICATE SCAN"
                : "EXPIRED ID",
            ReviewReason.BanListMatch => BuildListMatchSentence("BAN LIST MATCH", session?.WatchBanResult?.BanEntry?.Reason),
            ReviewReason.WatchListMatch => BuildListMatchSentence("WATCH LIST MATCH", session?.WatchBanResult?.WatchEntry?.Reason),
            ReviewReason.FraudScoreHigh => "STAFF CHECK — VERIFY ID",
            ReviewReason.FraudScoreMedium => "STAFF CHECK — REVIEW ID",
            ReviewReason.OcrLowConfidence => "LOW CONFIDENCE OCR",
            ReviewReason.OcrDisagreement => "OCR / BARCODE DISAGREE",
            ReviewReason.OcrPrintedIdentity => "BARCODE NOT READ — VERIFY PRINTED FIELDS",
            ReviewReason.BarcodeUnreadable => "BARCODE UNREADABLE",
            ReviewReason.DobUnresolvable => "UNKNOWN SCAN — VERIFY MANUALLY",
            ReviewReason.StaleBanCache => "STALE BAN CACHE",
            ReviewReason.StaleWatchCache => "STALE WATCH CACHE",
            ReviewReason.DuplicateScan => "DUPLICATE SCAN",
            ReviewReason.PartialCapture => "PLEASE RESCAN",
            ReviewReason.AuthenticityNotEstablished => "INCOMPLETE SECURITY SCAN — VERIFY",
            ReviewReason.NetworkOffline => "NETWORK OFFLINE",
            ReviewReason.HardwareDegraded => "HARDWARE DEGRADED",
            ReviewReason.WebcamUnavailable => "NO WEBCAM",
            ReviewReason.HandheldNoImageEvidence => "NO IMAGE EVIDENCE",
            ReviewReason.ScannerFault => "SCANNER FAULT",
            ReviewReason.VendorSecurityCheck => "SECURITY CHECK FAILED",
            ReviewReason.VendorChecksumMismatch => "MRZ CHECKSUM MISMATCH",
            ReviewReason.UnknownDocument => "NOT A RECOGNIZABLE ID",
            ReviewReason.DuplicateCollapsedToPrior => "REPEAT SCAN — PRIOR VERDICT",
            ReviewReason.DemoCardSentinel => "DEMO CARD — VERIFY MANUALLY",
            ReviewReason.OcrInsufficient => "PRINTED TEXT UNCLEAR — COMPARE TO CARD",
            ReviewReason.JurisdictionSparseOcrTrusted => age is { } jitAge ? $"AGE {jitAge}" : null,
            var other => other?.ToString().ToUpperInvariant(),
        };

        // An Allow with no displayable reason still shows the age, for example "AGE 34".
        if (string.IsNullOrEmpty(sentenceFragment) && decision.Verdict == DecisionVerdict.Allow && age is { } verdictAge)
        {
            sentenceFragment = $"AGE {verdictAge}";
        }

        var verdictSentence = sentenceFragment;
        // When no fragment was built but reasons exist (for example only
        // OrientationLowConfidence), the bare verdict word is shown; with no reasons at all the
        // result can be an empty string.
        return string.IsNullOrEmpty(verdictSentence) && decision.Reasons.Count > 0
            ? FormatVerdictWord(decision.Verdict)
            : verdictSentence ?? string.Empty;
    }

    /// <summary>
    /// Any verdict value outside the four named cases reads as "MANUAL REVIEW".
    /// </summary>
    private static string FormatVerdictWord(DecisionVerdict verdict) => verdict switch
    {
        DecisionVerdict.Allow => "ALLOW",
        DecisionVerdict.Deny => "DENY",
        DecisionVerdict.ManualReview => "MANUAL REVIEW",
        DecisionVerdict.Error => "ERROR",
        _ => "MANUAL REVIEW",
    };

    /// <summary>
    /// Flashing needs both conditions: an Underage reason on a non-Deny verdict does not flash.
    /// </summary>
    public static bool ShouldFlashVerdict(DecisionOutcome decision)
    {
        ArgumentNullException.ThrowIfNull(decision);
        return decision.Verdict == DecisionVerdict.Deny && decision.Reasons.Contains(ReviewReason.Underage);
    }

    /// <summary>
    /// Convenience overload with no address findings, treated as a non-live scan, so the inspect-ID
    /// alert is never produced through it.
    /// </summary>
    public static IReadOnlyList<ScanResultAlert> BuildScanResultAlertQueue(
        DecisionOutcome decision,
        ScanSession? session)
        => BuildScanResultAlertQueue(decision, session, addressFindings: null, isLiveScan: false);

    /// <summary>
    /// Builds alerts in a fixed display order: list match, underage, expired, fraud,
    /// printed-identity inspection, address mismatch, duplicate. A reason that is absent adds
    /// nothing, and a decision with no matching reasons yields an empty list.
    /// </summary>
    public static IReadOnlyList<ScanResultAlert> BuildScanResultAlertQueue(
        DecisionOutcome decision,
        ScanSession? session,
        IReadOnlyList<Scoring.AddressStateFinding>? addressFindings,
        bool isLiveScan = false)
    {
        ArgumentNullException.ThrowIfNull(decision);

        // Seven is only the starting capacity of the list, not a cap on the number of alerts.
        var alerts = new List<ScanResultAlert>(7);
        var reasons = decision.Reasons;
        // The alert name is the raw barcode first and last name, not title-cased; with neither
        // present it reads "Unknown Person".
        var nameText = BuildNameOrUnknown(session);

        // Ban is checked first and watch sits in an else branch, so a session matching both lists
        // raises only the ban alert.
        if (reasons.Contains(ReviewReason.BanListMatch))
        {
            var reasonLine = BuildReasonLine(session?.WatchBanResult?.BanEntry?.Reason);
            var venueLine = BuildNetworkVenueLine(session?.WatchBanResult?.BanEntry?.SourceTenantDisplayName);
            var message = $"This person is on the ban list.\r\n\r\nName: {nameText}{reasonLine}{venueLine}";
            alerts.Add(new ScanResultAlert("BAN LIST ALERT", message, ScanResultAlertKind.BanList));
        }
        else if (reasons.Contains(ReviewReason.WatchListMatch))
        {
            var reasonLine = BuildReasonLine(session?.WatchBanResult?.WatchEntry?.Reason);
            var venueLine = BuildNetworkVenueLine(session?.WatchBanResult?.WatchEntry?.SourceTenantDisplayName);
            var message = $"This person is on the watch list.\r\n\r\nName: {nameText}{reasonLine}{venueLine}";
            alerts.Add(new ScanResultAlert("WATCH LIST ALERT", message, ScanResultAlertKind.WatchList));
        }

        // Branch by ReviewReason.Underage membership so every underage deny raises
        // the alert, whichever decision path produced it.
        if (decision.Reasons.Contains(ReviewReason.Underage))
        {
            // The age and DOB lines are added only when the barcode has a DOB; the alert itself is
            // raised either way.
            var dob = session?.BarcodeData?.DateOfBirth;
            var ageLine = dob is null
                ? string.Empty
                : $"\r\nAge: {ComputeDisplayAge(dob.Value)} years old\r\nDate of Birth: {dob.Value:MMM dd, yyyy}";
            var message = $"This person is under the minimum age.\r\n\r\nName: {nameText}{ageLine}";
            alerts.Add(new ScanResultAlert("UNDERAGE ALERT", message, ScanResultAlertKind.Underage));
        }

        // An expired ID that is also a duplicate scan folds the duplicate note into this alert and
        // changes its title; the standalone duplicate alert below skips that case.
        if (reasons.Contains(ReviewReason.ExpiredId))
        {
            var exp = session?.BarcodeData?.ExpirationDate;
            var expLine = exp is null ? string.Empty : $"\r\nExpired: {exp.Value:MMM dd, yyyy}";
            // The session's recorded duplicate text is preferred; when it is blank a generic line
            // is used instead.
            var dupLine = reasons.Contains(ReviewReason.DuplicateScan) && !string.IsNullOrWhiteSpace(session?.RecentDuplicateAlert)
                ? "\r\n" + session.RecentDuplicateAlert.Trim()
                : reasons.Contains(ReviewReason.DuplicateScan)
                    ? "\r\nThis person was scanned recently."
                    : string.Empty;
            var exTitle = reasons.Contains(ReviewReason.DuplicateScan) ? "EXPIRED ID · DUPLICATE SCAN" : "EXPIRED ID ALERT";
            var message = $"This ID is past its expiration date.\r\n\r\nName: {nameText}{expLine}{dupLine}";
            alerts.Add(new ScanResultAlert(exTitle, message, ScanResultAlertKind.ExpiredId));
        }

        // The demo-card signal takes priority over the other fraud reasons, and the branches are
        // exclusive, so at most one fraud alert is raised.
        if (reasons.Contains(ReviewReason.DemoCardSentinel))
        {
            var bullets = DemoCardMismatchPresenter.FormatAlertBullets(session?.BarcodeData);
            var message = "Printed face does not match the barcode.\r\n"
                + "This is the demo-card forgery signal — compare the ID image to the decoded fields.\r\n\r\n"
                + bullets;
            alerts.Add(new ScanResultAlert("STAFF CHECK REQUIRED", message, ScanResultAlertKind.FraudFail));
        }
        else if (reasons.Contains(ReviewReason.FraudScoreHigh)
            || reasons.Contains(ReviewReason.VendorSecurityCheck)
            || reasons.Contains(ReviewReason.VendorChecksumMismatch))
        {
            // High fraud score, vendor security failure and MRZ checksum mismatch share one
            // FraudFail alert, with nothing in its text to tell them apart.
            var message = "Authenticity checks need a staff look before entry.\r\n"
                + $"Compare the face crop to the guest and review Document Analysis.\r\n\r\nName: {nameText}";
            alerts.Add(new ScanResultAlert("STAFF CHECK REQUIRED", message, ScanResultAlertKind.FraudFail));
        }
        else if (reasons.Contains(ReviewReason.FraudScoreMedium))
        {
            var message = "Authenticity checks flagged this ID for review.\r\n"
                + $"Compare the face crop to the guest before accepting.\r\n\r\nName: {nameText}";
            alerts.Add(new ScanResultAlert("STAFF CHECK REQUIRED", message, ScanResultAlertKind.FraudWarning));
        }

        // Barcode-unreadable rescue path. When the barcode could not be read
        // and the verdict is grounded in printed text, staff need the card-inspection
        // cues spelled out — proves the session was not silently OCR-only. Gated to
        // live scans: restored sessions reload alerts through this builder, and
        // surfacing scanner-setup guidance on a re-show of history would be wrong.
        if (isLiveScan
            && reasons.Contains(ReviewReason.OcrPrintedIdentity)
            && HasInspectableCard(session)
            && !alerts.Any(a => a.Kind is ScanResultAlertKind.FraudFail or ScanResultAlertKind.FraudWarning))
        {
            // Raised only when no fraud alert is already queued, so a guest never gets both a
            // fraud alert and this inspection checklist.
            var message = "The barcode could not be read. The fields below were lifted from the printed text, "
                + "so nothing checked them against the card's encoded data.\r\n\r\n"
                + "Inspect the card before accepting:\r\n"
                + "  • Photo matches the guest\r\n"
                + "  • Laminate, edges, and surface are intact\r\n"
                + "  • Raised print and state seal look right\r\n"
                + "  • Printed fields match what is on screen\r\n\r\n"
                + $"Name: {nameText}";
            alerts.Add(new ScanResultAlert("INSPECT THIS ID", message, ScanResultAlertKind.OcrPrintedIdentity));
        }

        // Address/state mismatch warning. Fires when the address or
        // state printed on the document conflicts with the barcode's encoded data.
        // This is a strong indicator of a re-printed front on a mismatched barcode.
        if (addressFindings is { Count: > 0 })
        {
            // Each finding becomes one bullet showing the field, the barcode value and the vendor
            // value, for example  • State: "CA" vs "NV". A null or empty list raises nothing.
            var lines = string.Join("\r\n", addressFindings.Select(f =>
                $"  • {f.Field}: \"{f.BarcodeValue}\" vs \"{f.VendorValue}\""));
            var message = "The document's address or state does not match the barcode.\r\n"
                + "This is a strong indicator of a re-printed front on a mismatched barcode.\r\n\r\n"
                + lines;
            alerts.Add(new ScanResultAlert("ADDRESS / STATE MISMATCH", message, ScanResultAlertKind.AddressStateMismatch));
        }

        // Duplicate scan guidance (single line when not combined with expired).
        if (reasons.Contains(ReviewReason.DuplicateScan) && !reasons.Contains(ReviewReason.ExpiredId))
        {
            // A duplicate on its own gets its own alert, carrying the session's recorded duplicate
            // text when there is any.
            var prev = session?.RecentDuplicateAlert;
            var prevLine = !string.IsNullOrWhiteSpace(prev) ? "\r\n" + prev.Trim() : string.Empty;
            var message = $"This person was scanned recently.\r\n\r\nName: {nameText}{prevLine}";
            alerts.Add(new ScanResultAlert("DUPLICATE SCAN ALERT", message, ScanResultAlertKind.DuplicateScan));
        }

        // The list is returned through the read-only interface.
        return alerts;
    }

    /// <summary>
    /// Only these three scanner families count as having a physical card image for the inspection
    /// checklist.
    /// </summary>
    private static bool HasInspectableCard(ScanSession? session) =>
        session?.ScannerFamily is ScannerFamily.IndustrialOcr or ScannerFamily.RemoteInspection
            or ScannerFamily.Belmeza;

    private static string BuildNameOrUnknown(ScanSession? session)
    {
        var first = session?.BarcodeData?.FirstName;
        var last = session?.BarcodeData?.LastName;
        // Trim removes the joining space when one name part is missing, so "Ann" with a null last
        // name gives "Ann".
        var combined = $"{first} {last}".Trim();
        return string.IsNullOrWhiteSpace(combined) ? "Unknown Person" : combined;
    }

    /// <summary>
    /// The reason and venue helpers return either an empty string or a line that starts with CRLF,
    /// so callers can append them directly after the name.
    /// </summary>
    private static string BuildReasonLine(string? reason)
        => string.IsNullOrWhiteSpace(reason) ? string.Empty : $"\r\nReason: {reason}";

    private static string BuildNetworkVenueLine(string? sourceTenantDisplayName)
        => string.IsNullOrWhiteSpace(sourceTenantDisplayName)
            ? string.Empty
            : $"\r\nNetwork venue: {sourceTenantDisplayName}";

    /// <summary>
    /// Used by the verdict sentence, for example "BAN LIST MATCH — repeated disorder"; a blank
    /// reason leaves just the label.
    /// </summary>
    private static string BuildListMatchSentence(string label, string? reason)
        => string.IsNullOrWhiteSpace(reason)
            ? label
            : $"{label} — {reason}";

    /// <summary>
    /// The first matching reason wins, in this order: FraudScoreHigh, VendorSecurityCheck,
    /// VendorChecksumMismatch, DemoCardSentinel, FraudScoreMedium. The order differs from the alert
    /// queue, where the demo-card signal comes first.
    /// </summary>
    public static FraudBanner BuildFraudBanner(DecisionOutcome decision)
    {
        ArgumentNullException.ThrowIfNull(decision);

        if (decision.Reasons.Contains(ReviewReason.FraudScoreHigh))
        {
            return new FraudBanner(
                FraudBannerBand.Fail,
                "STAFF CHECK: VERIFY ID",
                "Authenticity signals elevated — inspect the ID against the guest carefully.");
        }

        if (decision.Reasons.Contains(ReviewReason.VendorSecurityCheck))
        {
            return new FraudBanner(
                FraudBannerBand.Fail,
                "STAFF CHECK: VERIFY ID",
                "Vendor security check failed — inspect evidence carefully.");
        }

        if (decision.Reasons.Contains(ReviewReason.VendorChecksumMismatch))
        {
            return new FraudBanner(
                FraudBannerBand.Fail,
                "STAFF CHECK: VERIFY ID",
                "MRZ checksum mismatch — inspect evidence carefully.");
        }

        if (decision.Reasons.Contains(ReviewReason.DemoCardSentinel))
        {
            return new FraudBanner(
                FraudBannerBand.Fail,
                "STAFF CHECK: VERIFY ID",
                "Printed face does not match the barcode — compare name and DOB on the ID image to the decoded fields.");
        }

        if (decision.Reasons.Contains(ReviewReason.FraudScoreMedium))
        {
            return new FraudBanner(
                FraudBannerBand.Warning,
                "STAFF CHECK: REVIEW ID",
                "Authenticity signals unusual — inspect the ID carefully before accepting.");
        }

        // With no fraud reason the banner is Hidden, with empty title and detail.
        return new FraudBanner(FraudBannerBand.Hidden, string.Empty, string.Empty);
    }

    /// <summary>
    /// Long explanations for each reason; any value without an arm shows its enum name.
    /// </summary>
    public static string FormatReason(ReviewReason reason) => reason switch
    {
        ReviewReason.Underage => "Underage — visitor does not meet minimum age requirement",
        ReviewReason.ExpiredId => "Expired ID — document is past expiration date",
        ReviewReason.BanListMatch => "Ban list match — visitor is on the ban list",
        ReviewReason.WatchListMatch => "Watch list match — visitor is on the watch list (advisory)",
        ReviewReason.FraudScoreHigh => "Staff check required — authenticity signals elevated; inspect the ID against the guest",
        ReviewReason.FraudScoreMedium => "Staff check required — authenticity signals unusual; inspect the ID carefully before accepting",
        ReviewReason.OcrLowConfidence => "Low OCR confidence — text recognition uncertain",
        ReviewReason.OcrDisagreement => "OCR disagreement — OCR and barcode data conflict",
        ReviewReason.OcrPrintedIdentity => "Barcode not read — identity from printed fields; verify against the card",
        ReviewReason.BarcodeUnreadable => "Barcode unreadable — could not decode document barcode",
        ReviewReason.DobUnresolvable => "Unknown scan — date of birth could not be determined; verify manually",
        ReviewReason.StaleBanCache => "Stale ban cache — ban list has not been synced recently",
        ReviewReason.StaleWatchCache => "Stale watch cache — watch list has not been synced recently",
        ReviewReason.DuplicateScan => "Duplicate scan — same document scanned recently",
        ReviewReason.PartialCapture => "Partial capture — not all document sides captured",
        ReviewReason.AuthenticityNotEstablished => "Incomplete security scan — IR/UV imagery missing; rescan or verify the ID visually",
        ReviewReason.NetworkOffline => "Network offline — using cached data only",
        ReviewReason.HardwareDegraded => "Hardware degraded — scanner or sensor issue",
        ReviewReason.WebcamUnavailable => "Webcam unavailable — live photo not captured",
        ReviewReason.HandheldNoImageEvidence => "Handheld scan — no document images captured",
        ReviewReason.ScannerFault => "Scanner fault — device reported an error condition",
        ReviewReason.OrientationLowConfidence => "Low orientation confidence",
        ReviewReason.VendorSecurityCheck => "Vendor security check failed — IR tamper or authenticity check reported by scanner SDK",
        ReviewReason.VendorChecksumMismatch => "MRZ checksum mismatch — machine-readable zone check digit invalid per scanner SDK",
        ReviewReason.UnknownDocument => "Unknown document — no barcode, MRZ, or readable text detected (not a recognizable ID)",
        ReviewReason.DuplicateCollapsedToPrior => "Repeat scan — verdict carried over from the same person's prior session inside the duplicate window",
        ReviewReason.DemoCardSentinel => "Demo card — printed name and DOB disagree with barcode; not a government-issued ID",
        ReviewReason.CloudVerdictMismatch => "Cloud DLDV mismatch — issuing jurisdiction reports the ID details do not match its records",
        ReviewReason.CloudVerdictVerified => "Cloud DLDV verified — issuing jurisdiction confirmed this ID is on file",
        ReviewReason.OcrInsufficient => "Printed text unclear — compare the ID to the decoded fields (OCR could not cross-check the barcode)",
        ReviewReason.JurisdictionSparseOcrTrusted => "Sparse OCR expected for this jurisdiction — barcode evidence trusted (Manual Review relaxed to Allow)",
        _ => reason.ToString()
    };

    /// <summary>
    /// Text and state for the age chip; State tells the UI which look to use.
    /// </summary>
    public readonly record struct AgeChip(string Text, AgeChipState State);

    /// <summary>
    /// Ok is the zero member, so a default AgeChip reports Ok.
    /// </summary>
    public enum AgeChipState
    {
        Ok,
        Underage,
        Unverified,
    }

    /// <summary>
    /// One queued alert; Kind lets callers filter the queue, as the inspection check does with the
    /// fraud kinds.
    /// </summary>
    public readonly record struct ScanResultAlert(string Title, string Message, ScanResultAlertKind Kind);

    public enum ScanResultAlertKind
    {
        BanList,
        WatchList,
        Underage,
        FraudWarning,
        FraudFail,
        AddressStateMismatch,
        ExpiredId,
        DuplicateScan,
        OcrPrintedIdentity,
    }

    /// <summary>
    /// Band decides whether the banner shows and how severe it looks; Title and Detail are empty
    /// when Hidden.
    /// </summary>
    public readonly record struct FraudBanner(
        FraudBannerBand Band,
        string Title,
        string Detail);

    public enum FraudBannerBand
    {
        /// <summary>
        /// Hidden is the zero member, so a default FraudBanner has the Hidden band.
        /// </summary>
        Hidden,
        Warning,
        Fail,
    }

    /// <summary>
    /// Decides whether to show the "CHECK ID MANUALLY" pill. Two early exits by scanner family and
    /// lookup mode come first, and only then is the face-detection result checked.
    /// </summary>
    public static CropReliabilityWarning BuildCropReliabilityWarning(ScanSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Handheld / keyboard-wedge / remote scanners produce
        // phone-photo evidence with no face-quality gating. By design they
        // have no IR photo / INFRARED crop and operators are expected to
        // compare the printed face to the presenter manually. Suppress the
        // "Check ID manually" pill — it is an artifact of the industrial-OCR
        // pipeline, not a signal.
        if (session.ScannerFamily is ScannerFamily.Handheld
            or ScannerFamily.Remote)
        {
            return CropReliabilityWarning.None;
        }

        // When the lookup key was known without a barcode (OCR-known mode),
        // the missing photo came from a pre-check short-circuit — USB-absent or a
        // claim-timeout — not from a bad crop. The accompanying banner already
        // explains the real situation; a "CHECK ID MANUALLY" pill on top of it is
        // stale, inaccurate, and undermines staff confidence in the tool.
        if (QuaroTro.Bridge.Edge.Core.WatchBan.UnknownScanLookupEligibility.RequiresManualBanWatchLookup(session))
        {
            return CropReliabilityWarning.None;
        }

        // A missing face result counts the same as one that found no face.
        var faceResult = session.FaceResult;
        var faceInvalid = faceResult is null || !faceResult.HasFace;
        // A face found only by the HaarFallback tier still warns; a face found by any other tier
        // does not.
        var haarFallbackNeedsReview = faceResult is not null
            && faceResult.HasFace
            && faceResult.TierUsed == FaceDetectionTier.HaarFallback;

        // Example: a face found by a primary tier returns None, while a null FaceResult, or
        // HasFace false, returns the warning.
        if (!faceInvalid && !haarFallbackNeedsReview)
        {
            return CropReliabilityWarning.None;
        }

        return new CropReliabilityWarning(true, "⚠  CHECK ID MANUALLY");
    }

    /// <summary>
    /// ShouldWarn false goes with an empty message; only the face checks above produce a warning
    /// instance.
    /// </summary>
    public readonly record struct CropReliabilityWarning(bool ShouldWarn, string Message)
    {
        /// <summary>
        /// A single shared instance, created once, is used for every no-warning return.
        /// </summary>
        public static CropReliabilityWarning None { get; } = new(ShouldWarn: false, Message: string.Empty);
    }
}
