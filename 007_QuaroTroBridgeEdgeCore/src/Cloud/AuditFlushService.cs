/*
 * Drains the audit queue on a fixed timer by calling AuditService.FlushAsync, and reports health
 * from the run of consecutive failed flushes. ExecuteAsync and StopAsync both go through
 * FlushOnceAsync, which updates the shared counters and failure streak. Check reads that streak
 * and the pending count. StopAsync runs one last drain loop before the base shutdown.
 */
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Health;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud
{
    /// <summary>
    /// Background service that periodically drains the audit queue and sends pending
    /// entries to cloud. Implements
    /// <see cref="QuaroTro.Bridge.Edge.Core.Health.IHealthCheck"/> so the watchdog surface can flag
    /// audit unavailability.
    /// </summary>
    public sealed class AuditFlushService : BackgroundService, IHealthCheck
    {
        private readonly AuditService _audit;
        private readonly ILogger<AuditFlushService> _logger;
        private readonly TimeSpan _interval;
        /// <summary>
        /// Reset to 0 by any successful flush and raised by each rejected or throwing one, so it
        /// holds the current failure streak that Check grades.
        /// </summary>
        private int _consecutiveFailures;

        public string Name => "AuditFlush";

        public int TotalFlushes { get; private set; }
        public int TotalFailures { get; private set; }
        /// <summary>
        /// MinValue marks that no flush has succeeded yet, and Check then leaves the last-flush
        /// time out of its message.
        /// </summary>
        private DateTime _lastFlushUtc = DateTime.MinValue;

        public AuditFlushService(
            AuditService audit,
            ILogger<AuditFlushService> logger,
            IOptions<AuditOptions>? options = null)
        {
            _audit = audit;
            _logger = logger;
            // Missing options give 30 seconds; anything below 5 is raised to 5, so 2, 0 or -10 all
            // become a 5-second interval.
            var seconds = options?.Value.FlushIntervalSeconds ?? 30;
            _interval = TimeSpan.FromSeconds(Math.Max(5, seconds));
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("AuditFlushService started, interval={Interval}", _interval);
            using var timer = new PeriodicTimer(_interval);

            try
            {
                // PeriodicTimer waits a full interval before the first flush, and stopping the
                // service surfaces as OperationCanceledException, caught below.
                while (await timer.WaitForNextTickAsync(stoppingToken))
                {
                    await FlushOnceAsync(stoppingToken);
                }
            }
            catch (OperationCanceledException)
            {
                // expected on shutdown
            }
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("AuditFlushService stopping, draining queued entries");
            // Final drain attempt without a cancellation token — give the in-flight
            // send a chance to land before the host gives up.
            while (_audit.PendingCount > 0)
            {
                var before = _audit.PendingCount;
                await FlushOnceAsync(CancellationToken.None);
                // Ends the drain once a flush fails to shrink the queue, for example when the
                // cloud keeps rejecting, so shutdown cannot spin forever.
                if (_audit.PendingCount >= before) break;
            }
            await base.StopAsync(cancellationToken);
        }

        internal async Task FlushOnceAsync(CancellationToken ct)
        {
            // An empty queue is not a flush: counters, timestamp and failure streak stay as they
            // are.
            if (_audit.PendingCount == 0) return;

            try
            {
                var result = await _audit.FlushAsync(ct);
                if (result.Success)
                {
                    _consecutiveFailures = 0;
                    TotalFlushes++;
                    _lastFlushUtc = DateTime.UtcNow;
                    _logger.LogDebug("Audit flush OK: {Count} entries", result.InsertedCount);
                }
                else
                {
                    _consecutiveFailures++;
                    TotalFailures++;
                    _logger.LogWarning("Audit flush rejected: {Error} (consecutive: {Count})",
                        result.ErrorMessage, _consecutiveFailures);
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation is not counted as a failure and ends the ExecuteAsync
                // loop.
                throw;
            }
            catch (Exception ex)
            {
                _consecutiveFailures++;
                TotalFailures++;
                _logger.LogWarning(ex, "Audit flush threw (consecutive: {Count})", _consecutiveFailures);
            }
        }

        internal const int UnhealthyAfterFailures = 5;

        public HealthCheckResult Check()
        {
            // With the threshold of 5, one to four straight failures report Degraded and five or
            // more report Unhealthy.
            if (_consecutiveFailures >= UnhealthyAfterFailures)
            {
                return HealthCheckResult.Unhealthy(
                    $"Audit flush failed {_consecutiveFailures} consecutive times, {_audit.PendingCount} entries pending");
            }

            if (_consecutiveFailures > 0)
            {
                return HealthCheckResult.Degraded(
                    $"Audit flush has {_consecutiveFailures} consecutive failure(s), {_audit.PendingCount} entries pending");
            }

            return HealthCheckResult.Healthy(
                _lastFlushUtc > DateTime.MinValue
                    ? $"Last flush at {_lastFlushUtc:u}, {_audit.PendingCount} pending"
                    : $"{_audit.PendingCount} pending");
        }
    }
}
