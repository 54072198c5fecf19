using QuaroTro.Bridge.Edge.Core.Cloud;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Notifications;

/// <summary>
/// Background watchdog that polls <see cref="IUploadQueueStatus"/> and surfaces a tray warning when
/// the queue stays at or above a configured threshold for the configured number of consecutive ticks.
/// The "fired" state is reset only after the queue drains below the threshold, so it remains silent
/// across continued growth.
/// </summary>
public sealed class UploadQueueBalloonMonitor : BackgroundService
{
    private readonly ILogger<UploadQueueBalloonMonitor> _logger;
    private readonly IUploadQueueStatus _queueStatus;
    private readonly INotificationService _notifications;
    private readonly UploadQueueAlertOptions _options;

    private int _consecutiveTicksAtOrAboveThreshold;
    private bool _alertFired;

    public UploadQueueBalloonMonitor(
        ILogger<UploadQueueBalloonMonitor> logger,
        IUploadQueueStatus queueStatus,
        INotificationService notifications,
        IOptions<UploadQueueAlertOptions> options)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _queueStatus = queueStatus ?? throw new ArgumentNullException(nameof(queueStatus));
        _notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Intervals below 5 seconds are raised to 5, so zero or negative settings cannot produce a
        // tight loop.
        var interval = TimeSpan.FromSeconds(Math.Max(5, _options.PollingIntervalSeconds));

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Evaluation runs before the first delay, so the queue is checked immediately on
                // start; a failed check is logged and polling continues.
                EvaluateOnce();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Upload queue alert evaluation failed");
            }

            try
            {
                await Task.Delay(interval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Example with defaults (threshold 20, 2 ticks, 30 s): counts of 25 then 30 fire one alert on
    /// the second poll; 40 later stays silent, and 19 re-arms.
    /// </summary>
    internal void EvaluateOnce()
    {
        var pending = _queueStatus.PendingCount;

        if (pending >= _options.Threshold)
        {
            _consecutiveTicksAtOrAboveThreshold++;

            // A ConsecutiveTicks of 1 or less fires on the first tick at or above the threshold.
            if (_consecutiveTicksAtOrAboveThreshold >= _options.ConsecutiveTicks && !_alertFired)
            {
                // Fire once per drain cycle: while the queue stays above threshold, no further alerts.
                _alertFired = true;
                _logger.LogInformation(
                    "Upload queue alert firing: {Pending} pending (>= {Threshold} for {Ticks} ticks)",
                    pending,
                    _options.Threshold,
                    _consecutiveTicksAtOrAboveThreshold);

                _notifications.ShowTray(
                    title: "QuaroTro — Upload Alert",
                    message: $"{pending} scan(s) are pending upload. Check your network connection.",
                    severity: NotificationSeverity.Warning,
                    timeoutMs: 8000);
            }
        }
        else
        {
            if (_alertFired)
            {
                // Queue drained — re-arm the monitor so the next growth cycle alerts again.
                _logger.LogInformation("Upload queue drained ({Pending}); alert re-armed", pending);
            }

            // Any single tick below the threshold resets the streak, so qualifying readings must
            // be consecutive.
            _consecutiveTicksAtOrAboveThreshold = 0;
            _alertFired = false;
        }
    }

    internal int ConsecutiveTicksForTesting => _consecutiveTicksAtOrAboveThreshold;

    internal bool AlertFiredForTesting => _alertFired;
}
