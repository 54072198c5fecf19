using System;
using System.Collections.Generic;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Decision;

public sealed class DecisionPolicy : IDecisionPolicy
{
    // Deny reasons that a prior verdict within the duplicate window must never collapse.
    private static readonly ReviewReason[] NonCollapsibleDenyReasons =
        [ReviewReason.BanListMatch, ReviewReason.Underage, ReviewReason.ExpiredId];

    // Orientation-confidence threshold; below this the scan escalates with OrientationLowConfidence.
    internal const float OrientationConfidenceThreshold = 0.5f;

    public DecisionOutcome Evaluate(
        EvidenceProfile evidence,
        DateOnly? resolvedDob,
        DateOnly? resolvedExpiration,
        bool isBanListMatch,
        bool isWatchListMatch,
        bool isDuplicateScan,
        DateTime utcNow,
        AgeVerificationOptions ageOptions,
        FraudThresholdOptions fraudOptions,
        int? effectiveMinAge = null,
        DuplicateDetectionOptions? duplicateOptions = null,
        DecisionVerdict? priorVerdictWithinWindow = null,
        DateOnly? localToday = null)
    {
        // Append order determines the order of the reported reasons.
        var reasons = new List<ReviewReason>();
        var worst = DecisionVerdict.Allow;
        // When localToday is absent, the UTC date is used, so age and expiry can be judged a day
        // early or late near local midnight.
        var today = localToday ?? DateOnly.FromDateTime(utcNow);

        // An effective minimum age swaps only the age floor; the OCR threshold stays.
        var adjustedAgeOptions = effectiveMinAge.HasValue
            ? new AgeVerificationOptions
            {
                MinimumAge = effectiveMinAge.Value,
                OcrConfidenceThreshold = ageOptions.OcrConfidenceThreshold
            }
            : ageOptions;

        CheckDemoCardSentinel(evidence, reasons, ref worst);
        CheckAge(evidence, resolvedDob, today, adjustedAgeOptions, reasons, ref worst);
        CheckExpiration(resolvedExpiration, today, reasons, ref worst);
        CheckBanList(isBanListMatch, evidence.BanListFreshness, reasons, ref worst);
        CheckWatchList(isWatchListMatch, evidence.WatchListFreshness, reasons, ref worst);
        CheckOcrPrintedIdentity(evidence, reasons, ref worst);
        CheckFraud(evidence, fraudOptions, reasons, ref worst);
        CheckOcrDisagreement(evidence, fraudOptions, reasons, ref worst);
        CheckDuplicate(isDuplicateScan, duplicateOptions, reasons, ref worst);
        CheckOrientationConfidence(evidence, reasons, ref worst);
        CheckPartialCapture(evidence, reasons, ref worst);
        CheckOpticalDeviceHealth(evidence, reasons, ref worst);
        CheckUnknownDocument(evidence, reasons, ref worst);
        CheckHandheld(evidence, reasons, ref worst);
        CheckNetworkOffline(evidence, reasons, ref worst);
        CheckWebcam(evidence, reasons, ref worst);
        // Collapse runs after every check so the non-collapsible test sees the full reason list.
        // It runs before the cloud verdict, so a Verified outcome can still relax a ManualReview
        // restored from a prior scan.
        CollapseToPriorVerdict(isDuplicateScan, priorVerdictWithinWindow, reasons, ref worst);
        ApplyCloudVerdict(evidence.CloudVerdict, reasons, ref worst);
        RelaxSparseOcrForTrustedJurisdiction(evidence, reasons, ref worst);

        // The reason list is exposed read-only, and its order follows the order of the checks
        // above.
        return new DecisionOutcome(worst, reasons.AsReadOnly(), evidence, utcNow);
    }

    // Narrowly targeted: clears ONLY when the single reason is OcrInsufficient AND the machine-readable
    // barcode is present, so degraded laminate/thermal OCR over a complete barcode never blocks.
    // A cloud Mismatch still escalates.
    private static void RelaxSparseOcrForTrustedJurisdiction(
        EvidenceProfile evidence,
        List<ReviewReason> reasons,
        ref DecisionVerdict worst)
    {
        if (!evidence.IsSparseOcrExpectedForJurisdiction) return;
        if (!evidence.HasBarcodeData) return;
        // If a cloud Verified outcome has already relaxed the scan to Allow, this returns, so only
        // one of the two relaxations ever applies.
        if (worst != DecisionVerdict.ManualReview) return;
        // Any extra reason blocks the relaxation. That includes the informational ones such as
        // NetworkOffline, DuplicateScan or DuplicateCollapsedToPrior, which never escalate on
        // their own.
        if (reasons.Count != 1) return;
        if (reasons[0] != ReviewReason.OcrInsufficient) return;
        // Cloud escalation is the authoritative second opinion — a Mismatch still escalates;
        // other outcomes defer to the barcode.
        if (evidence.CloudVerdict?.Outcome == CloudVerdictOutcome.Mismatch) return;
        // Swapping the reason keeps the list at exactly one entry, so the outcome still records
        // why OCR was ignored.
        reasons.RemoveAt(0);
        reasons.Add(ReviewReason.JurisdictionSparseOcrTrusted);
        worst = DecisionVerdict.Allow;
    }

    private static void ApplyCloudVerdict(
        CloudVerdict? cloudVerdict,
        List<ReviewReason> reasons,
        ref DecisionVerdict worst)
    {
        if (cloudVerdict is null)
        {
            return;
        }

        switch (cloudVerdict.Outcome)
        {
            case CloudVerdictOutcome.Mismatch:
                // On ManualReview or Deny a Mismatch adds no reason, because the verdict is
                // already at least as strict.
                if (worst == DecisionVerdict.Allow)
                {
                    worst = DecisionVerdict.ManualReview;
                    reasons.Add(ReviewReason.CloudVerdictMismatch);
                }
                break;
            case CloudVerdictOutcome.Verified:
                // Relaxes a ManualReview scan to Allow; Deny and Error stay as they are.
                if (worst == DecisionVerdict.ManualReview)
                {
                    worst = DecisionVerdict.Allow;
                    reasons.Add(ReviewReason.CloudVerdictVerified);
                }
                break;
            // Other outcomes: no reason, no relaxation.
        }
    }

    // Guards: hardened-reason (ban/underage/expired denies stay), Error (transient unknown stays unknown).
    // No-op when the scan is not a duplicate, when no prior exists, or when the prior is not strictly
    // milder than the current verdict.
    private static void CollapseToPriorVerdict(
        bool isDuplicateScan,
        DecisionVerdict? priorVerdictWithinWindow,
        List<ReviewReason> reasons,
        ref DecisionVerdict worst)
    {
        if (!isDuplicateScan)
        {
            return;
        }

        if (priorVerdictWithinWindow is not { } prior)
        {
            return;
        }

        // Only collapse when the prior is strictly milder than the current. Equal-severity collapse adds
        // no value and would otherwise mask differing reason sets.
        if (prior >= worst)
        {
            return;
        }

        // Refuse to collapse when the current verdict is Error. A transient unknown should not be
        // downgraded to a prior decision.
        if (worst == DecisionVerdict.Error)
        {
            return;
        }

        // Refuse to collapse when the current Deny carries any reason in the non-collapsible set.
        // A prior Allow / ManualReview must never unlock a deny that the agent's own evidence supports.
        // Covers ban-list match, underage, and expired ID.
        if (worst == DecisionVerdict.Deny && ContainsNonCollapsibleDenyReason(reasons))
        {
            return;
        }

        // The collapsed verdict keeps every reason gathered so far and adds only a marker, so the
        // reported reasons can describe a harsher verdict than the one returned.
        worst = prior;
        reasons.Add(ReviewReason.DuplicateCollapsedToPrior);
    }

    private static bool ContainsNonCollapsibleDenyReason(List<ReviewReason> reasons)
    {
        foreach (var r in reasons)
        {
            if (Array.IndexOf(NonCollapsibleDenyReasons, r) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    private static void CheckAge(
        EvidenceProfile evidence,
        DateOnly? resolvedDob,
        DateOnly today,
        AgeVerificationOptions options,
        List<ReviewReason> reasons,
        ref DecisionVerdict worst)
    {
        // Without a DOB neither the OCR-confidence test nor the underage test can run.
        if (resolvedDob is null)
        {
            Escalate(ref worst, DecisionVerdict.ManualReview);
            reasons.Add(ReviewReason.DobUnresolvable);
            return;
        }

        // OCR-only below confidence threshold escalates rather than authoritatively denying.
        if (!evidence.HasBarcodeData && !evidence.HasMrzData && evidence.HasOcrData &&
            evidence.OcrConfidence < options.OcrConfidenceThreshold)
        {
            Escalate(ref worst, DecisionVerdict.ManualReview);
            reasons.Add(ReviewReason.OcrLowConfidence);
            return;
        }

        var age = ComputeAge(resolvedDob.Value, today);
        if (age < options.MinimumAge)
        {
            Escalate(ref worst, DecisionVerdict.Deny);
            reasons.Add(ReviewReason.Underage);
        }
    }

    private static void CheckExpiration(
        DateOnly? resolvedExpiration,
        DateOnly today,
        List<ReviewReason> reasons,
        ref DecisionVerdict worst)
    {
        // A missing expiration date neither denies nor escalates.
        if (resolvedExpiration is null)
        {
            return;
        }

        // Strictly earlier only, so a document is still accepted on its expiration day.
        if (resolvedExpiration.Value < today)
        {
            Escalate(ref worst, DecisionVerdict.Deny);
            reasons.Add(ReviewReason.ExpiredId);
        }
    }

    private static void CheckBanList(
        bool isBanListMatch,
        SyncFreshness banFreshness,
        List<ReviewReason> reasons,
        ref DecisionVerdict worst)
    {
        if (isBanListMatch)
        {
            Escalate(ref worst, DecisionVerdict.Deny);
            reasons.Add(ReviewReason.BanListMatch);
        }

        if (banFreshness.IsStale)
        {
            Escalate(ref worst, DecisionVerdict.ManualReview);
            reasons.Add(ReviewReason.StaleBanCache);
        }
    }

    private static void CheckWatchList(
        bool isWatchListMatch,
        SyncFreshness watchFreshness,
        List<ReviewReason> reasons,
        ref DecisionVerdict worst)
    {
        if (isWatchListMatch)
        {
            Escalate(ref worst, DecisionVerdict.ManualReview);
            reasons.Add(ReviewReason.WatchListMatch);
        }

        if (watchFreshness.IsStale)
        {
            Escalate(ref worst, DecisionVerdict.ManualReview);
            reasons.Add(ReviewReason.StaleWatchCache);
        }
    }

    private static void CheckDemoCardSentinel(
        EvidenceProfile evidence,
        List<ReviewReason> reasons,
        ref DecisionVerdict worst)
    {
        if (!evidence.IsDemoCardSentinel)
        {
            return;
        }

        Escalate(ref worst, DecisionVerdict.ManualReview);
        reasons.Add(ReviewReason.DemoCardSentinel);
    }

    // Printed (OCR) identity disagreed with the machine-readable identity. Never itself Deny.
    private static void CheckOcrPrintedIdentity(
        EvidenceProfile evidence,
        List<ReviewReason> reasons,
        ref DecisionVerdict worst)
    {
        if (!evidence.IsOcrPrintedIdentity)
        {
            return;
        }

        Escalate(ref worst, DecisionVerdict.ManualReview);
        reasons.Add(ReviewReason.OcrPrintedIdentity);
    }

    // Handheld scans and demo-card sentinels skip fraud scoring.
    private static void CheckFraud(
        EvidenceProfile evidence,
        FraudThresholdOptions options,
        List<ReviewReason> reasons,
        ref DecisionVerdict worst)
    {
        if (evidence.ScannerFamily == ScannerFamily.Handheld)
        {
            return;
        }

        // Demo-card sentinel → skip the fraud score; the sentinel reason carries the demo signal.
        if (evidence.IsDemoCardSentinel)
        {
            return;
        }

        if (!evidence.HasFraudScore)
        {
            return;
        }

        // Deny is tested first, so a score at or above both thresholds records FraudScoreHigh
        // only, not FraudScoreMedium as well.
        if (evidence.FraudScore >= options.DenyThreshold)
        {
            // A high fraud score escalates to ManualReview, never Deny.
            Escalate(ref worst, DecisionVerdict.ManualReview);
            reasons.Add(ReviewReason.FraudScoreHigh);
            return;
        }

        if (evidence.FraudScore >= options.ReviewThreshold)
        {
            Escalate(ref worst, DecisionVerdict.ManualReview);
            // Score floored by degraded OCR: attribute the reason to OCR.
            if (evidence.IsFraudFloorFromDegradedOcr)
            {
                reasons.Add(ReviewReason.OcrInsufficient);
            }
            else
            {
                reasons.Add(ReviewReason.FraudScoreMedium);
            }
        }
    }

    // A duplicate scan always records a reason; it escalates only when DuplicateEscalatesToManualReview is set.
    private static void CheckDuplicate(
        bool isDuplicateScan,
        DuplicateDetectionOptions? duplicateOptions,
        List<ReviewReason> reasons,
        ref DecisionVerdict worst)
    {
        if (!isDuplicateScan)
        {
            return;
        }

        // The reason is added even when the scan does not escalate, which alone prevents the
        // sparse-OCR relaxation later.
        reasons.Add(ReviewReason.DuplicateScan);
        if (duplicateOptions?.DuplicateEscalatesToManualReview == true)
        {
            Escalate(ref worst, DecisionVerdict.ManualReview);
        }
    }

    private static void CheckOcrDisagreement(
        EvidenceProfile evidence,
        FraudThresholdOptions fraudOptions,
        List<ReviewReason> reasons,
        ref DecisionVerdict worst)
    {
        if (!evidence.HasBarcodeData || !evidence.HasOcrData)
        {
            return;
        }

        // OCR/barcode naming divergence is structural noise on a multi-rank military card.
        if (evidence.IsMilitaryDocument)
        {
            return;
        }

        // If the score was already floored by degraded-OCR health, the disagreement is a symptom of that
        // degradation, not an independent finding.
        if (evidence.IsFraudFloorFromDegradedOcr)
        {
            return;
        }

        // This uses the same review threshold as CheckFraud, so a qualifying scan usually carries
        // FraudScoreMedium or FraudScoreHigh alongside OcrDisagreement.
        if (evidence.OcrConfidence >= fraudOptions.OcrDisagreementConfidenceThreshold &&
            evidence.HasFraudScore && evidence.FraudScore >= fraudOptions.ReviewThreshold)
        {
            Escalate(ref worst, DecisionVerdict.ManualReview);
            reasons.Add(ReviewReason.OcrDisagreement);
        }
    }

    private static void CheckOrientationConfidence(
        EvidenceProfile evidence,
        List<ReviewReason> reasons,
        ref DecisionVerdict worst)
    {
        // The same scanner families are skipped in the partial-capture and optical-health checks;
        // only fixed optical scanners are judged on orientation and image channels.
        if (evidence.ScannerFamily is ScannerFamily.Handheld or ScannerFamily.Unknown or ScannerFamily.Remote)
        {
            return;
        }

        if (evidence.OrientationConfidence < OrientationConfidenceThreshold)
        {
            Escalate(ref worst, DecisionVerdict.ManualReview);
            reasons.Add(ReviewReason.OrientationLowConfidence);
        }
    }

    private static void CheckPartialCapture(
        EvidenceProfile evidence,
        List<ReviewReason> reasons,
        ref DecisionVerdict worst)
    {
        if (evidence.ScannerFamily is ScannerFamily.Handheld or ScannerFamily.Unknown or ScannerFamily.Remote)
        {
            return;
        }

        var missingIr = !evidence.HasIrImages;
        // UV counts as missing only when the profile expects it, while IR is always required.
        var missingUvWhenExpected = evidence.UvChannelExpected && !evidence.HasUvImages;
        if (missingIr || missingUvWhenExpected)
        {
            Escalate(ref worst, DecisionVerdict.ManualReview);
            reasons.Add(ReviewReason.AuthenticityNotEstablished);
        }
    }

    // Degraded-optical-device gate.
    // ManualReview + HardwareDegraded + AuthenticityNotEstablished — never Deny. Runs after
    // CheckPartialCapture without duplicating its AuthenticityNotEstablished reason.
    private static void CheckOpticalDeviceHealth(
        EvidenceProfile evidence,
        List<ReviewReason> reasons,
        ref DecisionVerdict worst)
    {
        if (evidence.ScannerFamily is ScannerFamily.Handheld or ScannerFamily.Unknown or ScannerFamily.Remote)
        {
            return;
        }

        if (!evidence.IsOpticalDeviceDegraded)
        {
            return;
        }

        Escalate(ref worst, DecisionVerdict.ManualReview);
        // The Contains checks avoid duplicate entries when CheckPartialCapture has already added
        // AuthenticityNotEstablished.
        if (!reasons.Contains(ReviewReason.HardwareDegraded))
        {
            reasons.Add(ReviewReason.HardwareDegraded);
        }

        if (!reasons.Contains(ReviewReason.AuthenticityNotEstablished))
        {
            reasons.Add(ReviewReason.AuthenticityNotEstablished);
        }
    }

    // A document that UnrecognizableDocument matches is denied.
    private static void CheckUnknownDocument(
        EvidenceProfile evidence,
        List<ReviewReason> reasons,
        ref DecisionVerdict worst)
    {
        // The handheld flag is passed in, so the same data flags can count as unrecognizable for
        // one scanner family but not another.
        if (!UnrecognizableDocument.Matches(
                evidence.HasBarcodeData,
                evidence.HasMrzData,
                evidence.HasOcrData,
                evidence.ScannerFamily == ScannerFamily.Handheld))
        {
            return;
        }

        Escalate(ref worst, DecisionVerdict.Deny);
        reasons.Add(ReviewReason.UnknownDocument);
    }

    // Handheld: no barcode data escalates. A barcode without IR, UV, face crop or webcam photo also escalates.
    private static void CheckHandheld(
        EvidenceProfile evidence,
        List<ReviewReason> reasons,
        ref DecisionVerdict worst)
    {
        if (evidence.ScannerFamily != ScannerFamily.Handheld)
        {
            return;
        }

        if (!evidence.HasBarcodeData)
        {
            Escalate(ref worst, DecisionVerdict.ManualReview);
            reasons.Add(ReviewReason.BarcodeUnreadable);
        }

        // Without any image evidence, manual review still requires a visual path.
        if (evidence.HasBarcodeData
            && !evidence.HasIrImages
            && !evidence.HasUvImages
            && !evidence.HasFaceCrop
            && !evidence.HasWebcamPhoto)
        {
            Escalate(ref worst, DecisionVerdict.ManualReview);
            reasons.Add(ReviewReason.HandheldNoImageEvidence);
        }
    }

    private static void CheckNetworkOffline(
        EvidenceProfile evidence,
        List<ReviewReason> reasons,
        ref DecisionVerdict worst)
    {
        if (!evidence.IsNetworkOffline)
        {
            return;
        }

        // Never escalates on its own; reason-append only when offline.
        reasons.Add(ReviewReason.NetworkOffline);
    }

    // RequiresWebcam + missing photo → ManualReview/WebcamUnavailable.
    private static void CheckWebcam(
        EvidenceProfile evidence,
        List<ReviewReason> reasons,
        ref DecisionVerdict worst)
    {
        if (!evidence.RequiresWebcam || evidence.HasWebcamPhoto)
        {
            return;
        }

        Escalate(ref worst, DecisionVerdict.ManualReview);
        reasons.Add(ReviewReason.WebcamUnavailable);
    }

    /// <summary>
    /// Severity only ever rises, so the order of the checks affects the order of the reasons but
    /// not the verdict before collapse and cloud adjustment.
    /// </summary>
    private static void Escalate(ref DecisionVerdict current, DecisionVerdict candidate)
    {
        if (candidate > current)
        {
            current = candidate;
        }
    }

    /// <summary>
    /// Example: a dob of 2000-03-15 as of 2024-03-14 gives 24, and because 2024-03-15 is later than
    /// asOf the result is 23. For a 29 February birth, AddYears lands on 28 February in non-leap
    /// years, so the birthday counts as reached on 28 February.
    /// </summary>
    internal static int ComputeAge(DateOnly dob, DateOnly asOf)
    {
        var age = asOf.Year - dob.Year;
        if (dob.AddYears(age) > asOf)
        {
            age--;
        }

        return age;
    }
}
