using System.Net.Http;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Background drain for <see cref="ErrorReportQueue"/>.
///
/// After a startup delay, pending reports are uploaded oldest first through the
/// dedicated "ErrorUpload" client. A report that fails to upload is simply
/// retried on the next tick; reports older than the retention window are swept.
/// </summary>
public sealed class ErrorReportQueueProcessor : BackgroundService
{
    private readonly ErrorReportQueue _queue;
    private readonly IHttpClientFactory _httpFactory;
    private readonly IOptions<CloudClientOptions> _cloudOptions;
    private readonly IOptions<ErrorReportingOptions> _reportingOptions;
    private readonly ILogger<ErrorReportQueueProcessor> _logger;

    public ErrorReportQueueProcessor(
        ErrorReportQueue queue,
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> cloudOptions,
        IOptions<ErrorReportingOptions> reportingOptions,
        ILogger<ErrorReportQueueProcessor> logger)
    {
        _queue = queue;
        _httpFactory = httpFactory;
        _cloudOptions = cloudOptions;
        _reportingOptions = reportingOptions;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var opts = _reportingOptions.Value;
        _logger.LogInformation(
            "ErrorReportQueueProcessor started; queue={Queue}, retry={Retry}s, retentionDays={Days}",
            _queue.QueuePath, opts.RetryIntervalSeconds, opts.RetentionDays);

        // Startup delay before the first upload attempt.
        try
        {
            // Negative config values are clamped to 0, so the first pass never fails on a negative
            // delay.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, opts.StartupDelaySeconds)), stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Sweep runs unconditionally — even before a tenant serial is
                // present — otherwise an install that never reports back would
                // accumulate unbounded files in the queue directory.
                await DrainOnceAsync(stoppingToken).ConfigureAwait(false);
                // Retention is at least one day; 0 or negative RetentionDays would otherwise
                // delete every report.
                _queue.SweepOlderThan(TimeSpan.FromDays(Math.Max(1, opts.RetentionDays)));
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error report drain cycle failed — will retry on next tick");
            }

            try
            {
                // The interval is at least 5 s, so a 0 setting cannot turn the loop into a busy
                // spin.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(5, opts.RetryIntervalSeconds)), stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>One drain pass over all pending reports, oldest first. Uploaded
    /// reports are deleted; failed ones are retained for the next pass.</summary>
    internal async Task DrainOnceAsync(CancellationToken ct)
    {
        var serial = _cloudOptions.Value.NormalizedSerial;
        // Without a serial the pass exits before reading anything, so reports stay queued until a
        // serial is configured.
        if (serial.IsEmpty)
        {
            // No tenant serial yet — nothing to upload under.
            return;
        }

        var url = ErrorReporter.BuildLogErrorUrl(_cloudOptions.Value.ApiBase);
        var pending = _queue.EnumeratePending();
        if (pending.Count == 0)
            return;

        _logger.LogDebug("Draining {Count} queued error report(s)", pending.Count);

        var client = _httpFactory.CreateClient("ErrorUpload");
        var uploaded = 0;
        var failed = 0;

        foreach (var path in pending)
        {
            // Checked per file so that shutdown stops a long backlog between uploads.
            ct.ThrowIfCancellationRequested();

            var json = await _queue.TryReadAsync(path, ct).ConfigureAwait(false);
            if (json is null)
                continue; // vanished externally — nothing to do

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                // TryAddWithoutValidation skips header-value validation; failure to add is
                // ignored.
                request.Headers.TryAddWithoutValidation("X-Bridge-Key", serial.Value);

                using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
                // Any non-2xx status keeps the file, so it is retried on the next tick until
                // retention removes it.
                if (response.IsSuccessStatusCode)
                {
                    _queue.Delete(path);
                    uploaded++;
                }
                else
                {
                    failed++;
                    _logger.LogDebug("Queued error {File} -> HTTP {Status}",
                        Path.GetFileName(path), (int)response.StatusCode);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Rethrown so that ExecuteAsync can exit its loop on shutdown instead of counting
                // the file as failed.
                throw;
            }
            catch (Exception ex)
            {
                failed++;
                _logger.LogDebug(ex, "Queued error upload failed for {File}", Path.GetFileName(path));
            }
        }

        if (uploaded > 0 || failed > 0)
            _logger.LogInformation(
                "Error report drain: uploaded={Uploaded}, retained={Retained}",
                uploaded, failed);
    }
}
