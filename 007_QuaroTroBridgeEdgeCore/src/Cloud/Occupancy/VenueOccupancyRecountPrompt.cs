/*
 * Decides whether a supervisor should be prompted to recount occupancy after an allowed duplicate
 * scan whose duplicate elapsed time exceeds a threshold; it holds no state. The first overload
 * returns false at the first condition that fails. The second overload pulls the decision, elapsed
 * time and scanner family from a ScanSession.
 */
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Cloud.Occupancy;

/// <summary>
/// Pure eligibility for supervisor recount prompt after long-dwell duplicate.
/// </summary>
public static class VenueOccupancyRecountPrompt
{
    public static bool ShouldPrompt(
        VenueOccupancySettings? settings,
        DecisionOutcome? decision,
        TimeSpan? duplicateElapsed,
        TimeSpan promptAfter,
        ScannerFamily scannerFamily)
    {
        if (scannerFamily == ScannerFamily.Remote)
            return false;

        if (settings is not { Enabled: true, AutoIncrementOnScan: true })
            return false;

        if (decision is null || decision.Verdict != DecisionVerdict.Allow)
            return false;

        if (!decision.Reasons.Contains(ReviewReason.DuplicateScan))
            return false;

        if (duplicateElapsed is null)
            return false;

        // The comparison is strict: with promptAfter at 10 minutes, exactly 10 minutes gives false
        // and 10 minutes 1 second gives true.
        return duplicateElapsed.Value > promptAfter;
    }

    public static bool ShouldPrompt(
        VenueOccupancySettings? settings,
        ScanSession session,
        TimeSpan promptAfter)
        => ShouldPrompt(settings, session.Decision, session.DuplicateElapsed, promptAfter, session.ScannerFamily);
}
