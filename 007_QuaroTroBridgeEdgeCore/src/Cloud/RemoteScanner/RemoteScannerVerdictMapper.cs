using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.WatchBan;

namespace QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;

/// <summary>
/// Maps cloud-returned remote-scanner ban-list / watch-list status fields to a local
/// verdict. A ban-list hit always yields DENY. A watch-list hit yields MANUAL_REVIEW unless
/// the verdict is already DENY. The DOB age gate denies underage scans and sends scans with
/// no resolvable DOB to MANUAL_REVIEW.
/// </summary>
public static class RemoteScannerVerdictMapper
{
    /// <summary>
    /// Computes a local verdict for a remote scanner scan from its ban/watch status and DOB.
    /// </summary>
    /// <param name="scan">The remote scanner payload.</param>
    /// <param name="hasWebcamPhoto">Whether a webcam image was captured.</param>
    /// <param name="decidedAtUtc">Decision time; its date is used for the age gate.</param>
    /// <param name="minimumAge">Minimum age; 0 skips the age gate.</param>
    /// <param name="resolvedDob">
    /// Client-resolved DOB; when null the payload's dob field is parsed. When still null,
    /// age-gated scans escalate to MANUAL_REVIEW instead of ALLOW (dob_unresolvable).
    /// </param>
    public static DecisionOutcome Map(
        RemoteScannerScanPayload scan,
        bool hasWebcamPhoto,
        DateTime decidedAtUtc,
        int minimumAge = 21,
        DateOnly? resolvedDob = null)
    {
        ArgumentNullException.ThrowIfNull(scan);

        var reasons = new List<ReviewReason>();
        var verdict = DecisionVerdict.Allow;

        // A flag matches as a substring of a comma-separated part, so a flag like "banned" also
        // counts as a ban hit.
        var bannedHit = IsPositiveStatus(scan.BanListStatus) || FlagsContain(scan.Flags, "ban");
        var watchHit = IsPositiveStatus(scan.WatchListStatus) || FlagsContain(scan.Flags, "watch");

        // Ban-list match is never advisory — deny regardless of age.
        if (bannedHit)
        {
            verdict = DecisionVerdict.Deny;
            reasons.Add(ReviewReason.BanListMatch);
        }

        // The age gate runs after the ban check. Escalate only raises the verdict, so it can never
        // lower a ban DENY.
        ApplyAge(resolvedDob ?? ParseDob(scan.Dob), decidedAtUtc, minimumAge, reasons, ref verdict);

        // The watch check runs last so a DENY from the ban list or the age gate stays DENY.
        // Otherwise a watch hit replaces an underage-free ALLOW or a DOB MANUAL_REVIEW with
        // MANUAL_REVIEW.
        if (verdict != DecisionVerdict.Deny && watchHit)
        {
            verdict = DecisionVerdict.ManualReview;
            reasons.Add(ReviewReason.WatchListMatch);
        }

        var evidence = new EvidenceProfile(
            ScannerFamily.Remote,
            !string.IsNullOrWhiteSpace(scan.IdNumber) || !string.IsNullOrWhiteSpace(scan.FirstName) || !string.IsNullOrWhiteSpace(scan.LastName),
            false,
            false,
            false,
            false,
            false,
            false,
            hasWebcamPhoto,
            0f,
            0f,
            SyncFreshness.Unknown,
            SyncFreshness.Unknown,
            1.0f,
            false,
            false,
            false,
            false,
            false,
            null,
            false,
            false,
            false,
            false,
            true);

        return new DecisionOutcome(
            Verdict: verdict,
            Reasons: reasons,
            Evidence: evidence,
            DecidedAtUtc: decidedAtUtc);
    }

    public static WatchBanCheckResult MapWatchBan(RemoteScannerScanPayload scan)
    {
        ArgumentNullException.ThrowIfNull(scan);

        // Uses the same rules as Map, so the ban/watch flags and the verdict never disagree.
        var banned = IsPositiveStatus(scan.BanListStatus) || FlagsContain(scan.Flags, "ban");
        var watched = IsPositiveStatus(scan.WatchListStatus) || FlagsContain(scan.Flags, "watch");

        return new WatchBanCheckResult(
            IsBanMatch: banned,
            IsWatchMatch: watched,
            BanEntry: null,
            WatchEntry: null);
    }

    internal static void ApplyAge(
        DateOnly? dob,
        DateTime decidedAtUtc,
        int minimumAge,
        List<ReviewReason> reasons,
        ref DecisionVerdict verdict)
    {
        if (minimumAge <= 0)
        {
            return;
        }

        if (dob is null)
        {
            Escalate(ref verdict, DecisionVerdict.ManualReview);
            // The duplicate check stops a repeat call from adding the same reason twice.
            if (!reasons.Contains(ReviewReason.DobUnresolvable))
            {
                reasons.Add(ReviewReason.DobUnresolvable);
            }

            return;
        }

        var age = ComputeAge(dob.Value, DateOnly.FromDateTime(decidedAtUtc));
        if (age < minimumAge)
        {
            Escalate(ref verdict, DecisionVerdict.Deny);
            if (!reasons.Contains(ReviewReason.Underage))
            {
                reasons.Add(ReviewReason.Underage);
            }
        }
    }

    internal static int ComputeAge(DateOnly dob, DateOnly today)
    {
        var age = today.Year - dob.Year;
        // Goes back the year difference from today and subtracts one if the birthday hasn't come
        // yet this year. Example: a DOB of 2000-06-10 on 2021-06-09 gives 21 - 1 = 20.
        var bday = today.AddYears(-age);
        if (dob > bday)
        {
            age--;
        }

        return age;
    }

    private static void Escalate(ref DecisionVerdict current, DecisionVerdict candidate)
    {
        // This relies on the DecisionVerdict enum ordering Allow < ManualReview < Deny.
        if (candidate > current)
        {
            current = candidate;
        }
    }

    internal static DateOnly? ParseDob(string? dob) =>
        RemoteScannerSessionFactory.ParseDob(dob);

    // Empty, "0", "false", "none", "clear" and "ok" mean not on the list; any other value is a hit.
    internal static bool IsPositiveStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return false;
        }

        var normalized = status.Trim();
        // "0" matches exactly. The other clear words ignore case. Any other value, such as "1" or
        // "unknown", is a hit.
        if (normalized.Equals("0", StringComparison.Ordinal)
            || normalized.Equals("false", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("none", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("clear", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("ok", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    internal static bool FlagsContain(string? flags, string token)
    {
        if (string.IsNullOrWhiteSpace(flags) || string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        foreach (var part in flags.SplitTrimmed(','))
        {
            if (part.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
