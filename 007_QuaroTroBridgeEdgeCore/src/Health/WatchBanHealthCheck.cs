using QuaroTro.Bridge.Edge.Core.WatchBan;

namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Reports health of the watch/ban list sync subsystem.
/// Returns <see cref="HealthState.Unhealthy"/> only when both the ban and watch
/// lists are stale, and <see cref="HealthState.Degraded"/> when only one is.
/// </summary>
public sealed class WatchBanHealthCheck : IHealthCheck
{
    private readonly IWatchBanListService _watchBan;

    /// <inheritdoc />
    public string Name => "WatchBanSync";

    /// <summary>
    /// Initializes a new instance of <see cref="WatchBanHealthCheck"/>.
    /// </summary>
    /// <param name="watchBan">Watch/ban list service exposing freshness metadata.</param>
    public WatchBanHealthCheck(IWatchBanListService watchBan)
    {
        _watchBan = watchBan;
    }

    /// <inheritdoc />
    public HealthCheckResult Check()
    {
        var banFreshness = _watchBan.BanListFreshness;
        var watchFreshness = _watchBan.WatchListFreshness;

        var diagnostics = new Dictionary<string, object?>
        {
            ["ban_stale"] = banFreshness.IsStale,
            ["watch_stale"] = watchFreshness.IsStale,
            ["ban_last_sync"] = banFreshness.LastSyncUtc.ToString("O"),
            ["watch_last_sync"] = watchFreshness.LastSyncUtc.ToString("O")
        };

        // Both lists stale means neither source is current, which is the only Unhealthy case here.
        if (banFreshness.IsStale && watchFreshness.IsStale)
        {
            return HealthCheckResult.Unhealthy(
                "Both ban and watch lists are stale",
                diagnostics);
        }

        // With exactly one list stale, the message names that list; the ban list is checked first
        // in the expression.
        if (banFreshness.IsStale || watchFreshness.IsStale)
        {
            return HealthCheckResult.Degraded(
                $"{(banFreshness.IsStale ? "ban" : "watch")} list is stale",
                diagnostics);
        }

        return HealthCheckResult.Healthy("Ban and watch lists are fresh");
    }
}
