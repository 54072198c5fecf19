using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Notifications;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Checks the update manifest after the start-up delay and then every check interval. A forced
/// update is installed at once; an optional one is announced (install it from Settings or the tray).
/// </summary>
public sealed class UpdateCheckService : BackgroundService, IHealthCheck
{
    private readonly AutoUpdateService _updater;
    private readonly IUpdateInstaller _installer;
    private readonly Func<INotificationService> _notifications;
    private readonly UpdateOptions _options;
    private readonly ILogger<UpdateCheckService> _logger;
    /// <summary>
    /// Reports healthy until the first check has run.
    /// </summary>
    private HealthCheckResult _health = HealthCheckResult.Healthy("no check yet");

    public UpdateCheckService(
        AutoUpdateService updater,
        IUpdateInstaller installer,
        Func<INotificationService> notifications,
        IOptions<UpdateOptions> options,
        ILogger<UpdateCheckService> logger)
    {
        _updater = updater;
        _installer = installer;
        _notifications = notifications;
        _options = options.Value;
        _logger = logger;
    }

    string IHealthCheck.Name => "UpdateCheck";

    HealthCheckResult IHealthCheck.Check() => _health;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When disabled, the service ends at once and stays healthy.
        if (!_options.Enabled)
        {
            _health = HealthCheckResult.Healthy("update checks disabled");
            return;
        }

        try
        {
            // Delays throw on stop; the catch below swallows only cancellation from stoppingToken.
            await Task.Delay(_options.StartupDelay, stoppingToken).ConfigureAwait(false);
            while (!stoppingToken.IsCancellationRequested)
            {
                await CheckOnceAsync(stoppingToken).ConfigureAwait(false);
                // The interval counts from the end of a check, including the time a forced install
                // took.
                await Task.Delay(_options.CheckInterval, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    internal async Task CheckOnceAsync(CancellationToken ct)
    {
        try
        {
            var result = await _updater.CheckEdgeUpdateAsync(ct).ConfigureAwait(false);
            // A failed check degrades health but keeps the loop; the next interval retries.
            if (!result.CheckSucceeded)
            {
                _health = HealthCheckResult.Degraded($"update check failed: {result.ErrorMessage}");
                return;
            }

            // Uses the local clock. A null LatestVersion shows the current version instead.
            _health = HealthCheckResult.Healthy($"checked {DateTime.Now:HH:mm}; latest {result.LatestVersion ?? result.CurrentVersion}");
            if (!result.UpdateAvailable)
            {
                return;
            }

            if (result.Forced)
            {
                // The forced install is awaited within the check, and its bool result is not used
                // here.
                await _installer.InstallAsync(result, forced: true, ct).ConfigureAwait(false);
            }
            else
            {
                // The factory is resolved per announcement. The announcement repeats every
                // interval while the optional update stays available.
                _notifications().ShowTray(
                    "Update available",
                    $"Bridge Edge v{result.LatestVersion} is available. Install it from Settings → Maintenance.",
                    NotificationSeverity.Info);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other fault degrades health and never ends the loop.
            _logger.LogWarning(ex, "Update check threw");
            _health = HealthCheckResult.Degraded("update check threw: " + ex.Message);
        }
    }
}
