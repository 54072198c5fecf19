/*
 * Uploads per-session scan timing telemetry to the cloud on a fixed timer and once more at
 * shutdown. ExecuteAsync and StopAsync both call FlushAsync, which reads the shared
 * ScanTelemetry's recent completions, drops sessions already confirmed uploaded, and sends the
 * rest as one batch through ICloudClient. Session IDs are recorded only after a successful upload,
 * so a failed batch is resent on the next flush. An operator opt-out in the optional user settings
 * suppresses uploads.
 */
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>Periodically flushes buffered scan telemetry to the cloud.</summary>
public sealed class TelemetryUploadService : BackgroundService
{
    private readonly ICloudClient _cloudClient;
    private readonly ScanTelemetry _telemetry;
    private readonly IUserSettingsStore? _userSettings;
    private readonly ILogger<TelemetryUploadService> _logger;
    private readonly TimeSpan _flushInterval;
    /// <summary>
    /// Session IDs the cloud has accepted; it keeps completions seen in earlier flushes from being
    /// sent twice, and TrimUploadedSet bounds its size.
    /// </summary>
    private readonly HashSet<string> _uploadedSessionIds = new();

    public TelemetryUploadService(
        ICloudClient cloudClient,
        ScanTelemetry telemetry,
        ILogger<TelemetryUploadService> logger,
        TimeSpan? flushInterval = null,
        IUserSettingsStore? userSettings = null)
    {
        _cloudClient = cloudClient;
        _telemetry = telemetry;
        _userSettings = userSettings;
        _logger = logger;
        // Defaults to two minutes when no interval is passed.
        _flushInterval = flushInterval ?? TimeSpan.FromMinutes(2);
    }

    /// <summary>
    /// Both counters advance only on successful uploads.
    /// </summary>
    public int BatchesSent { get; private set; }
    public int EntriesSent { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("TelemetryUploadService started, interval={Interval}", _flushInterval);

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // The delay comes before the flush, so the first upload happens one interval after
                // start; cancelling the token ends the delay with OperationCanceledException,
                // which the filter below treats as normal shutdown.
                await Task.Delay(_flushInterval, stoppingToken);
                await FlushAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Expected on shutdown.
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Sends whatever is still pending before the host stops, so completions since the last
        // timer tick are not left behind.
        await FlushAsync(cancellationToken);
        await base.StopAsync(cancellationToken);
    }

    internal async Task FlushAsync(CancellationToken ct)
    {
        if (_userSettings is not null)
        {
            try
            {
                var s = _userSettings.Load();
                if (!s.TelemetryEnabled)
                {
                    _logger.LogDebug("Telemetry upload skipped — operator opted out");
                    return;
                }
            }
            catch
            {
                // A settings read failure does not block uploads; the flush continues as if
                // telemetry were enabled.
                _logger.LogDebug("Failed to read TelemetryEnabled; defaulting to enabled");
            }
        }

        try
        {
            var completions = _telemetry.RecentCompletions;
            var newEntries = new List<TelemetryEntry>();

            foreach (var c in completions)
            {
                if (!_uploadedSessionIds.Contains(c.SessionId))
                {
                    newEntries.Add(new TelemetryEntry(
                        SessionId: c.SessionId,
                        ScannerFamily: c.ScannerFamily.ToString(),
                        StageDurationsMs: c.StageDurationsMs.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value),
                        TotalMs: c.TotalMs,
                        ExceededBudget: c.ExceededBudget,
                        Failed: c.Failed,
                        CompletedAtUtc: c.CompletedAtUtc));
                }
            }

            // No request is made when nothing new is pending.
            if (newEntries.Count == 0)
            {
                return;
            }

            var batch = new TelemetryBatch(newEntries);
            var result = await _cloudClient.UploadTelemetryAsync(batch, ct);

            // On failure nothing is recorded, so the same entries are retried on the next flush.
            if (result.Success)
            {
                foreach (var entry in newEntries)
                {
                    _uploadedSessionIds.Add(entry.SessionId);
                }

                BatchesSent++;
                EntriesSent += newEntries.Count;
                _logger.LogDebug("Uploaded {Count} telemetry entries", newEntries.Count);

                TrimUploadedSet();
            }
            else
            {
                _logger.LogWarning("Telemetry upload failed: {Error}", result.ErrorMessage);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates so ExecuteAsync's shutdown filter can see it; any other
            // error is only logged, which keeps the loop alive.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Telemetry flush failed");
        }
    }

    private void TrimUploadedSet()
    {
        // Once more than 500 IDs are held, the set is trimmed down to 200; e.g. at 501 IDs, 301
        // are removed.
        if (_uploadedSessionIds.Count > 500)
        {
            var toRemove = _uploadedSessionIds.Take(_uploadedSessionIds.Count - 200).ToList();
            foreach (var id in toRemove)
            {
                _uploadedSessionIds.Remove(id);
            }
        }
    }
}
