namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Per-Edge bookkeeping state that the profile-sync loop carries between
/// cycles. Mirrors the columns last_profile_sync_utc and
/// profile_watch_sync_cycle_count.
/// </summary>
/// <remarks>
/// LastSyncUtc starts null on a brand-new device. SecurityWatchService
/// catches up with the cloud profile set on its first cycle when the
/// value is null, populating LastSeenUtc on every returned row.
///
/// CycleCount is used to select between the priority cadence (default
/// every cycle) and the bulk cadence (every Nth cycle, default 3) so
/// bandwidth consumption stays small at steady state.
///
/// LastKnownProfileCount is a coarse guard against the
/// "cloud returned zero profiles for a multi-thousand-row venue" failure
/// mode - if the cloud count drops to zero from an earlier non-zero
/// value AND DeletedIds is empty, the loop alerts before applying
/// anything to the local DB.
/// </remarks>
public sealed record ProfileSyncState
{
    /// <summary>
    /// Null on a device that has never synced; there is no timestamp to send as updatedSince, so
    /// the first cycle has to fetch the full profile set.
    /// </summary>
    public DateTime? LastSyncUtc { get; init; }
    /// <summary>
    /// A plain int with no bound; when it overflows, the every-Nth-cycle bulk cadence choice goes
    /// wrong.
    /// </summary>
    public int CycleCount        { get; init; }
    /// <summary>
    /// Zero means no profiles seen yet, so a zero count only counts as suspicious after an earlier
    /// non-zero value.
    /// </summary>
    public int LastKnownProfileCount { get; init; }
}
