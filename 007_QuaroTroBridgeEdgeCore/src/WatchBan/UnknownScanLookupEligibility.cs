using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Pipeline;

namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// Deterministic eligibility for the manual Ban/Watch lookup: a scan without a Ban/Watch hit
/// needs it when its identity carries neither an ID number nor a last name plus date of birth,
/// so the local <see cref="IWatchBanListService"/> cache cannot answer for it.
/// </summary>
public static class UnknownScanLookupEligibility
{
    /// <summary>
    /// True only for a session without a Ban/Watch hit whose identity cannot be resolved to an
    /// ID number or a last name plus date of birth.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="session"/> is null.</exception>
    public static bool RequiresManualBanWatchLookup(ScanSession session)
    {
        // Returns false for any session whose decision already lists a Ban or Watch match, even
        // when its identity is incomplete.
        ArgumentNullException.ThrowIfNull(session);

        // Never overrides an existing Ban/Watch local hit.
        if (session.Decision is { } decision &&
            (decision.Reasons.Contains(ReviewReason.BanListMatch) ||
             decision.Reasons.Contains(ReviewReason.WatchListMatch)))
        {
            return false;
        }

        var identity = IdentityResolver.Resolve(session);
        // Example: an ID number alone, or a last name plus date of birth, makes the lookup
        // unnecessary; a last name without a date of birth still requires it.
        return !(!string.IsNullOrWhiteSpace(identity.IdNumber)
            || (!string.IsNullOrWhiteSpace(identity.LastName) && identity.DateOfBirth.HasValue));
    }
}
