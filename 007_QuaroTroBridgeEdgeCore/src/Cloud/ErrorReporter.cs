using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Cloud;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// v8.14.20 — fire-and-report error upload to the admin /errors dashboard.
///
/// Compared with cloud-sync queueing (which carries a full SessionSnapshot):
///   * builds a much smaller payload (ErrorReportPayloadBuilder)
///   * has its own queue subdir (ErrorReportQueue)
///   * persists queued reports FIRST, so a SQLite/network outage cannot lose
///     an exception record
///   * then attempts a direct upload; reports that fail to upload stay in the
///     queue and MasterSyncWorker drains them later
/// </summary>
public sealed class ErrorReporter : IErrorReporter
{
    internal const string HttpClientName = "ErrorUpload";

    private readonly IHttpClientFactory _httpFactory;
    private readonly IOptions<CloudClientOptions> _cloudOptions;
    private readonly ErrorReportPayloadBuilder _payloadBuilder;
    private readonly ErrorReportQueue _queue;
    private readonly ILogger<ErrorReporter> _logger;

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = false
    };

    private int _consecutiveUploadFailures;
    private int _missingSerialWarningsLogged;
    private DateTime _lastSuccessfulUploadUtc = DateTime.MinValue;

    public ErrorReporter(
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> cloudOptions,
        ErrorReportPayloadBuilder payloadBuilder,
        ErrorReportQueue queue,
        ILogger<ErrorReporter> logger)
    {
        _httpFactory = httpFactory;
        _cloudOptions = cloudOptions;
        _payloadBuilder = payloadBuilder;
        _queue = queue;
        _logger = logger;
    }

    public DateTime LastSuccessfulUploadUtc => _lastSuccessfulUploadUtc;
    public int ConsecutiveUploadFailures => Volatile.Read(ref _consecutiveUploadFailures);

    // v8.14.21: ReportAsync now flushes the queue immediately (direct upload),
    // matching what the abstraction promised in v8.14.20. Before this, every
    // failure-path report sat in 'error-reports/' until master-sync's ~60s
    // tick — during a network outage several reports could pile up and then
    // drain in a burst. Direct flush keeps the queue as a crash/restart-safe
    // fallback while serving the common case inline.
    //
    // Queue-before-attempt is intentional even with the direct attempt:
    // a direct HTTP failure does NOT lose the report (file still on disk,
    // master-sync retries it). A direct HTTP success deletes the file and
    // resets the failure counter. Never both → no duplicate uploads.
    public async Task ReportAsync(ErrorReport report, CancellationToken ct)
    {
        try
        {
            var payload = _payloadBuilder.Build(report);
            var json = JsonSerializer.Serialize(payload, SerializerOptions);

            // Enqueue comes before the upload so a report survives a crash or failed POST; the
            // file is deleted only after a 2xx.
            var queuePath = await _queue.EnqueueAsync(json, ct).ConfigureAwait(false);

            if (await TryPostAsync(json, ct).ConfigureAwait(false))
            {
                _lastSuccessfulUploadUtc = DateTime.UtcNow;
                // Reset and increment are interlocked because ReportAsync may run concurrently;
                // the timestamp write is a plain store.
                Interlocked.Exchange(ref _consecutiveUploadFailures, 0);

                // Success — remove the queue file so master-sync doesn't
                // retry-POST it again. Only the file we just enqueued; we
                // never walk the queue dir here (master-sync's job).
                if (queuePath is not null)
                {
                    _queue.Delete(queuePath);
                }
            }
            else
            {
                Interlocked.Increment(ref _consecutiveUploadFailures);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers can stop; every other failure is logged and
            // swallowed, so ReportAsync never throws for payload, queue or HTTP errors.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ErrorReporter failed to report {ErrorType} — swallowed to protect caller",
                report.ErrorType);
        }
    }

    /// <summary>
    /// Attempt a direct POST to the cloud. Returns true if the server acknowledged
    /// 2xx. Never throws — failures return false. The caller treats false as
    /// "leave the file in queue and let master-sync retry".
    /// </summary>
    private async Task<bool> TryPostAsync(string json, CancellationToken ct)
    {
        var cloud = _cloudOptions.Value;
        var serial = cloud.NormalizedSerial;

        // v8.14.48 — error-report auth uses the persistent bridge_key, NOT the
        // runtime signaling token. Pre-activation callers (anonymous activate
        // failures, "activation_unavailable" fallback path) legitimately have
        // an empty key — skip the call and let the local queue hold the report
        // until ActivationService produces the canonical api_key.
        if (serial.IsEmpty)
        {
            // The missing-serial warning is logged once per process; the flag is never reset, so
            // later empty-serial calls stay quiet.
            if (Interlocked.CompareExchange(ref _missingSerialWarningsLogged, 1, 0) == 0)
            {
                _logger.LogWarning(
                    "ErrorReporter: tenant serial is empty — report queued but not sent. " +
                    "Activation must complete first.");
            }
            // Returning false here also raises the consecutive-failure count, so pre-activation
            // reports show as failed uploads.
            return false;
        }

        try
        {
            var client = _httpFactory.CreateClient(HttpClientName);
            var url = BuildLogErrorUrl(cloud.ApiBase);

            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            // The normalized serial is what goes in X-Bridge-Key; TryAddWithoutValidation skips
            // header format checks on it.
            request.Headers.TryAddWithoutValidation("X-Bridge-Key", serial.Value);

            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return true;
            }

            _logger.LogWarning(
                "log_error.php returned {Status} — report will be retried from the queue",
                (int)response.StatusCode);
            // Any non-2xx status, 429 included, is treated as a retryable failure and the queued
            // file stays.
            return false;
        }
        catch (OperationCanceledException)
        {
            // OperationCanceledException is rethrown before the general catch, which would
            // otherwise swallow it as a transport failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Direct error upload failed — report stays on queue for retry");
            return false;
        }
    }

    /// <summary>
    /// Build the full log_error.php URL from the configured ApiBase.
    /// Accepts either the API root (<c>https://host</c>) or an API path
    /// (<c>https://host/api</c> — common in tenant configs).
    /// </summary>
    internal static string BuildLogErrorUrl(string? apiBase)
    {
        var normalized = (apiBase ?? string.Empty).TrimEnd('/');
        var root = normalized.EndsWith("/api", StringComparison.OrdinalIgnoreCase)
            ? normalized[..^"/api".Length]
            : normalized;
        // A null or empty ApiBase yields the relative "/api/bridge/log_error.php"; the send then
        // fails and the report stays queued.
        return root + "/api/bridge/log_error.php";
    }
}
