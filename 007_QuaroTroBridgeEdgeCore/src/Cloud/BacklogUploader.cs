/*
 * Uploads persisted scan sessions from disk to the cloud ingest endpoint as a hosted background
 * service, then trims their local files. Sessions reach one bounded channel from pipeline
 * completion events, from EnqueueAsync, and from folder rescans that run at startup, on a timer,
 * on manual request and after a paused upload allowance resumes. Between one and five consumer
 * tasks drain the channel. Each session goes through an in-process retry ladder, then delayed
 * re-queues, then a persisted dead-letter record whose backoff later rescans honour. Upload state
 * lives on disk as marker files in each session folder. The counters shown to the UI are snapshots
 * that rescans, uploads and dead-lettering refresh.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Sync;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Infrastructure;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Storage;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// StartAsync subscribes to events before calling the base, which launches ExecuteAsync. The
/// counters and the drain wait exposed through IUploadQueueStatus are read from other threads while
/// consumer tasks update state.
/// </summary>
public sealed class BacklogUploader : BackgroundService, IUploadQueueStatus
{
    /// <summary>
    /// Pauses between attempts within one upload cycle. Index i is the wait after failed attempt i,
    /// so one cycle makes six attempts (array length plus one). If every attempt fails quickly, the
    /// cycle waits 10 s + 30 s + 1 min + 5 min + 15 min = 21 min 40 s in total.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    {
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
    };

    private readonly ICloudClient _cloudClient;
    private readonly PipelineEvents _events;
    private readonly ILogger<BacklogUploader> _logger;
    private readonly IErrorReporter? _errorReporter;
    private readonly string _sessionBasePath;
    private readonly BacklogUploaderOptions _options;
    private readonly CloudClientOptions? _cloudOptions;
    private readonly ISessionIndexWriter? _indexWriter;
    private readonly IProfileStore? _profileStore;
    private readonly PostUploadCleanupOptions _cleanupOptions;
    private readonly ICalibrationRetentionGovernor _calibrationGovernor;
    private readonly TimeProvider _timeProvider;
    private readonly IStationNameProvider? _stationNameProvider;
    private readonly IUploadAllowance? _uploadAllowance;
    private readonly IUserSettingsStore? _userSettings;
    private readonly ISessionStore _sessionStore;
    private readonly SessionFolderEnumerator _folderEnumerator;

    /// <summary>
    /// Shared queue for every producer and consumer, capped at 500 sessions. With FullMode Wait,
    /// WriteAsync callers await free space, while TryWrite returns false at once and the session is
    /// not queued. Such a session still sits on disk without a marker, so a later rescan finds it
    /// again.
    /// </summary>
    private readonly Channel<ScanSession> _uploadQueue = Channel.CreateBounded<ScanSession>(
        new BoundedChannelOptions(500) { FullMode = BoundedChannelFullMode.Wait });
    /// <summary>
    /// Number of delayed re-queues already scheduled per session id after exhausted ladders. The
    /// entry is removed on success and when the session is dead-lettered, so the first cycle after
    /// a dead letter starts again from zero.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _requeueCounts = new();

    /// <summary>
    /// With the default of 3, a session gets four full ladders (24 attempts) before it is
    /// dead-lettered.
    /// </summary>
    internal const int DefaultMaxRequeueAttempts = 3;
    private int _maxRequeueAttempts = DefaultMaxRequeueAttempts;

    /// <summary>
    /// Can be changed at runtime. A value of 0 or less dead-letters a session on its first
    /// exhausted ladder, because the check below is requeueCount &lt; MaxRequeueAttempts.
    /// </summary>
    public int MaxRequeueAttempts { get => _maxRequeueAttempts; set => _maxRequeueAttempts = value; }
    /// <summary>
    /// Wait before an exhausted session re-enters the queue for another full ladder.
    /// </summary>
    internal static readonly TimeSpan RequeueDelay = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Short wait used for every gate: no activated serial, a paused allowance, or an ingest gating
    /// failure. These deferrals leave the re-queue count untouched, so a gated session keeps coming
    /// back every 10 seconds until the gate opens.
    /// </summary>
    internal static readonly TimeSpan GateDeferDelay = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A folder counts as uploaded when either marker exists. Both are written on success, and the
    /// later write time of the two drives image retention.
    /// </summary>
    internal static readonly string[] UploadedMarkerNames = { ".uploaded", ".uploaded.txt" };

    /// <summary>
    /// Known JPEG names deleted first by DeleteJpegFiles, before its wildcard pass removes any
    /// other top-level *.jpg.
    /// </summary>
    internal static readonly string[] PostUploadJpegFiles =
    {
        "face_crop.jpg",
        "front.jpg",
        "profile.jpg",
        "webcam.jpg",
        "back.jpg"
    };

    /// <summary>
    /// Copied next to retained raw captures, but only into a calibration folder that already
    /// exists.
    /// </summary>
    internal static readonly string[] CalibrationSidecarFiles =
    {
        "meta.json",
        "ocr_snapshot.json"
    };

    /// <summary>
    /// Session ids currently inside UploadWithRetryCoreAsync. The same session can be queued twice,
    /// by the completion event and by a rescan. Whichever consumer reaches it second skips it
    /// instead of uploading it in parallel.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _uploadsInFlight = new();
    /// <summary>
    /// Per-folder ledger of sessions whose retry and re-queue cycles all failed. Rescans read it to
    /// honour backoff, and a successful upload clears it.
    /// </summary>
    private readonly UploadDeadLetterStore _deadLetters;

    /// <summary>
    /// Written by rescans and after uploads or dead-lettering, and read from other threads through
    /// PendingCount and DeadLetteredCount. They are volatile so readers get the latest stored
    /// value.
    /// </summary>
    private volatile int _diskPendingCountSnapshot;
    private volatile int _deadLetterCountSnapshot;
    /// <summary>
    /// Captured in ExecuteAsync so the allowance-resumed handler, which receives no token, stops
    /// with the service. Until ExecuteAsync runs it holds the default token.
    /// </summary>
    private CancellationToken _stoppingToken;
    /// <summary>
    /// Stays DateTime.MinValue until the first successful upload in this process.
    /// </summary>
    private DateTime _lastSuccessfulUploadUtc = DateTime.MinValue;

    /// <summary>
    /// Sessions pending upload: the larger of the in-memory queue depth and the number of
    /// sessions still sitting on disk awaiting their initial upload, as counted by the last
    /// rescan. A rescan that reveals a larger disk backlog therefore raises this count, so the
    /// UI's syncing state persists until the disk backlog actually drains.
    /// </summary>
    public int PendingCount => Math.Max(_uploadQueue.Reader.Count, _diskPendingCountSnapshot);

    /// <summary>
    /// Incremented once per successful upload since the service started.
    /// </summary>
    public int UploadedCount { get; private set; }
    /// <summary>
    /// Incremented once per dead-letter event, that is, per fully exhausted set of cycles, not per
    /// failed attempt.
    /// </summary>
    public int FailedCount { get; private set; }

    /// <summary>
    /// Sessions currently dead-lettered on disk (full retry ladder exhausted across multiple cycles).
    /// They still count toward <see cref="PendingCount"/> until Ingest accepts the original session_id.
    /// </summary>
    public int DeadLetteredCount => _deadLetterCountSnapshot;

    public DateTime LastUploadedAtUtc => _lastSuccessfulUploadUtc;

    /// <summary>
    /// Only the cloud client, events and logger are required. Every other dependency falls back to
    /// a default or stays null. A null optional service turns off the step that uses it: index
    /// updates, profile cache patching, allowance gating, station name lookup or the business-day
    /// hour setting.
    /// </summary>
    public BacklogUploader(
        ICloudClient cloudClient,
        PipelineEvents events,
        ILogger<BacklogUploader> logger,
        IOptions<SessionStorageOptions>? storageOptions = null,
        IErrorReporter? errorReporter = null,
        IOptions<BacklogUploaderOptions>? uploaderOptions = null,
        IOptions<CloudClientOptions>? cloudOptions = null,
        ISessionIndexWriter? indexWriter = null,
        IOptions<PostUploadCleanupOptions>? cleanupOptions = null,
        TimeProvider? timeProvider = null,
        SessionFolderEnumerator? folderEnumerator = null,
        IProfileStore? profileStore = null,
        IStationNameProvider? stationNameProvider = null,
        IUploadAllowance? uploadAllowance = null,
        ICalibrationRetentionGovernor? calibrationGovernor = null,
        IUserSettingsStore? userSettings = null,
        ISessionStore? sessionStore = null)
    {
        _cloudClient = cloudClient;
        _events = events;
        _logger = logger;
        // A blank or whitespace BasePath counts as unset, and the default location is used
        // instead.
        var configuredPath = storageOptions?.Value.BasePath;
        _sessionBasePath = !string.IsNullOrWhiteSpace(configuredPath)
            ? configuredPath
            : SessionStorageOptions.ResolveDefaultBasePath();
        _errorReporter = errorReporter;
        _options = uploaderOptions?.Value ?? new BacklogUploaderOptions();
        _cloudOptions = cloudOptions?.Value;
        _indexWriter = indexWriter;
        _profileStore = profileStore;
        _cleanupOptions = cleanupOptions?.Value ?? new PostUploadCleanupOptions();
        _timeProvider = timeProvider ?? TimeProvider.System;
        // The fallback enumerator is built over the same base path that the cleanup sweep walks,
        // with a null logger.
        _folderEnumerator = folderEnumerator ?? new SessionFolderEnumerator(
            Options.Create(new SessionStorageOptions { BasePath = _sessionBasePath }),
            Microsoft.Extensions.Logging.Abstractions.NullLogger<SessionFolderEnumerator>.Instance);
        _stationNameProvider = stationNameProvider;
        _uploadAllowance = uploadAllowance;
        // The fallback governor shares the cleanup options and the time provider with the sweep
        // below.
        _calibrationGovernor = calibrationGovernor
            ?? new CalibrationRetentionGovernor(_cleanupOptions, logger, _timeProvider);
        _userSettings = userSettings;
        // Session files (meta.json, images) are read through the session store;
        // an unlogged store is used when none is supplied.
        _sessionStore = sessionStore ?? DpapiSessionStore.CreateUnlogged();
        _deadLetters = new UploadDeadLetterStore(logger, _timeProvider);
    }

    /// <summary>
    /// Subscribes before calling the base, which starts ExecuteAsync. Completions raised during the
    /// startup scan are therefore queued rather than lost.
    /// </summary>
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        _events.SessionCompleted += OnSessionCompleted;
        if (_uploadAllowance is not null)
            _uploadAllowance.Resumed += OnUploadAllowanceResumed;
        return base.StartAsync(cancellationToken);
    }

    /// <summary>
    /// Unsubscribes first so no new sessions arrive. It then completes the writer, so each
    /// consumer's ReadAllAsync ends once the remaining items are taken or the stopping token fires.
    /// </summary>
    public override Task StopAsync(CancellationToken cancellationToken)
    {
        if (_uploadAllowance is not null)
            _uploadAllowance.Resumed -= OnUploadAllowanceResumed;

        _events.SessionCompleted -= OnSessionCompleted;
        // TryComplete returns false instead of throwing if the writer is already complete.
        _uploadQueue.Writer.TryComplete();
        return base.StopAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Saved for handlers that start work outside the consumer loop.
        _stoppingToken = stoppingToken;
        _logger.LogInformation("BacklogUploader started");

        // Scan for unuploaded sessions on startup before entering consume loop.
        await ScanForUnuploadedSessionsAsync(stoppingToken);

        // A configured 0 runs one consumer, and 8 runs five.
        var concurrency = Math.Clamp(_options.MaxConcurrentUploads, 1, 5);
        var consumers = new Task[concurrency];
        for (var i = 0; i < concurrency; i++)
        {
            consumers[i] = Task.Run(() => ConsumeQueueAsync(stoppingToken), stoppingToken);
        }

        // Runs beside the consumers and is the only caller of the periodic cleanup sweep.
        var rescanTask = Task.Run(() => RescanLoopAsync(stoppingToken), stoppingToken);

        try
        {
            // Consumers end when the channel is completed and empty, or on cancellation. The
            // rescan task is awaited afterwards so its own cancellation is observed as well.
            await Task.WhenAll(consumers);
        }
        catch (OperationCanceledException)
        {
            // expected on shutdown
        }

        try
        {
            await rescanTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // expected on shutdown
        }
    }

    private async Task ConsumeQueueAsync(CancellationToken stoppingToken)
    {
        // Each consumer handles one session at a time. A cancellation thrown inside the upload
        // ends this loop.
        await foreach (var session in _uploadQueue.Reader.ReadAllAsync(stoppingToken).ConfigureAwait(false))
        {
            await UploadWithRetryAsync(session, stoppingToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// An interval of zero or less turns periodic rescans and cleanup off.
    /// </summary>
    private async Task RescanLoopAsync(CancellationToken stoppingToken)
    {
        var interval = _options.RescanInterval;
        if (interval <= TimeSpan.Zero)
        {
            return;
        }

        // Each tick waits first, so the first periodic rescan runs one full interval after the
        // startup scan. Any exception other than cancellation is logged, and the loop carries on
        // to the next tick.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(interval, stoppingToken).ConfigureAwait(false);
                await ScanForUnuploadedSessionsAsync(stoppingToken).ConfigureAwait(false);
                RunPostUploadCleanupSweep(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Periodic backlog rescan threw — next tick in {Interval}", interval);
            }
        }
    }

    /// <summary>
    /// Remote sessions are rejected here as well as in the consumer. Unlike the completion handler,
    /// this awaits space when 500 sessions are queued, and it can throw once StopAsync has
    /// completed the writer.
    /// </summary>
    public async Task EnqueueAsync(ScanSession session, CancellationToken ct = default)
    {
        // The folder check may read meta.json from disk through the session store.
        if (session.ScannerFamily == ScannerFamily.Remote || IsRemoteSessionFolder(session.SessionId, session.SessionFolderPath, _sessionStore))
        {
            _logger.LogDebug("Enqueue skipped for Remote Scanner session {SessionId}", session.SessionId);
            return;
        }

        await _uploadQueue.Writer.WriteAsync(session, ct);
    }

    /// <summary>
    /// Re-walks the canonical session folder tree and (re)queues every persisted-but-unuploaded
    /// session, ignoring dead-letter backoff, and returns how many sessions are pending upload.
    /// </summary>
    public Task<BacklogRescanResult> RescanPendingAsync(CancellationToken ct = default)
        => ScanForUnuploadedSessionsAsync(ct, respectDeadLetterBackoff: false);

    /// <summary>
    /// Waits until on-disk pending sessions and the in-memory queue both drain to zero, or until
    /// <paramref name="timeout"/> elapses. Uses <see cref="PendingCount"/> (the rescan snapshot)
    /// rather than channel depth alone, so a manual sync cannot report success while sessions
    /// are still waiting on disk.
    /// </summary>
    public async Task<bool> WaitForPendingDrainAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        // A zero or negative timeout returns the current count without recounting the disk.
        if (timeout <= TimeSpan.Zero)
        {
            return PendingCount == 0;
        }

        // Polls every 250 ms against the time provider's clock. A 2-second timeout gives about
        // eight polls plus one final check. Each poll recounts the disk, so sessions that
        // consumers upload drop out of the count.
        var deadline = _timeProvider.GetUtcNow() + timeout;
        while (_timeProvider.GetUtcNow() < deadline)
        {
            ct.ThrowIfCancellationRequested();
            RefreshDiskPendingCountSnapshot();
            if (PendingCount == 0)
            {
                return true;
            }

            await Task.Delay(TimeSpan.FromMilliseconds(250), ct).ConfigureAwait(false);
        }

        // The final recount lets a drain that finished during the last delay still return true.
        RefreshDiskPendingCountSnapshot();
        return PendingCount == 0;
    }

    /// <summary>
    /// Runs on the thread that raised the event. TryWrite never blocks that thread; when the
    /// channel is full the session is skipped until a rescan finds its folder.
    /// </summary>
    private void OnSessionCompleted(object? sender, ScanSession session)
    {
        if (session.ScannerFamily == ScannerFamily.Remote)
        {
            return;
        }

        // Only persisted sessions that have a folder are queued, because BuildPayloadAsync reads
        // everything from that folder.
        if (session.Stage == PipelineStage.Persisted && session.SessionFolderPath is not null)
        {
            _uploadQueue.Writer.TryWrite(session);
        }
    }

    /// <summary>
    /// Checks run cheapest-first: remote sessions, then sessions already marked on disk, then
    /// sessions another consumer already holds. The marker check makes a second queued copy
    /// harmless after the first upload has finished, and the in-flight set covers the time while it
    /// is still running.
    /// </summary>
    private async Task UploadWithRetryAsync(ScanSession session, CancellationToken ct)
    {
        if (session.ScannerFamily == ScannerFamily.Remote || IsRemoteSessionFolder(session.SessionId, session.SessionFolderPath, _sessionStore))
        {
            _logger.LogDebug("Skipping Remote Scanner session {SessionId} — never ingest.php", session.SessionId);
            return;
        }

        if (session.SessionFolderPath is not null && IsAlreadyUploaded(session.SessionFolderPath))
        {
            _logger.LogDebug("Skipping already-uploaded session {SessionId}", session.SessionId);
            return;
        }

        // TryAdd returns false when the id is already present, so only one consumer works on a
        // session id at a time.
        if (!_uploadsInFlight.TryAdd(session.SessionId, 0))
        {
            _logger.LogDebug("Skipping duplicate in-flight upload for session {SessionId}", session.SessionId);
            return;
        }

        try
        {
            await UploadWithRetryCoreAsync(session, ct).ConfigureAwait(false);
        }
        finally
        {
            // Removed in finally, so success, failure, deferral and cancellation all free the id.
            // A deferred re-queue of the same session can then be taken by any consumer.
            _uploadsInFlight.TryRemove(session.SessionId, out _);
        }
    }

    /// <summary>
    /// Checks the activation and allowance gates once, then runs the retry ladder. When the ladder
    /// is exhausted, it either schedules a delayed re-queue or dead-letters the session.
    /// </summary>
    private async Task UploadWithRetryCoreAsync(ScanSession session, CancellationToken ct)
    {
        // Applies only when cloud options were supplied. With null options this gate is skipped.
        if (_cloudOptions is not null && _cloudOptions.NormalizedSerial.IsEmpty)
        {
            // BG-20: until activation binds a serial, leave the session on disk and
            // requeue it after a short delay.
            _logger.LogDebug(
                "BacklogUploader deferring {SessionId} — awaiting activation (BG-20)",
                session.SessionId);
            // Not awaited, so this consumer is free at once and the session comes back after
            // GateDeferDelay.
            _ = RequeueAfterDelayAsync(session, GateDeferDelay, ct);
            return;
        }

        // Checked once per session, not before each retry. A pause that starts during the ladder
        // is seen only through an ingest gating failure.
        if (_uploadAllowance is { IsAllowed: false })
        {
            _logger.LogDebug(
                "BacklogUploader deferring {SessionId} — uploads paused ({Reason})",
                session.SessionId,
                _uploadAllowance.PauseReason ?? "upload_not_allowed");
            _ = RequeueAfterDelayAsync(session, GateDeferDelay, ct);
            return;
        }

        string? lastFailureReason = null;
        // attempt runs from 0 to 5, giving six tries. RetryDelays[attempt] is waited after each
        // failure except the last.
        for (var attempt = 0; attempt <= RetryDelays.Length; attempt++)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                // The payload is rebuilt on every attempt, so files are re-read each time. A
                // missing meta.json throws, and that counts as a failed attempt.
                var payload = await BuildPayloadAsync(session, ct).ConfigureAwait(false);
                var result = await _cloudClient.IngestSessionAsync(payload, ct).ConfigureAwait(false);

                // Pauses the allowance, if there is one, and leaves without spending an attempt or
                // a re-queue. Later sessions are then deferred by the allowance check above.
                if (result.IsUploadGatingFailure)
                {
                    _uploadAllowance?.Pause(result.ErrorCode ?? "ingest_upload_not_allowed");
                    _logger.LogWarning(
                        "BacklogUploader pausing after ingest gate failure for {SessionId}: {ErrorCode}",
                        session.SessionId,
                        result.ErrorCode ?? "<none>");
                    _ = RequeueAfterDelayAsync(session, GateDeferDelay, ct);
                    return;
                }

                // Markers are written before the disk snapshot is refreshed, so the recount no
                // longer includes this session. They are also written before raw and JPEG cleanup,
                // so files are deleted only after the upload is recorded on disk.
                if (result.Success)
                {
                    UploadedCount++;
                    _requeueCounts.TryRemove(session.SessionId, out _);
                    var nowOffset = _timeProvider.GetUtcNow();
                    var uploadedAtUtc = nowOffset.UtcDateTime;
                    _lastSuccessfulUploadUtc = uploadedAtUtc;
                    MarkUploaded(session, uploadedAtUtc);
                    if (session.SessionFolderPath is not null)
                    {
                        _deadLetters.Clear(session.SessionFolderPath);
                    }

                    // Makes PendingCount and DeadLetteredCount drop right away instead of waiting
                    // for the next rescan.
                    RefreshDiskPendingCountSnapshot();

                    // The index update is optional. Any failure other than cancellation is logged,
                    // and the markers remain the record of the upload.
                    if (_indexWriter is not null)
                    {
                        try
                        {
                            await _indexWriter.SetUploadedAsync(session.SessionId, ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception indexEx)
                        {
                            _logger.LogDebug(
                                indexEx,
                                "Could not flag {SessionId} as uploaded in SQLite index — markers on disk still authoritative",
                                session.SessionId);
                        }
                    }

                    // Runs before cleanup, and reads only the session object and the ingest
                    // result, not files in the folder.
                    await ApplyIngestProfileBackfillAsync(session, result, ct).ConfigureAwait(false);

                    // Raw captures go right after upload when enabled. The governor may first copy
                    // them to the calibration folder.
                    if (session.SessionFolderPath is not null && _cleanupOptions.RawDeleteAfterUpload)
                    {
                        DeleteRawFiles(session.SessionFolderPath, session.SessionId);
                    }

                    // Drop the heavy JPEGs only when the user isn't holding images
                    // past upload. Sessions with `image_retention_hours > 0` keep their
                    // JPEGs until the periodic sweep ages them out (see
                    // `RunPostUploadCleanupSweep`).
                    if (session.SessionFolderPath is not null && _cleanupOptions.ImageRetentionHours <= 0)
                    {
                        DeleteJpegFiles(session.SessionFolderPath, session.SessionId);
                    }

                    var crossBridgeAlert = result.CrossBridgeAlert;
                    // The alert is surfaced only when ShouldSurface approves it. It receives the
                    // session, this bridge's serial (null when options are absent or the serial is
                    // empty) and the resolved station name.
                    var surfaceAlert = crossBridgeAlert is not null
                        && CrossBridgeAlertEligibility.ShouldSurface(
                            session,
                            crossBridgeAlert,
                            _cloudOptions?.NormalizedSerial.IsEmpty == false
                                ? _cloudOptions.NormalizedSerial.Value
                                : null,
                            _stationNameProvider?.ResolvedName);

                    // Non-destructive copy marked Uploaded. The profile id and verified flag keep
                    // the session's own values when ingest omits them, and the alert is carried
                    // only when it is surfaced.
                    var updated = session with
                    {
                        Stage = PipelineStage.Uploaded,
                        UploadedAtUtc = uploadedAtUtc,
                        CrossBridgeAlert = surfaceAlert ? result.CrossBridgeAlert : null,
                        CloudProfileId = result.ProfileId ?? session.CloudProfileId,
                        ProfileVerified = result.ProfileVerified ?? session.ProfileVerified,
                    };

                    // Subscribers see the uploaded session before any cross-bridge alert is raised
                    // for it.
                    _events.OnSessionUploaded(updated);

                    if (surfaceAlert)
                    {
                        var alert = result.CrossBridgeAlert!;
                        // Exceptions from alert handlers are logged and swallowed, because the
                        // upload is already recorded.
                        try
                        {
                            _events.OnCrossBridgeAlertRaised(updated, alert);
                            _logger.LogInformation(
                                "Cross-bridge alert for session {SessionId}: profile {ProfileId} also seen at {OtherStation} ({OtherSerial}) {Minutes}m ago",
                                session.SessionId,
                                alert.ProfileId,
                                alert.OtherStationName ?? "(unknown station)",
                                alert.OtherSerial ?? "(unknown serial)",
                                alert.MinutesAgo);
                        }
                        catch (Exception eventEx)
                        {
                            _logger.LogWarning(eventEx, "Cross-bridge alert raise threw for {SessionId}", session.SessionId);
                        }
                    }
                    else if (result.CrossBridgeAlert is not null)
                    {
                        _logger.LogDebug(
                            "Cross-bridge alert suppressed for session {SessionId} (unreadable scan or same Bridge)",
                            session.SessionId);
                    }

                    _logger.LogInformation("Uploaded session {SessionId} on attempt {Attempt}", session.SessionId, attempt + 1);
                    return;
                }

                // A rejected upload keeps its message for the dead-letter ledger and falls through
                // to the retry wait.
                lastFailureReason = result.ErrorMessage;
                _logger.LogWarning(
                    "Upload rejected for {SessionId}: {Error}",
                    session.SessionId,
                    result.ErrorMessage);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A thrown exception is treated like a rejection, and its message becomes the last
                // failure reason.
                lastFailureReason = ex.Message;
                _logger.LogWarning(ex, "Upload attempt {Attempt} failed for {SessionId}", attempt + 1, session.SessionId);
            }

            // After the sixth attempt no delay is left, so the ladder ends.
            if (attempt >= RetryDelays.Length)
            {
                break;
            }

            var delay = RetryDelays[attempt];
            _logger.LogDebug("Retrying {SessionId} in {Delay}", session.SessionId, delay);
            // Cancellation during this wait propagates out and ends the consumer loop.
            await Task.Delay(delay, ct).ConfigureAwait(false);
        }

        // All retries exhausted. Schedule a delayed re-queue up to MaxRequeueAttempts
        // so an extended cloud outage doesn't permanently abandon sessions that
        // would succeed once connectivity returns.
        var requeueCount = _requeueCounts.GetOrAdd(session.SessionId, 0);
        // With MaxRequeueAttempts 3, counts 0, 1 and 2 each schedule a re-queue 30 minutes out.
        // The fourth exhausted ladder sees 3, removes the entry and dead-letters the session.
        if (requeueCount < MaxRequeueAttempts)
        {
            // The in-flight set keeps other consumers off this id, so no other consumer writes
            // this key between the read above and this write.
            _requeueCounts[session.SessionId] = requeueCount + 1;
            _logger.LogWarning(
                "Upload exhausted for {SessionId}, scheduling re-queue #{Attempt}/{Max} in {Delay}",
                session.SessionId, requeueCount + 1, MaxRequeueAttempts, RequeueDelay);
            _ = RequeueAfterDelayAsync(session, RequeueDelay, ct);
        }
        else
        {
            _requeueCounts.TryRemove(session.SessionId, out _);
            // The ledger entry stores the reason from the last attempt and the backoff that
            // rescans will honour.
            FailedCount++;
            var deadLetter = RecordDeadLetter(session, lastFailureReason);
            _logger.LogError(
                "All upload and re-queue attempts exhausted for {SessionId} (cycle {Cycle}); next attempt after {NextAttempt:u}",
                session.SessionId,
                deadLetter?.ExhaustedCycles ?? 0,
                deadLetter?.NextAttemptUtc);
            if (_errorReporter is not null && (deadLetter is null || deadLetter.ExhaustedCycles <= 1))
            {
                // Report only the first exhausted cycle so a persistent
                // per-session failure cannot flood the error reporting pipeline.
                try
                {
                    // With the defaults the message reads 6 x 4 cycles: attempts per ladder times
                    // the first ladder plus its re-queues.
                    await _errorReporter.ReportAsync(new ErrorReport(
                        ErrorType: "UploadExhausted",
                        Message: $"All upload attempts ({RetryDelays.Length + 1} x {MaxRequeueAttempts + 1} cycles) failed for session {session.SessionId}",
                        StackTrace: null,
                        SessionId: session.SessionId,
                        Stage: "Uploaded",
                        TimestampUtc: DateTime.UtcNow,
                        Source: nameof(BacklogUploader)), ct).ConfigureAwait(false);
                }
                catch
                {
                    // error reporting must never stop the consumer loop
                }
            }
        }
    }

    /// <summary>
    /// Records a dead-letter ledger entry for a session whose full upload retry ladder just
    /// exhausted, and re-snapshots the pending count so <see cref="DeadLetteredCount"/>
    /// reflects it. No-op for in-memory sessions with no canonical folder.
    /// </summary>
    private UploadDeadLetterState? RecordDeadLetter(ScanSession session, string? lastFailureReason)
    {
        if (session.SessionFolderPath is null)
        {
            return null;
        }

        // Backoff bounds come from the uploader options. The returned state carries the
        // exhausted-cycle count and next eligible time that the caller logs and uses to decide on
        // reporting.
        var state = _deadLetters.Record(
            session.SessionFolderPath,
            _options.ExhaustedRetryInitialBackoff,
            _options.ExhaustedRetryMaxBackoff,
            lastFailureReason);
        // Recounts so DeadLetteredCount includes the new entry at once.
        RefreshDiskPendingCountSnapshot();
        return state;
    }

    /// <summary>
    /// Fire-and-forget, so the code raising the allowance's Resumed event is not held up by a
    /// folder walk. The rescan honours dead-letter backoff.
    /// </summary>
    private void OnUploadAllowanceResumed() => _ = DrainAfterAllowanceResumedAsync(_stoppingToken);

    private async Task DrainAfterAllowanceResumedAsync(CancellationToken ct)
    {
        try
        {
            _logger.LogInformation("Upload allowance resumed — rescanning session folders for deferred uploads");
            // The rescan re-queues sessions whose deferral delay has not yet run out. Any
            // duplicates are skipped by the in-flight and marker checks.
            await ScanForUnuploadedSessionsAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Upload-allowance resume drain cancelled — service shutting down");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Upload-allowance resume drain threw — periodic rescan will retry");
        }
    }

    /// <summary>
    /// Runs detached from the consumer. After the delay, WriteAsync waits for room if the channel
    /// is full. Only cancellation is caught here.
    /// </summary>
    private async Task RequeueAfterDelayAsync(ScanSession session, TimeSpan delay, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delay, ct);
            await _uploadQueue.Writer.WriteAsync(session, ct);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Requeue delay cancelled for session {SessionId} — service shutting down", session.SessionId);
        }
    }

    /// <summary>
    /// Reads meta.json and images through the session store, strips identity fields, and chooses
    /// the profile image from the verdict in the filtered JSON.
    /// </summary>
    private async Task<SessionUploadPayload> BuildPayloadAsync(ScanSession session, CancellationToken ct)
    {
        var folder = session.SessionFolderPath
            ?? throw new InvalidOperationException("Session " + session.SessionId + " has no folder path");

        var metaPath = Path.Combine(folder, "meta.json");
        var metaContent = await _sessionStore.ReadTextAsync(metaPath, ct).ConfigureAwait(false);
        if (metaContent is null)
        {
            throw new InvalidOperationException(
                "Session " + session.SessionId + " has no readable meta.json");
        }

        // Identity keys the filter removes are logged by name, and the session uploads as an
        // unknown scan.
        var identityFiltered = IngestIdentityFilter.Apply(metaContent);
        if (identityFiltered.WasFiltered)
        {
            _logger.LogInformation(
                "Ingest identity contract withheld {Keys} for {SessionId}: incomplete identity uploads as an unknown scan",
                string.Join(",", identityFiltered.RemovedKeys),
                session.SessionId);
        }

        var metaJson = identityFiltered.MetaJson;

        // When the verdict forces an unknown upload, the full front image is sent instead of the
        // face crop. profile.jpg is used when front.jpg is missing or empty.
        var forceUnknown = SessionVerdictReader.ShouldForceUnknownUpload(metaJson);
        byte[]? profile;
        byte[]? webcam;
        byte[]? back;

        if (forceUnknown)
        {
            profile = await TryReadAsync(folder, "front.jpg", ct).ConfigureAwait(false);
            if (profile is null)
            {
                profile = await TryReadAsync(folder, "profile.jpg", ct).ConfigureAwait(false);
            }
        }
        else
        {
            profile = await TryReadAsync(folder, "face_crop.jpg", ct).ConfigureAwait(false);
        }

        webcam = await TryReadAsync(folder, "webcam.jpg", ct).ConfigureAwait(false);
        // Missing or empty images become null and are left out of the payload.
        back = await TryReadAsync(folder, "back.jpg", ct).ConfigureAwait(false);

        // The generic file dictionary stays empty. Images travel only in the named Profile, Webcam
        // and Back properties.
        return new SessionUploadPayload(
            session.SessionId,
            metaJson,
            new Dictionary<string, byte[]>(0),
            ForceUnknown: forceUnknown)
        {
            Profile = profile,
            Webcam = webcam,
            Back = back,
        };
    }

    /// <summary>
    /// Reads a session file through the session store; returns null when the file
    /// is missing or empty.
    /// </summary>
    private async Task<byte[]?> TryReadAsync(string folder, string filename, CancellationToken ct)
    {
        // A null read and a zero-length read both map to null, so callers test for null only.
        var path = Path.Combine(folder, filename);
        var raw = await _sessionStore.ReadBytesAsync(path, ct).ConfigureAwait(false);
        return raw is { Length: > 0 } ? raw : null;
    }

    /// <summary>
    /// A session without a folder gets no marker. Only the in-memory counters and events reflect
    /// its upload.
    /// </summary>
    private static void MarkUploaded(ScanSession session, DateTime uploadedAtUtc)
    {
        if (session.SessionFolderPath is null)
        {
            return;
        }

        // The round-trip "O" format keeps UTC in the text. The sweep uses the files' write times,
        // not this content.
        var stamp = uploadedAtUtc.ToString("O");
        foreach (var name in UploadedMarkerNames)
        {
            WriteMarker(session.SessionFolderPath, name, stamp);
        }
    }

    /// <summary>
    /// Ingest returns <c>profile_id</c> + <c>profile_verified</c> for a scan. This
    /// backfills the profile id on the session's index row and patches the local profile
    /// cache: an existing local profile only gets its verification flag updated, otherwise a
    /// minimal row is built from the session's barcode data.
    /// </summary>
    private async Task ApplyIngestProfileBackfillAsync(ScanSession session, IngestResult result, CancellationToken ct)
    {
        // Nothing is patched when ingest returned no profile id.
        if (result.ProfileId is not { } profileId)
        {
            return;
        }

        if (_indexWriter is not null)
        {
            try
            {
                // Index backfill is optional. Failures other than cancellation are logged and the
                // cache patch still runs.
                await _indexWriter.SetProfileIdAsync(session.SessionId, profileId, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception indexEx)
            {
                _logger.LogDebug(
                    indexEx,
                    "Could not backfill profile_id on session {SessionId} index row",
                    session.SessionId);
            }
        }

        if (_profileStore is null)
        {
            return;
        }

        try
        {
            // An existing local profile only gets its verified flag updated, and only when ingest
            // returned one.
            var local = await _profileStore.GetByIdAsync(profileId, ct).ConfigureAwait(false);
            if (local is not null)
            {
                if (result.ProfileVerified is { } verdict)
                {
                    await _profileStore.SetVerifiedAsync(profileId, verdict, ct).ConfigureAwait(false);
                }
                return;
            }

            // No local profile yet: build a minimal row from the session's barcode data
            // so the profile is available locally right away.
            var row = new ProfileRow(
                ProfileId: profileId,
                FirstName: session.BarcodeData?.FirstName,
                LastName: session.BarcodeData?.LastName,
                DateOfBirth: session.BarcodeData?.DateOfBirth,
                PreferredIdNumber: null,
                PreferredIdState: session.BarcodeData?.JurisdictionCode,
                LastSeenUtc: session.CapturedAtUtc,
                LastSeenSerial: null,
                LastSeenStation: null,
                ProfileVerified: result.ProfileVerified ?? false);

            // The new row leaves id number, serial and station null, and sets verified to false
            // when ingest omitted it.
            await _profileStore.UpsertAsync(row, DateTime.UtcNow, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception profileEx)
        {
            // A failed cache patch does not undo the upload. It is logged at debug level only.
            _logger.LogDebug(
                profileEx,
                "Could not patch local profile cache after ingest for session {SessionId}",
                session.SessionId);
        }
    }

    /// <summary>
    /// Checks the file system directly, not the session store. Either marker name is enough.
    /// </summary>
    internal static bool IsAlreadyUploaded(string folder)
    {
        foreach (var marker in UploadedMarkerNames)
        {
            if (File.Exists(Path.Combine(folder, marker)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Remote Scanner sessions must never enter the Ingest upload path. They are recognised by
    /// a <c>remote-</c> session id or folder name, or by <c>scanner_family</c> in meta.json.
    /// </summary>
    internal static bool IsRemoteSessionFolder(string sessionId, string? folderPath, ISessionStore store)
    {
        // Case-sensitive ordinal prefix match, so a "Remote-" id does not match.
        if (!string.IsNullOrWhiteSpace(sessionId)
            && sessionId.StartsWith("remote-", StringComparison.Ordinal))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return false;
        }

        // Trailing separators are trimmed first, so ".../remote-abc/" yields the folder name
        // "remote-abc".
        var folderName = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (!string.IsNullOrWhiteSpace(folderName)
            && folderName.StartsWith("remote-", StringComparison.Ordinal))
        {
            return true;
        }

        try
        {
            var metaPath = Path.Combine(folderPath, "meta.json");
            if (!File.Exists(metaPath))
            {
                return false;
            }

            // The JSON is not parsed. Only the two exact spellings below match.
            var json = store.ReadText(metaPath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            return json.Contains("\"scanner_family\": \"Remote\"", StringComparison.Ordinal)
                   || json.Contains("\"scanner_family\":\"Remote\"", StringComparison.Ordinal);
        }
        catch
        {
            // Any read error counts as not remote, so the session stays eligible for upload.
            return false;
        }
    }

    private static void WriteMarker(string folder, string filename, string contents)
    {
        try
        {
            // Writes directly through File, bypassing the session store, and overwrites any
            // existing marker.
            File.WriteAllText(Path.Combine(folder, filename), contents);
        }
        catch
        {
            // Marker is best-effort — failure to write doesn't invalidate the upload.
        }
    }

    /// <summary>
    /// Recounts without a cancellation token, so it walks the whole tree. A failure keeps the
    /// previous snapshot values.
    /// </summary>
    private void RefreshDiskPendingCountSnapshot()
    {
        try
        {
            _diskPendingCountSnapshot = CountUnuploadedSessionsOnDisk(CancellationToken.None, out var deadLettered);
            _deadLetterCountSnapshot = deadLettered;
        }
        catch (OperationCanceledException)
        {
            // shutdown — keep prior snapshot rather than logging a warning.
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to refresh disk pending snapshot during manual sync drain wait");
        }
    }

    /// <summary>
    /// Counts persisted-but-unuploaded session folders, and how many of them are
    /// dead-lettered, without enqueueing anything.
    /// </summary>
    private int CountUnuploadedSessionsOnDisk(CancellationToken ct, out int deadLettered)
    {
        // MaxSessionAgeDays 7 drops folders whose meta.json was created more than seven days ago.
        // A value of 0 or less leaves the cutoff at MinValue, which turns the filter off.
        var cutoff = _options.MaxSessionAgeDays > 0
            ? DateTime.UtcNow.AddDays(-_options.MaxSessionAgeDays)
            : DateTime.MinValue;

        var pending = 0;
        deadLettered = 0;

        foreach (var folder in EnumerateSessionFolders())
        {
            ct.ThrowIfCancellationRequested();

            var metaPath = Path.Combine(folder, "meta.json");
            if (!File.Exists(metaPath))
            {
                continue;
            }

            if (IsAlreadyUploaded(folder))
            {
                continue;
            }

            // The folder name serves as the session id for the remote prefix check.
            if (IsRemoteSessionFolder(Path.GetFileName(folder), folder, _sessionStore))
            {
                continue;
            }

            // Age comes from the meta.json file's creation time, not from any capture time inside
            // it.
            var creationUtc = File.GetCreationTimeUtc(metaPath);
            if (cutoff > DateTime.MinValue && creationUtc < cutoff)
            {
                continue;
            }

            if (File.Exists(UploadDeadLetterStore.MarkerPath(folder)))
            {
                deadLettered++;
            }

            pending++;
        }

        return pending;
    }

    /// <summary>
    /// Enqueues each eligible folder and replaces both snapshots. A manual rescan passes false,
    /// which enqueues dead-lettered sessions even while their backoff is running.
    /// </summary>
    private async Task<BacklogRescanResult> ScanForUnuploadedSessionsAsync(
        CancellationToken ct,
        bool respectDeadLetterBackoff = true)
    {
        try
        {
            var queued = 0;
            var pending = 0;
            var deadLettered = 0;
            var backedOff = 0;
            // nowUtc is compared against each dead letter's NextAttemptUtc.
            var nowUtc = _timeProvider.GetUtcNow().UtcDateTime;
            var cutoff = _options.MaxSessionAgeDays > 0
                ? DateTime.UtcNow.AddDays(-_options.MaxSessionAgeDays)
                : DateTime.MinValue;

            foreach (var folder in EnumerateSessionFolders())
            {
                ct.ThrowIfCancellationRequested();

                var metaPath = Path.Combine(folder, "meta.json");
                if (!File.Exists(metaPath))
                {
                    continue;
                }

                if (IsAlreadyUploaded(folder))
                {
                    continue;
                }

                var sessionId = Path.GetFileName(folder);
                if (IsRemoteSessionFolder(sessionId, folder, _sessionStore))
                {
                    continue;
                }

                var creationUtc = File.GetCreationTimeUtc(metaPath);
                if (cutoff > DateTime.MinValue && creationUtc < cutoff)
                {
                    continue;
                }

                // Counted before the backoff check, so backed-off sessions still keep PendingCount
                // above zero.
                pending++;

                var deadLetter = _deadLetters.TryRead(folder);
                if (deadLetter is not null)
                {
                    deadLettered++;
                    if (respectDeadLetterBackoff && deadLetter.NextAttemptUtc > nowUtc)
                    {
                        // Upload ladder exhausted for this session and its backoff has not
                        // elapsed; leave it on disk (still counted as pending) and let the
                        // next eligible rescan try again.
                        backedOff++;
                        continue;
                    }
                }

                // Rebuilt from the folder alone. The id is the folder name, the family is Unknown,
                // and the capture time is the meta.json creation time.
                var session = new ScanSession
                {
                    SessionId = sessionId,
                    Stage = PipelineStage.Persisted,
                    ScannerFamily = ScannerFamily.Unknown,
                    CapturedAtUtc = creationUtc,
                    SessionFolderPath = folder,
                };

                // When the channel is full, TryWrite fails and the session is not counted as
                // queued. It stays pending for the next rescan.
                if (_uploadQueue.Writer.TryWrite(session))
                {
                    queued++;
                }
            }

            // Overwritten as a whole, so sessions uploaded elsewhere since the last scan drop out.
            _diskPendingCountSnapshot = pending;
            _deadLetterCountSnapshot = deadLettered;

            // With 12 pending and 0 queued, 12 backed off takes the backoff branch, while 5 backed
            // off takes the channel-full branch.
            if (queued > 0)
            {
                _logger.LogInformation(
                    "Queued {Count} unuploaded sessions from backlog scan ({Pending} pending on disk)",
                    queued,
                    pending);
            }
            else if (pending == 0)
            {
                _logger.LogDebug("Backlog rescan complete — no unuploaded sessions pending on disk");
            }
            else if (backedOff == pending)
            {
                // Every pending session is waiting out its persisted retry backoff — this is
                // normal between eligibility windows, not a full channel.
                _logger.LogInformation(
                    "Backlog rescan queued 0 — all {Pending} pending sessions are waiting out an upload backoff",
                    pending);
            }
            else
            {
                _logger.LogInformation(
                    "Backlog rescan found {Pending} pending on disk but queued 0 (channel may be full)",
                    pending);
            }

            if (deadLettered > 0)
            {
                _logger.LogWarning(
                    "{DeadLettered} of {Pending} pending sessions have exhausted a full upload retry ladder ({BackedOff} still inside their backoff)",
                    deadLettered,
                    pending,
                    backedOff);
            }

            return new BacklogRescanResult(pending, queued, true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to scan for unuploaded sessions");
            // Reported with CancellationToken.None so the report is not cut short by a
            // cancellation.
            if (_errorReporter is not null)
            {
                try
                {
                    await _errorReporter.ReportAsync(new ErrorReport(
                        ErrorType: "BacklogScanError",
                        Message: ex.Message,
                        StackTrace: ex.StackTrace,
                        SessionId: null,
                        Stage: nameof(BacklogUploader),
                        TimestampUtc: DateTime.UtcNow,
                        Source: nameof(BacklogUploader)), CancellationToken.None);
                }
                catch
                {
                    // error reporting must never crash the caller
                }
            }

            // Returns zero counts with the success flag false. The snapshots keep their previous
            // values because they are assigned only after a full walk.
            return new BacklogRescanResult(0, 0, false);
        }
    }

    private IEnumerable<string> EnumerateSessionFolders()
    {
        // Walks up to six levels below the base path through SessionFolderEnumerator and yields
        // only folder paths.
        foreach (var hit in _folderEnumerator.EnumerateSessionFolders(maxDepth: 6))
        {
            yield return hit.FolderPath;
        }
    }

    private string? FindSessionBasePath()
    {
        // A missing base directory makes the cleanup sweep do nothing.
        if (!Directory.Exists(_sessionBasePath))
        {
            return null;
        }

        return _sessionBasePath;
    }

    /// <summary>
    /// The governor decides once per session whether its raw captures are kept. Any exception in
    /// the walk is logged and ends cleanup for this folder.
    /// </summary>
    private void DeleteRawFiles(string folder, string sessionId)
    {
        try
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            // The governor's admission check decides whether this session's raw
            // captures are kept for calibration; EnforceQuotas then trims older copies.
            var retainForCalibration = _calibrationGovernor.ShouldRetain(sessionId);

            // Top-level *.raw only. Each file is copied when retained and then deleted; a failed
            // copy is logged and the delete still runs.
            foreach (var raw in Directory.EnumerateFiles(folder, "*.raw", SearchOption.TopDirectoryOnly))
            {
                if (retainForCalibration)
                {
                    TryRetainForCalibration(raw, sessionId);
                }

                TryDelete(raw, sessionId);
            }

            // Sidecar files ride along with the retained copy.
            if (retainForCalibration)
            {
                RetainCalibrationSidecars(folder, sessionId);
            }

            // Quotas run after the copies and sidecars, so trimming sees this session's complete
            // retained set.
            if (retainForCalibration)
            {
                _calibrationGovernor.EnforceQuotas();
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Raw cleanup failed for {SessionId}", sessionId);
        }
    }

    private void TryRetainForCalibration(string sourcePath, string sessionId)
    {
        try
        {
            // The calibration folder is created on the first raw copy. That is what later lets the
            // sidecars be copied.
            var calibrationRoot = EnsureCalibrationFolder(sessionId);
            var fileName = Path.GetFileName(sourcePath);
            var destination = Path.Combine(calibrationRoot, fileName);
            // Overwrites an earlier copy of the same name in this session's calibration folder.
            File.Copy(sourcePath, destination, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Calibration retention failed for {Path} ({SessionId})", Path.GetFileName(sourcePath), sessionId);
        }
    }

    private void RetainCalibrationSidecars(string folder, string sessionId)
    {
        // Resolve the session's calibration folder without creating it; sidecars
        // are only written into a folder the raw retention already created.
        try
        {
            // Same path that EnsureCalibrationFolder builds. When no raw file was copied, the
            // folder does not exist and nothing is copied.
            var calibrationRoot = Path.Combine(
                _cleanupOptions.ResolveCalibrationDirectory(),
                sessionId);
            CopyCalibrationSidecars(folder, calibrationRoot, (ex, name) =>
                _logger.LogDebug(
                    ex,
                    "Calibration sidecar retention failed for {Path} ({SessionId})",
                    name,
                    sessionId));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Calibration sidecar retention could not resolve its folder ({SessionId})", sessionId);
        }
    }

    /// <summary>
    /// Returns the number of sidecars copied. With meta.json present and ocr_snapshot.json missing
    /// it returns 1. Each failing file goes to onError, and the loop continues.
    /// </summary>
    internal static int CopyCalibrationSidecars(
        string sourceFolder,
        string calibrationFolder,
        Action<Exception, string> onError)
    {
        // Only into a folder the raw retention already created — sidecars must
        // never create a calibration folder themselves.
        if (!Directory.Exists(calibrationFolder))
        {
            return 0;
        }

        var copied = 0;
        foreach (var sidecar in CalibrationSidecarFiles)
        {
            try
            {
                var source = Path.Combine(sourceFolder, sidecar);
                if (!File.Exists(source))
                {
                    continue;
                }

                File.Copy(source, Path.Combine(calibrationFolder, sidecar), overwrite: true);
                copied++;
            }
            catch (Exception ex)
            {
                onError(ex, sidecar);
            }
        }

        return copied;
    }

    private string EnsureCalibrationFolder(string sessionId)
    {
        var root = Path.Combine(_cleanupOptions.ResolveCalibrationDirectory(), sessionId);
        // CreateDirectory is a no-op when the folder already exists.
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>
    /// Named files are removed first, then a wildcard pass removes any remaining top-level JPEGs.
    /// Any failure is logged and ends cleanup for this folder.
    /// </summary>
    private void DeleteJpegFiles(string folder, string sessionId)
    {
        try
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            foreach (var name in PostUploadJpegFiles)
            {
                TryDelete(Path.Combine(folder, name), sessionId);
            }

            // Also scoop any other *.jpg in the session folder.
            foreach (var jpg in Directory.EnumerateFiles(folder, "*.jpg", SearchOption.TopDirectoryOnly))
            {
                TryDelete(jpg, sessionId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "JPEG cleanup failed for {SessionId}", sessionId);
        }
    }

    private void TryDelete(string path, string sessionId)
    {
        try
        {
            // A missing file is skipped without logging. Delete failures are logged, and cleanup
            // carries on with the next file.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not delete {Path} during post-upload cleanup of {SessionId}", path, sessionId);
        }
    }

    /// <summary>
    /// Walks the session folders under <c>_sessionBasePath</c> and enforces the
    /// retention policy. When an upload has completed (`.uploaded` marker present), raw
    /// captures are removed when configured, and JPEGs are removed once the configured
    /// retention window has elapsed (immediately when the retention is zero).
    /// </summary>
    /// <remarks>
    /// When enabled, an identified session's readable card images are also purged once
    /// the session was captured before the current business day began.
    /// </remarks>
    internal void RunPostUploadCleanupSweep(CancellationToken ct)
    {
        try
        {
            var purgePastBusinessDay = _cleanupOptions.PurgeIdentifiedCardImagesAtDayBoundary;
            // Returns at once when no raw deletion, image retention or day-boundary purge is
            // configured.
            if (!_cleanupOptions.RawDeleteAfterUpload
                && _cleanupOptions.ImageRetentionHours <= 0
                && !purgePastBusinessDay)
            {
                return;
            }

            var root = FindSessionBasePath();
            if (root is null)
            {
                return;
            }

            var now = _timeProvider.GetUtcNow().UtcDateTime;
            // The boundary is computed once per sweep from the configured start hour and the local
            // time, and is null when the purge is off.
            var businessDayStartUtc = purgePastBusinessDay
                ? BusinessDayBoundary.ResolveStartUtc(
                    ResolveBusinessDayStartHour(),
                    _timeProvider.GetLocalNow().DateTime)
                : (DateTime?)null;
            var imageRetention = _cleanupOptions.EffectiveImageRetentionHours;

            // Visits only direct children of the base path, unlike the rescans, which descend up
            // to six levels.
            foreach (var dir in Directory.EnumerateDirectories(root))
            {
                ct.ThrowIfCancellationRequested();

                if (!IsAlreadyUploaded(dir))
                {
                    continue;
                }

                // The folder name is passed as the session id for logging and for the calibration
                // folder name.
                var sessionId = Path.GetFileName(dir);

                if (_cleanupOptions.RawDeleteAfterUpload)
                {
                    DeleteRawFiles(dir, sessionId);
                }

                if (imageRetention == 0)
                {
                    // Day-0 default — historical contract preserved.
                    DeleteJpegFiles(dir, sessionId);
                    continue;
                }

                // Runs only when image retention is positive, and before the age check, so card
                // images can go before the retention window ends.
                if (businessDayStartUtc is { } boundary)
                {
                    PurgeCardImagesPastBusinessDay(dir, sessionId, boundary);
                }

                var markerTime = GetUploadedMarkerTimeUtc(dir);
                // An uploaded folder with no readable marker time keeps its JPEGs.
                if (markerTime is null)
                {
                    continue;
                }

                // With a retention of 24, a marker written 10 hours ago keeps the JPEGs, and one
                // written 30 hours ago deletes them.
                if ((now - markerTime.Value).TotalHours < imageRetention)
                {
                    continue;
                }

                DeleteJpegFiles(dir, sessionId);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Post-upload cleanup sweep threw — next rescan will retry");
        }
    }

    private int ResolveBusinessDayStartHour()
    {
        try
        {
            // Read again on each sweep. No settings store or a null hour means midnight (0).
            return _userSettings?.Load().BusinessDayStartHour ?? 0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read BusinessDayStartHour for the card-image purge; using midnight");
            return 0;
        }
    }

    /// <summary>
    /// Deletes a session's readable card image(s) once the session is uploaded,
    /// identified, and captured before the current business day began. Missing or
    /// unreadable meta.json deletes nothing.
    /// </summary>
    private void PurgeCardImagesPastBusinessDay(string folder, string sessionId, DateTime businessDayStartUtc)
    {
        try
        {
            // Lists the present card files first, so meta.json is read only when there is
            // something to delete.
            var present = CardImagePurgePolicy.ReadableCardFiles
                .Where(name => File.Exists(Path.Combine(folder, name)))
                .ToList();
            if (present.Count == 0)
            {
                return;
            }

            var metaPath = Path.Combine(folder, "meta.json");
            if (!File.Exists(metaPath))
            {
                return;
            }

            if (!CardImagePurgePolicy.TryReadMeta(
                    _sessionStore.ReadText(metaPath),
                    out var capturedAtUtc,
                    out var hasProfileId))
            {
                _logger.LogDebug("Card-image purge skipped {SessionId}: meta.json is not readable JSON", sessionId);
                return;
            }

            // Deletes only on an explicit Purge decision from the captured time, the profile-id
            // flag and the boundary.
            if (CardImagePurgePolicy.Decide(capturedAtUtc, hasProfileId, businessDayStartUtc)
                != CardImagePurgeDecision.Purge)
            {
                return;
            }

            foreach (var name in present)
            {
                TryDelete(Path.Combine(folder, name), sessionId);
            }

            _logger.LogInformation(
                "Purged {FileCount} readable card image(s) for identified session {SessionId} captured before the operating day began at {BusinessDayStartUtc:O}",
                present.Count,
                sessionId,
                businessDayStartUtc);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Card-image purge failed for {SessionId} — next sweep will retry", sessionId);
        }
    }

    /// <summary>
    /// Latest LastWriteTimeUtc across the upload marker files, or null when none exists.
    /// </summary>
    private static DateTime? GetUploadedMarkerTimeUtc(string folder)
    {
        DateTime? latest = null;
        foreach (var marker in UploadedMarkerNames)
        {
            var path = Path.Combine(folder, marker);
            if (!File.Exists(path))
            {
                continue;
            }

            // With both markers present, the later write time wins.
            var ts = File.GetLastWriteTimeUtc(path);
            if (latest is null || ts > latest.Value)
            {
                latest = ts;
            }
        }
        return latest;
    }
}
