/*
 * Immutable record of the last sync time, the allowed age and a stale flag, with factory helpers
 * that set the flag.
 */
namespace QuaroTro.Bridge.Edge.Core.Decision;

public sealed record SyncFreshness(DateTime LastSyncUtc, TimeSpan MaxAcceptableAge, bool IsStale)
{
    public static SyncFreshness Fresh(DateTime lastSync, TimeSpan maxAge)
        => new(lastSync, maxAge, false);

    public static SyncFreshness Stale(DateTime lastSync, TimeSpan maxAge)
        => new(lastSync, maxAge, true);

    /// <summary>
    /// Counts as stale, with DateTime.MinValue and a zero max age standing for no known sync.
    /// </summary>
    public static SyncFreshness Unknown { get; } = new(DateTime.MinValue, TimeSpan.Zero, true);
}
