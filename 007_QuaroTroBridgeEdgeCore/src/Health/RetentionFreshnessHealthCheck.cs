using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Reports <see cref="HealthState.Degraded"/> when the retention sweep has not deleted any rows
/// inside the expected freshness window. A service that just started reports Healthy until
/// <c>max(1, retention_days) * <see cref="RetentionWindowMultiplier"/></c> has elapsed, so cold
/// starts don't immediately fire "no deletion since start" alerts.
/// </summary>
public sealed class RetentionFreshnessHealthCheck : IHealthCheck
{
    /// <summary>Multiplier applied to <c>retention_days</c> to derive the grace window.</summary>
    public const int RetentionWindowMultiplier = 2;

    private readonly RetentionService _retention;
    private readonly IOptionsMonitor<RetentionOptions> _options;

    public string Name => "RetentionFreshness";

    /// <summary>Initializes a new <see cref="RetentionFreshnessHealthCheck"/>.</summary>
    /// <param name="retention">Retention service to inspect.</param>
    /// <param name="options">Options monitor for the retention window.</param>
    /// <exception cref="ArgumentNullException"><paramref name="retention"/> or <paramref name="options"/> is <see langword="null"/>.</exception>
    public RetentionFreshnessHealthCheck(
        RetentionService retention,
        IOptionsMonitor<RetentionOptions> options)
    {
        _retention = retention ?? throw new ArgumentNullException(nameof(retention));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <inheritdoc />
    public HealthCheckResult Check()
    {
        // Zero or negative retention days are clamped to 1 so the window never collapses to zero;
        // e.g. RetentionDays 0 gives a 2-day window, 7 gives 14 days.
        var retentionDays = Math.Max(1, _options.CurrentValue.RetentionDays);
        var freshnessWindow = TimeSpan.FromDays(retentionDays * RetentionWindowMultiplier);
        var now = DateTime.UtcNow;
        var startedAt = _retention.StartedAtUtc;
        var lastDeletion = _retention.LastDeletionAtUtc;
        var lastSweep = _retention.LastSweepAtUtc;

        // Diagnostics are attached only to the Degraded result; both Healthy returns omit them.
        var diagnostics = new Dictionary<string, object?>
        {
            ["retention_days"] = retentionDays,
            ["freshness_window_days"] = freshnessWindow.TotalDays,
            ["uptime_hours"] = Math.Round((now - startedAt).TotalHours, 1),
            ["last_sweep_at_utc"] = lastSweep?.ToString("O") ?? "(none)",
            ["last_deletion_at_utc"] = lastDeletion?.ToString("O") ?? "(none)",
            ["deleted_count"] = _retention.DeletedCount,
        };

        var uptime = now - startedAt;
        // Grace period measured from service start: until a full window has passed, a missing
        // deletion is not treated as a fault.
        if (uptime < freshnessWindow)
        {
            return HealthCheckResult.Healthy(
                $"Within initial freshness window ({Math.Round(uptime.TotalHours, 1)}h of {freshnessWindow.TotalDays}d)");
        }

        // A deletion exactly one window old still counts as fresh because the comparison is
        // inclusive.
        if (lastDeletion is { } deletedAt && now - deletedAt <= freshnessWindow)
        {
            return HealthCheckResult.Healthy(
                $"Last deletion {Math.Round((now - deletedAt).TotalHours, 1)}h ago");
        }

        // Null means no deletion has happened since start, so the age is reported as uptime
        // instead.
        var lastDeletionLabel = lastDeletion is null
            ? $"no deletion since service start ({Math.Round(uptime.TotalDays, 1)}d ago)"
            : $"last deletion {Math.Round((now - lastDeletion.Value).TotalDays, 1)}d ago";

        return HealthCheckResult.Degraded(
            $"Retention sweep has not deleted anything for >{freshnessWindow.TotalDays}d ({lastDeletionLabel})",
            diagnostics);
    }
}
