using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Webcam;

namespace QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;

/// <summary>
/// Door-pair (remote scanner) worker. Polls <c>poll.php</c> for scans made at the paired
/// station, and for each new one: takes a webcam still and attaches it, builds the session,
/// decides it locally (<see cref="RemoteScannerDecisionEvaluator"/>), saves it with an upload
/// marker (remote sessions are never re-ingested) and presents it through
/// <see cref="PipelineEvents.RemoteScanPresented"/>. Auth failures (an unactivated or unpaired
/// station) back off as <see cref="RemoteScannerPollBackoff"/> lays out.
/// </summary>
public sealed class RemoteScannerHostedService : BackgroundService
{
    private readonly IRemoteScannerClient _client;
    private readonly RemoteScannerDecisionEvaluator _evaluator;
    private readonly ISessionPersister _persister;
    private readonly PipelineEvents _events;
    private readonly RemoteScannerOptions _options;
    private readonly CloudClientOptions _cloudOptions;
    private readonly AgeVerificationOptions _ageOptions;
    private readonly WebcamOptions _webcamOptions;
    private readonly IWebcamService? _webcam;
    private readonly SettingsSyncService? _settingsSync;
    private readonly ILogger<RemoteScannerHostedService> _logger;
    private readonly TimeProvider _timeProvider;
    private readonly RemoteScannerFifo _fifo;
    private int _consecutiveAuthFailures;

    public RemoteScannerHostedService(
        IRemoteScannerClient client,
        RemoteScannerDecisionEvaluator evaluator,
        ISessionPersister persister,
        PipelineEvents events,
        IOptions<RemoteScannerOptions> options,
        IOptions<CloudClientOptions> cloudOptions,
        IOptions<AgeVerificationOptions> ageOptions,
        ILogger<RemoteScannerHostedService> logger,
        IWebcamService? webcam = null,
        IOptions<WebcamOptions>? webcamOptions = null,
        SettingsSyncService? settingsSync = null,
        TimeProvider? timeProvider = null)
    {
        _client = client;
        _evaluator = evaluator;
        _persister = persister;
        _events = events;
        _options = options.Value;
        _cloudOptions = cloudOptions.Value;
        _ageOptions = ageOptions.Value;
        _webcamOptions = webcamOptions?.Value ?? new WebcamOptions();
        _webcam = webcam;
        _settingsSync = settingsSync;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // The FIFO holds at most MaxFifo items.
        _fifo = new RemoteScannerFifo(_options.MaxFifo);
        HealthCheck = new PollHealthCheck(this);
    }

    public IHealthCheck HealthCheck { get; }

    public DateTime? LastPollSuccessUtc { get; private set; }

    public string? LastPollError { get; private set; }

    public int ProcessedCount { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Disabled: the service ends at once and the health check reports healthy.
        if (!_options.Enabled)
        {
            _logger.LogInformation("Remote scanner polling disabled");
            return;
        }

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // The next delay comes from the poll itself, so backoff and server-set intervals
                // take effect.
                var delayMs = await PollOnceAsync(stoppingToken).ConfigureAwait(false);
                await Task.Delay(delayMs, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>One poll and the processing of what it returned; yields the delay before the next poll.</summary>
    internal async Task<int> PollOnceAsync(CancellationToken ct)
    {
        // A null fingerprint is polled as an empty string.
        var fingerprint = _cloudOptions.MachineFingerprint ?? string.Empty;
        var poll = await _client.PollAsync(fingerprint, _options.PollLimit, ct).ConfigureAwait(false);
        if (!poll.Success)
        {
            LastPollError = poll.ErrorMessage;
            // Only auth failures grow the count; any other failure resets it, so only an unbroken
            // run of auth failures feeds the backoff.
            _consecutiveAuthFailures = RemoteScannerPollBackoff.IsAuthFailure(poll.HttpStatusCode)
                ? _consecutiveAuthFailures + 1
                : 0;
            // A failed poll uses the configured interval, never a server one.
            return RemoteScannerPollBackoff.NextDelayMs(_consecutiveAuthFailures, _options.PollIntervalMs);
        }

        _consecutiveAuthFailures = 0;
        LastPollError = null;
        LastPollSuccessUtc = _timeProvider.GetUtcNow().UtcDateTime;
        // Every item goes through the FIFO; each dequeued item is marked processed after
        // ProcessAsync, even when processing failed. Cancellation skips the mark.
        _fifo.EnqueueNew(poll.Pending, LastPollSuccessUtc.Value);
        while (_fifo.TryDequeue(_timeProvider.GetUtcNow().UtcDateTime) is { } pending)
        {
            await ProcessAsync(pending, fingerprint, ct).ConfigureAwait(false);
            _fifo.MarkProcessed(pending.QueueId);
        }

        // The server's interval, when it sends one, overrides the configured one.
        return RemoteScannerPollBackoff.NextDelayMs(0, poll.PollIntervalMs ?? _options.PollIntervalMs);
    }

    private async Task ProcessAsync(RemoteScannerPendingItem pending, string fingerprint, CancellationToken ct)
    {
        var scan = pending.Scan;
        try
        {
            // The still is taken when the item is processed; with no webcam or no frame the
            // session goes on without one.
            var webcam = CaptureWebcamStill();
            if (webcam is not null)
                await AttachWithRetryAsync(fingerprint, scan.ScanId, pending.QueueId, webcam, ct).ConfigureAwait(false);

            // The cloud's minimum age wins once settings sync has one; otherwise the local option
            // applies.
            var minimumAge = _settingsSync is { HasMinAgeFromCloud: true } ? _settingsSync.EffectiveMinAge : _ageOptions.MinimumAge;
            var session = RemoteScannerSessionFactory.Create(pending, webcam, _timeProvider.GetUtcNow().UtcDateTime, minimumAge);
            session = await _evaluator.EvaluateAsync(session, scan, ct).ConfigureAwait(false);

            var folder = await _persister.PersistAsync(session, ct).ConfigureAwait(false);
            // Marks the folder as uploaded so the session is never ingested again; written before
            // the session is presented.
            RemoteScannerUploadMarkers.Write(folder, _timeProvider.GetUtcNow().UtcDateTime);
            session = session with { Stage = PipelineStage.Persisted, SessionFolderPath = folder };

            ProcessedCount++;
            _logger.LogInformation("Remote scan {SessionId} from {Station}: {Verdict}",
                session.SessionId, pending.StationName, session.Decision?.Verdict);
            // Raised only after the session is persisted and marked.
            _events.OnRemoteScanPresented(session);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Remote scan {ScanId}/{QueueId} could not be processed", scan.ScanId, pending.QueueId);
            // Reports the failure so the cloud can close the scan; an exception thrown here leaves
            // ProcessAsync.
            await _client.CompleteFailedAsync(fingerprint, scan.ScanId, pending.QueueId, ex.Message, ct).ConfigureAwait(false);
        }
    }

    private byte[]? CaptureWebcamStill()
    {
        if (_webcam is not { IsAvailable: true })
            return null;
        // The frame is disposed once encoded.
        using var frame = _webcam.GrabLatestFrame();
        return frame is null
            ? null
            : WebcamSnapshotEncoder.EncodeJpeg(frame, _webcamOptions.SnapshotMaxWidth, _webcamOptions.SnapshotJpegQuality);
    }

    private async Task AttachWithRetryAsync(string fingerprint, long scanId, long queueId, byte[] jpeg, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            var result = await _client.AttachWebcamAsync(fingerprint, scanId, queueId, jpeg, ct).ConfigureAwait(false);
            // Example: AttachRetryCount 3, backoff 500 ms: try, wait 500, try, wait 1000, try,
            // give up. A count below 1 still makes one attempt.
            if (result.Success || attempt >= Math.Max(1, _options.AttachRetryCount))
                return;
            // A negative backoff is treated as 0; the wait grows linearly with the attempt number.
            await Task.Delay(Math.Max(0, _options.AttachRetryBackoffMs) * attempt, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Degraded while polls fail; healthy after a successful poll or while disabled.</summary>
    private sealed class PollHealthCheck : IHealthCheck
    {
        private readonly RemoteScannerHostedService _owner;

        public PollHealthCheck(RemoteScannerHostedService owner) => _owner = owner;

        public string Name => "RemoteScanner";

        public HealthCheckResult Check()
        {
            if (!_owner._options.Enabled)
                return HealthCheckResult.Healthy("Remote scanner disabled");
            // A non-null error means the last poll failed; a successful poll clears it.
            if (_owner.LastPollError is { } error)
            {
                return HealthCheckResult.Degraded($"Remote scanner poll failing: {error}", new Dictionary<string, object>
                {
                    ["last_success_utc"] = _owner.LastPollSuccessUtc?.ToString("O") ?? "(never)",
                    ["processed"] = _owner.ProcessedCount,
                });
            }

            return HealthCheckResult.Healthy(_owner.LastPollSuccessUtc is null ? "Awaiting first poll" : "Polling");
        }
    }
}
