using QuaroTro.Bridge.Edge.Core.Cloud;

namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Health surface for the profile catalog sync. A deployment that never
/// completes its first cycle is a false-match seam — the operator is
/// recording against an empty library without knowing it — so the check
/// goes Degraded after a run of cycles has elapsed without a catalog, and
/// goes Degraded permanently when the server has not yet deployed the
/// endpoint (the cabinet is then running on whatever library was
/// hand-seeded, which is a known, reportable condition, not a failure).
/// </summary>
public sealed class ProfileSyncHealthCheck : IHealthCheck
{
    /// <summary>
    /// Cycles that may elapse without a successful sync before the check
    /// degrades — long enough to absorb a slow first connection, short
    /// enough that "kiosk loaded an empty library" is never the silent state.
    /// </summary>
    internal const int MinimumCyclesBeforeWarning = 3;

    private readonly ProfileSyncService _sync;

    /// <summary>Initializes the check.</summary>
    public ProfileSyncHealthCheck(ProfileSyncService sync)
    {
        ArgumentNullException.ThrowIfNull(sync);
        _sync = sync;
    }

    /// <inheritdoc />
    public string Name => "ProfileSync";

    /// <inheritdoc />
    public HealthCheckResult Check()
    {
        var data = new Dictionary<string, object>
        {
            ["cycle_count"] = _sync.CycleCount,
            ["successful_cycles"] = _sync.SuccessfulCycleCount,
            ["last_outcome"] = _sync.LastOutcome.ToString(),
            ["last_sync_utc"] = _sync.LastSyncUtc?.ToString("O") ?? "null",
        };

        // Checked first: a missing endpoint stays Degraded even after earlier successful syncs.
        if (_sync.LastOutcome == ProfileSyncOutcome.EndpointMissing)
        {
            return HealthCheckResult.Degraded(
                "bridge_profile_list.php not deployed — gallery pre-population pending server rollout",
                data);
        }

        // Once any sync has succeeded, LastSyncUtc is set and later failures do not degrade this
        // check.
        if (_sync.LastSyncUtc is null && _sync.CycleCount >= MinimumCyclesBeforeWarning)
        {
            return HealthCheckResult.Degraded(
                $"Profile sync has run {_sync.CycleCount} cycles without completing the first-boot load",
                data);
        }

        // Before the third cycle, a never-synced catalog still reads Healthy as a grace period.
        return HealthCheckResult.Healthy(
            _sync.LastSyncUtc is null
                ? "Awaiting first profile sync cycle"
                : "Profile catalog in sync");
    }
}
