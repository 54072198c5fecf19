using QuaroTro.Bridge.Edge.Core.WatchBan;

namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Reports whether ban enforcement is actually armed. Degraded when at least one
/// sync attempt has run, no sync has ever succeeded, and the offline ban/watch
/// store is empty. Healthy before the first attempt and once any list has been seeded.
/// </summary>
public sealed class WatchBanSeedGuardHealthCheck : IHealthCheck
{
    private readonly WatchBanSyncService _sync;

    /// <inheritdoc />
    public string Name => "WatchBanSeedGuard";

    /// <summary>Initializes a new <see cref="WatchBanSeedGuardHealthCheck"/>.</summary>
    /// <param name="sync">Sync service exposing seed-attempt metadata.</param>
    /// <exception cref="ArgumentNullException"><paramref name="sync"/> is <see langword="null"/>.</exception>
    public WatchBanSeedGuardHealthCheck(WatchBanSyncService sync)
    {
        _sync = sync ?? throw new ArgumentNullException(nameof(sync));
    }

    /// <inheritdoc />
    public HealthCheckResult Check()
    {
        // Before any attempt, an empty store is expected, so reporting it would only raise a false
        // alarm at startup.
        if (!_sync.FirstSyncAttempted)
        {
            return HealthCheckResult.Healthy("Awaiting first watch/ban sync attempt");
        }

        // MinValue marks "never synced successfully"; any real timestamp means the cloud seeded
        // the lists at least once.
        var seededByCloud = _sync.LastSuccessfulSyncUtc != DateTime.MinValue;
        // A single offline ban or watch entry is enough to count as seeded, even when every cloud
        // sync has failed.
        var hasOfflineStore = _sync.OfflineBanCount > 0 || _sync.OfflineWatchCount > 0;

        if (seededByCloud || hasOfflineStore)
        {
            return HealthCheckResult.Healthy("Watch/ban enforcement is seeded");
        }

        var diagnostics = new Dictionary<string, object?>
        {
            ["consecutive_failures"] = _sync.ConsecutiveFailures,
            ["offline_ban_count"] = _sync.OfflineBanCount,
            ["offline_watch_count"] = _sync.OfflineWatchCount,
        };

        // Degraded rather than Unhealthy: the service keeps running, but no entries are loaded to
        // enforce bans against.
        return HealthCheckResult.Degraded(
            "First watch/ban sync failed and offline store is empty — "
                + "ban enforcement is offline until the cloud responds",
            diagnostics);
    }
}
