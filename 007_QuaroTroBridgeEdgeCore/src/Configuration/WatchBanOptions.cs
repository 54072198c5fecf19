using System;

namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// Options for watch-list and ban sync resilience (retry, backoff, stale cleanup).
/// </summary>
public sealed class WatchBanOptions
{
    /// <summary>
    /// Binding section name; renaming it drops any configured values back to the defaults below.
    /// </summary>
    public const string SectionName = "WatchBan";

    /// <summary>
    /// Maximum age of a synced ban record before it becomes eligible for stale cleanup.
    /// </summary>
    public TimeSpan MaxStaleBanAge { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Maximum age of a synced watch-list record before it becomes eligible for stale cleanup.
    /// </summary>
    public TimeSpan MaxStaleWatchAge { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Maximum fraction of local records that can be removed in a single sync.
    /// </summary>
    public double MaxPurgeFractionPerSync { get; set; } = 0.5;

    /// <summary>
    /// Minimum local entries before the purge ratio check applies.
    /// </summary>
    public int MinEntriesForPurgeGuard { get; set; } = 2;

    /// <summary>
    /// When enabled (default), a ban may also be looked up at a peer.
    /// </summary>
    public bool EnablePeerBanLookup { get; set; } = true;

    /// <summary>
    /// Timeout for a single peer ban lookup.
    /// </summary>
    public TimeSpan PeerLookupTimeout { get; set; } = TimeSpan.FromSeconds(2.5);
}
