using System.Net.Http;
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Cloud;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Combined health check + adaptive-cadence background probe for connectivity
/// to the QuaroTro cloud API.
/// </summary>
/// <remarks>
/// <para>
/// Two roles in one class because they share probe state:
/// </para>
/// <list type="bullet">
///   <item>As an <see cref="IHealthCheck"/>, it contributes to the
///         <c>/state</c> surface so operators see network status alongside
///         the scanner and system-volume-encryption checks.</item>
///   <item>Through an internal timer, it drives a background probe
///         loop that flips <see cref="IsOffline"/> and raises
///         <see cref="OnlineStateChanged"/> so subscribers can react to
///         connectivity transitions.</item>
/// </list>
/// <para>
/// <strong>Adaptive probe cadence</strong> mirrors the macOS implementation:
/// probe every 60 s while online; once a probe fails, switch to 15 s until
/// the host is reachable again. Online→offline
/// transitions are reported on <see cref="OnlineStateChanged"/> so
/// subscribers (e.g. <c>DispatchEngine</c>) can switch into retry mode
/// promptly without waiting for the next scheduled probe.
/// </para>
/// <para>
/// Probe URL is built from <see cref="CloudClientOptions"/> using the
/// existing <c>validate_serial.php?key=&lt;serial&gt;&amp;debug=1</c>
/// contract. This matches macOS — there is no separate
/// <c>healthz.php</c> endpoint on the server.
/// </para>
/// <para>
/// <c>Check()</c> still returns only Healthy / Degraded / Unhealthy on the
/// <c>/state</c> wire contract. The networking-active vs networking-offline
/// boolean is reported via the separate
/// <c>interface/api/health/networking?state=...</c> route
/// (<c>IntegrationRoutes</c>) — preserves the
/// <c>/state</c> wire contract for existing clients.
/// </para>
/// </remarks>
public sealed class NetworkHealthCheck : IHealthCheck, ICloudConnectivityMonitor, IDisposable
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudClientOptions _cloudOptions;
    private readonly ILogger<NetworkHealthCheck> _logger;
    private readonly TimeSpan _onlineInterval;
    private readonly TimeSpan _offlineInterval;
    private readonly TimeSpan _probeTimeout;
    /// <summary>
    /// One-shot timer: each tick re-arms it in Reschedule, so probes never overlap even if one runs
    /// longer than the interval.
    /// </summary>
    private readonly Timer _timer;
    private readonly bool _timerActive;

    /// <summary>
    /// Volatile because the timer thread writes these while Check and RefreshProbeTarget read them
    /// from other threads.
    /// </summary>
    private volatile bool _isOffline;
    private volatile string _probeUrl;
    private int _consecutiveFailures;
    /// <summary>
    /// MinValue is the "no probe yet" sentinel that Check tests for.
    /// </summary>
    private DateTime _lastProbeUtc = DateTime.MinValue;

    /// <inheritdoc />
    public string Name => "Network";

    /// <inheritdoc />
    public bool IsOffline => _isOffline;

    /// <inheritdoc />
    public bool IsOnline => !_isOffline;

    /// <inheritdoc />
    public event EventHandler<bool>? OnlineStateChanged;

    /// <summary>
    /// Creates a probe-loop instance.
    /// </summary>
    /// <param name="httpFactory">
    /// Provides the <c>CloudApi</c> named <see cref="HttpClient"/> used for the
    /// reachability probe. Required.
    /// </param>
    /// <param name="cloudOptions">
    /// Cloud API options. Provides <see cref="CloudClientOptions.ApiBase"/>
    /// (probe URL base) and the normalized serial (the
    /// <c>validate_serial.php?key=</c> value). A probe that does not get a
    /// successful cloud API answer is classified as <b>offline</b>.
    /// </param>
    /// <param name="logger">Logger.</param>
    /// <param name="probeInterval">Cadence while online (default 60 s).</param>
    /// <param name="offlineProbeInterval">Cadence while offline (default 15 s).</param>
    /// <param name="autoStart">
    /// When true (production), the internal timer fires the first probe
    /// immediately on construction. Tests pass false to avoid timer-lifetime
    /// race conditions between the background callback and test teardown;
    /// they call
    /// <see cref="ProbeOnceAsync"/> directly instead.
    /// </param>
    public NetworkHealthCheck(
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> cloudOptions,
        ILogger<NetworkHealthCheck> logger,
        TimeSpan? probeInterval = null,
        TimeSpan? offlineProbeInterval = null,
        bool autoStart = true)
    {
        _httpFactory = httpFactory;
        _logger = logger;
        _cloudOptions = cloudOptions.Value;
        _probeUrl = BuildProbeUrl();
        _onlineInterval = probeInterval ?? TimeSpan.FromSeconds(60);
        // The offline cadence falls back to the online cadence when only that
        // is given, so tests simulating offline-then-online transitions get a
        // tight cadence; otherwise it defaults to 15 s.
        _offlineInterval = offlineProbeInterval ?? probeInterval ?? TimeSpan.FromSeconds(15);
        // The 10 s timeout bounds a probe; with the 15 s offline cadence, a hung probe still
        // finishes before the next one is scheduled.
        _probeTimeout = TimeSpan.FromSeconds(10);
        _timerActive = autoStart;
        // Due time zero fires the first probe at once; the infinite period keeps it one-shot.
        _timer = new Timer(OnTimerTick, state: null, autoStart ? TimeSpan.Zero : Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Re-derives the probe URL from <see cref="CloudClientOptions"/> and
    /// triggers an immediate probe so the prior boot-time failure resolves
    /// promptly once activation completes.
    /// </summary>
    /// <remarks>
    /// Invoked after activation updates the cloud client's serial. Without
    /// this call the probe would keep using the constructor-time probe URL —
    /// which contained the pre-activation serial — until the adaptive cadence
    /// next reached a tick.
    /// </remarks>
    public void RefreshProbeTarget()
    {
        var newUrl = BuildProbeUrl();
        // Ordinal comparison: an unchanged URL skips both the log line and the extra probe.
        if (string.Equals(newUrl, _probeUrl, StringComparison.Ordinal))
        {
            return;
        }

        _probeUrl = newUrl;
        _logger.LogInformation("Network probe target refreshed after activation");
        // With the timer off (tests), no probe is forced; the new URL is only used by the next
        // direct ProbeOnceAsync.
        if (_timerActive)
        {
            RequestImmediateProbe();
        }
    }

    private void RequestImmediateProbe()
    {
        try
        {
            // Pulls the one-shot timer forward; a probe already running simply re-arms afterwards
            // in Reschedule.
            _timer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
            // Shutdown race; the host is stopping.
        }
    }

    private string BuildProbeUrl()
    {
        var apiBase = _cloudOptions.ApiBase.TrimEnd('/');
        var serial = _cloudOptions.NormalizedSerial.Value;
        // The serial is escaped so characters such as & or spaces cannot break the query string.
        return $"{apiBase}/bridge/validate_serial.php?key={Uri.EscapeDataString(serial)}&debug=1";
    }

    /// <summary>
    /// async void: any exception here would be unhandled, which is why ProbeOnceAsync catches
    /// everything before returning.
    /// </summary>
    private async void OnTimerTick(object? state)
    {
        await ProbeOnceAsync().ConfigureAwait(false);
        // Rescheduled after the probe completes, so the interval is measured from the end of one
        // probe to the start of the next.
        Reschedule();
    }

    /// <summary>
    /// Runs a single probe and updates state. Internal so tests can drive the
    /// probe deterministically without spinning up the timer thread.
    /// </summary>
    internal async Task ProbeOnceAsync()
    {
        bool isOnline;
        try
        {
            isOnline = await ProbeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Network probe threw unexpectedly; treating as offline");
            isOnline = false;
        }

        UpdateState(isOnline);
    }

    private async Task<bool> ProbeAsync()
    {
        // The token covers both the send and the body read, so a slow-trickling body also counts
        // as offline after 10 s.
        using var cts = new CancellationTokenSource(_probeTimeout);
        try
        {
            var client = _httpFactory.CreateClient("CloudApi");
            using var request = new HttpRequestMessage(HttpMethod.Get, _probeUrl);
            // ResponseContentRead buffers the whole body before returning, so the timeout applies
            // to the full download.
            using var response = await client
                .SendAsync(request, HttpCompletionOption.ResponseContentRead, cts.Token)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogDebug("Network probe non-success status {Status}", (int)response.StatusCode);
                return false;
            }

            // A reachability probe must not pass on a status code alone. A
            // captive portal, a transparent proxy, or a host that is up but
            // carries no cloud application all answer an HTTP GET with 200,
            // which is the entire "connected" state on the health surface.
            // Validate the body as the answer the cloud API actually gives:
            // a JSON document with a root property named "ok".
            // A responder that cannot produce that has not reached the cloud
            // API, so the probe is offline regardless of the status it sent.
            var body = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            bool reachedCloudApi = IsGenuineApiResponse(body);
            if (!reachedCloudApi)
            {
                _logger.LogDebug("Network probe reached a non-API responder (2xx, non-JSON body)");
            }

            return reachedCloudApi;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Network probe failed");
            return false;
        }
    }

    /// <summary>
    /// True when <paramref name="body"/> is the shape the cloud API returns:
    /// a JSON document whose root is an object carrying an <c>ok</c>
    /// property.
    /// </summary>
    private static bool IsGenuineApiResponse(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            // Only the presence of "ok" is checked, not its value; {"ok": false} still counts as
            // reaching the API.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("ok", out _);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private void UpdateState(bool online)
    {
        // Captured before the write so the event fires only on an actual transition, not on every
        // probe.
        bool wasOffline = _isOffline;
        _lastProbeUtc = DateTime.UtcNow;

        if (online)
        {
            _isOffline = false;
            _consecutiveFailures = 0;
            if (wasOffline)
            {
                RaiseOnlineStateChanged(isOnline: true);
            }
        }
        else
        {
            // Not reset except by a success; it feeds the count shown in the Unhealthy message.
            _consecutiveFailures++;
            _isOffline = true;
            if (!wasOffline)
            {
                RaiseOnlineStateChanged(isOnline: false);
            }
        }
    }

    private void Reschedule()
    {
        try
        {
            _timer.Change(_isOffline ? _offlineInterval : _onlineInterval, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
            // Shutdown race; the host is stopping.
        }
    }

    private void RaiseOnlineStateChanged(bool isOnline)
    {
        try
        {
            OnlineStateChanged?.Invoke(this, isOnline);
        }
        catch (Exception ex)
        {
            // Subscribers must not be able to break the probe loop.
            _logger.LogWarning(ex, "OnlineStateChanged subscriber threw (isOnline={IsOnline})", isOnline);
        }
    }

    /// <summary>
    /// Reports the latest probe outcome to the health surface. The
    /// online/offline boolean itself is published on the
    /// <c>interface/api/health/networking</c> route —
    /// this check's primary responsibility is to register a Healthy /
    /// Degraded / Unhealthy result so the existing 3-state wire contract is
    /// preserved.
    /// </summary>
    public HealthCheckResult Check()
    {
        // Offline is checked before the never-ran state, so a first probe that failed reads
        // Unhealthy, not Degraded.
        if (_isOffline)
        {
            return HealthCheckResult.Unhealthy(
                $"Network offline — {_consecutiveFailures} consecutive probe failure(s)");
        }

        // Until the first probe finishes, _isOffline is still false, so this branch is what stops
        // that window reading Healthy.
        if (_lastProbeUtc == DateTime.MinValue)
        {
            return HealthCheckResult.Degraded("Network probe has not run yet");
        }

        return HealthCheckResult.Healthy($"Last successful probe at {_lastProbeUtc:u}");
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _timer.Dispose();
    }
}
