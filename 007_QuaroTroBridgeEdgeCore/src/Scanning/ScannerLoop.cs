using System.Collections.Concurrent;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Background service that listens on all registered scanners concurrently,
/// receives captures, and runs the scan pipeline on each one.
/// Multiple scanners (DataMan 470, M500, IDScanner, etc.) can be active simultaneously.
/// </summary>
public sealed class ScannerLoop : BackgroundService, IHealthCheck
{
    private readonly IReadOnlyList<IScanner> _scanners;
    private readonly IScanPipeline _pipeline;
    private readonly IErrorReporter? _errorReporter;
    private readonly WatchdogService? _watchdog;
    private readonly ScannerHealthState? _healthState;
    private readonly IChargebackCaptureCoordinator? _chargeback;
    private readonly IUnknownScanLookupGate? _unknownScanGate;
    private readonly ILogger<ScannerLoop> _logger;
    private readonly int _reconnectAfterFailures;
    private readonly int _reconnectMaxAttempts;
    private readonly int _reconnectBaseDelayMs;
    private readonly int _resetTimeoutMs;
    private int _totalScans;
    private int _totalErrors;
    private string? _lastError;
    private DateTime _lastScanUtc = DateTime.MinValue;
    // Track every fire-and-forget ProcessScanAsync task created from the
    // scanner dispatch loop. Each task removes itself on completion via the
    // ContinueWith handler attached in RunScannerAsync, so the dictionary is
    // bounded by the number of pipeline runs currently in flight.
    private readonly ConcurrentDictionary<Guid, Task> _inFlightProcesses = new();
    private readonly ConcurrentDictionary<ScannerFamily, SemaphoreSlim> _pipelineGates = new();
    private volatile bool _anyEverConnected;
    private readonly Dictionary<IScanner, EventHandler> _scanStartedHandlers = new();
    private readonly Dictionary<IScanner, EventHandler> _scanAbandonedHandlers = new();

    public string Name => "ScannerLoop";
    public int TotalScans => _totalScans;
    public int TotalErrors => _totalErrors;
    public DateTime LastScanUtc => _lastScanUtc;

    /// <summary>
    /// Fires once per scanner per dispatch cycle, immediately after a captured
    /// session has been accepted from the scanner-driver loop. Internal
    /// subscription point for <see cref="WatchdogService"/>; the watchdog
    /// treats this as "scanner reached dispatch", separate from
    /// <see cref="GatewayHealthMonitor.LastScannerActivityUtc"/> which tracks
    /// the broader DRIVER-level activity feed.
    /// </summary>
    internal event Action<IScanner>? ScanDispatched;

    /// <summary>
    /// Fires for every scanner-driver activity tick. A busy driver may
    /// surface many ticks during a single legitimate scan cycle (sensor
    /// noise, presence flips, partial-decode retries) so the consumer
    /// -- the gateway <see cref="GatewayHealthMonitor"/> -- is
    /// expected to debounce these into a single rolling "recent scanner
    /// activity" window.
    /// </summary>
    internal event Action<IScanner>? ScanActivityDetected;

    /// <summary>
    /// Fires when the scanner driver signals an abandoned scan cycle.
    /// The <see cref="GatewayHealthMonitor"/> can clear any pending
    /// activity hint so the state machine can re-arm without waiting
    /// for the full
    /// <see cref="QuaroTro.Bridge.Edge.Core.Configuration.GatewayStateOptions.ScanActivityMaxQuietMs"/>
    /// silence budget.
    /// </summary>
    internal event Action<IScanner>? ScanAbandoned;

    /// <summary>
    /// Current number of in-flight pipeline runs dispatched from the scanner
    /// loop. Used by tests and by watchdog/heartbeat diagnostics
    /// to bound by completed-run pruning. Never returns negative.
    /// </summary>
    internal int InFlightProcessCount => _inFlightProcesses.Count;

    public ScannerLoop(
        IEnumerable<IScanner> scanners,
        IScanPipeline pipeline,
        ILogger<ScannerLoop> logger,
        IErrorReporter? errorReporter = null,
        IOptions<ScannerOptions>? scannerOptions = null,
        WatchdogService? watchdog = null,
        ScannerHealthState? healthState = null,
        IChargebackCaptureCoordinator? chargeback = null,
        IUnknownScanLookupGate? unknownScanGate = null)
    {
        _scanners = scanners.ToList();
        _pipeline = pipeline;
        _logger = logger;
        _errorReporter = errorReporter;
        _watchdog = watchdog;
        _healthState = healthState;
        _chargeback = chargeback;
        _unknownScanGate = unknownScanGate;
        var opts = scannerOptions?.Value;
        // The defaults apply only when no options object is supplied. Values configured through
        // options are used as given.
        _reconnectAfterFailures = opts?.ReconnectAfterFailures ?? 5;
        _reconnectMaxAttempts = opts?.ReconnectMaxAttempts ?? 10;
        _reconnectBaseDelayMs = opts?.ReconnectBaseDelayMs ?? 1000;
        _resetTimeoutMs = opts?.ResetTimeoutMs ?? 15_000;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("ScannerLoop started with {Count} scanner(s): {Scanners}",
            _scanners.Count, string.Join(", ", _scanners.Select(s => $"{s.Family}({s.DisplayName})")));

        if (_scanners.Count == 0)
        {
            _logger.LogWarning("No scanners registered — loop will idle");
            // Returning without subscribing leaves the handler dictionaries empty, so StopAsync
            // has nothing to remove.
            return;
        }

        // Subscribe to status changes + scan-activity events so the
        // gateway health monitor's state machine gets the data it needs to
        // decide between Online / StartupOffline / ScannerOffline / ServicesOffline.
        foreach (var scanner in _scanners)
        {
            scanner.StatusChanged += OnScannerStatusChanged;
            // Wrap forwarders so StopAsync can unsubscribe by handler identity.
            var scanner_local = scanner;
            EventHandler startedHandler = (_, _) => OnScannerScanStarted(scanner_local);
            EventHandler abandonedHandler = (_, _) => OnScannerScanAbandoned(scanner_local);
            _scanStartedHandlers[scanner] = startedHandler;
            scanner.ScanStarted += startedHandler;
            _scanAbandonedHandlers[scanner] = abandonedHandler;
            scanner.ScanAbandoned += abandonedHandler;
        }

        // Run all scanners concurrently — each listens independently
        var tasks = _scanners.Select(s => RunScannerAsync(s, stoppingToken)).ToArray();
        // Each RunScannerAsync catches its own exceptions and leaves its loop on cancellation.
        // This completes once every scanner loop has stopped.
        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Forward a per-scanner activity tick to interested subscribers
    /// (currently <see cref="GatewayHealthMonitor"/>).
    /// </summary>
    private void OnScannerScanStarted(IScanner scanner)
    {
        try
        {
            // A subscriber exception is logged and swallowed so it cannot escape back into the
            // scanner driver's event-raising code.
            ScanActivityDetected?.Invoke(scanner);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "ScanActivityDetected subscriber threw for scanner {Family}", scanner.Family);
        }
    }

    /// <summary>
    /// Forward a per-scanner abandoned-cycle signal to interested
    /// subscribers (currently <see cref="GatewayHealthMonitor"/>).
    /// </summary>
    private void OnScannerScanAbandoned(IScanner scanner)
    {
        try
        {
            ScanAbandoned?.Invoke(scanner);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "ScanAbandoned subscriber threw for scanner {Family}", scanner.Family);
        }
    }

    /// <summary>
    /// Drain any in-flight pipeline tasks before allowing the host's shutdown
    /// to complete so writes/uploads from the last dispatched scan are not
    /// truncated mid-flight.
    /// </summary>
    /// <remarks>
    /// In-flight pipeline runs are now self-tracked via
    /// <see cref="_inFlightProcesses"/>; this override awaits all active tasks
    /// (best-effort, ignoring failures) before delegating to the base
    /// implementation so the host stop sequence respects per-task lifetime
    /// rather than relying on the cancellation token alone, which races with
    /// fire-and-forget work.
    /// </remarks>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Handlers are removed before the drain so that driver events arriving during the wait no
        // longer reach subscribers. This relies on ExecuteAsync having finished subscribing; if
        // stop comes first, the dictionaries are empty and nothing is removed.
        foreach (var scanner in _scanners)
        {
            scanner.StatusChanged -= OnScannerStatusChanged;
            if (_scanStartedHandlers.TryGetValue(scanner, out var startedH))
            {
                scanner.ScanStarted -= startedH;
            }
            if (_scanAbandonedHandlers.TryGetValue(scanner, out var abandonedH))
            {
                scanner.ScanAbandoned -= abandonedH;
            }
        }
        _scanStartedHandlers.Clear();
        _scanAbandonedHandlers.Clear();

        // Snapshot the in-flight set up front so completions queued after the
        // await returns do not affect the count we log.
        var snapshot = _inFlightProcesses.Values.ToArray();
        if (snapshot.Length > 0)
        {
            _logger.LogDebug("ScannerLoop awaiting {Count} in-flight scan task(s) during stop",
                snapshot.Length);
            try
            {
                // WaitAsync limits the drain to the host's shutdown token. When it fires, the
                // unfinished pipeline tasks keep running and only the remaining count is logged.
                await Task.WhenAll(snapshot).WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning(
                    "ScannerLoop stop cancelled with {Count} scan task(s) still in flight",
                    _inFlightProcesses.Count);
            }
            catch
            {
                // Per-task exceptions are already logged at the fault site via
                // ObserveProcessScanCompletion. Swallow here so a single failed
                // pipeline does not prevent the host from completing shutdown.
            }
        }

        // base.StopAsync cancels the stopping token, which ends the listen loops. It runs after
        // the drain, so pipeline runs are awaited while still uncancelled.
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task RunScannerAsync(IScanner scanner, CancellationToken ct)
    {
        _logger.LogDebug("Listening on {Family} scanner: {Name}", scanner.Family, scanner.DisplayName);

        int consecutiveFailures = 0;
        int resetAttempts = 0;

        while (!ct.IsCancellationRequested)
        {
            _watchdog?.PulseScannerHeartbeat();

            try
            {
                var outcome = await scanner.WaitForScanWithStatusAsync(ct);
                switch (outcome.Status)
                {
                    case ScanWaitStatus.Idle:
                        // Scanner loop completed a cycle without a capture;
                        // keep listening.
                        continue;

                    case ScanWaitStatus.Failed:
                        consecutiveFailures++;
                        // With the default threshold of 5, Failed outcomes 1 to 4 each wait 100 ms
                        // and the fifth triggers a reconnect. Thrown exceptions further down add
                        // to the same counter but wait 2 seconds between tries.
                        if (consecutiveFailures >= _reconnectAfterFailures)
                        {
                            (consecutiveFailures, resetAttempts) = await TryReconnectAsync(scanner, consecutiveFailures, resetAttempts, ct);
                        }
                        else
                        {
                            // This uses Task.Delay directly, not SafeDelay, so cancellation throws
                            // here and is caught by the OperationCanceledException handler, which
                            // breaks the loop.
                            await Task.Delay(100, ct);
                        }
                        continue;

                    case ScanWaitStatus.Captured:
                    // Any status not handled above is treated as a capture, so outcome.Captured is
                    // used without checking for null.
                    default:
                        // Fall through to the Captured handling below.
                        break;
                }
                var captured = outcome.Captured;

                // Only a capture resets both counters. Idle cycles leave consecutiveFailures where
                // it was, so failures separated by idle cycles still add up toward a reconnect.
                consecutiveFailures = 0;
                resetAttempts = 0;

                // A fresh successful capture supersedes any pending
                // unknown-scan lookup.
                IUnknownScanLookupGate? unknownScanGate = _unknownScanGate;
                // This only logs the supersession; the gate itself is not told about it here.
                if (unknownScanGate is { IsBlocking: true })
                {
                    _logger.LogInformation(
                        "Scan from {Family} session {SessionId} supersedes the pending unknown-scan lookup",
                        scanner.Family, captured.SessionId);
                }

                _logger.LogInformation("Scan received from {Family}: session {SessionId}",
                    scanner.Family, captured.SessionId);
                Interlocked.Increment(ref _totalScans);
                _lastScanUtc = DateTime.UtcNow;
                // A throwing watchdog subscriber must not stop the dispatch of this capture.
                try { ScanDispatched?.Invoke(scanner); }
                catch (Exception hookEx)
                {
                    _logger.LogWarning(hookEx,
                        "ScanDispatched subscriber threw for scanner {Family}", scanner.Family);
                }
                _watchdog?.NoteScanAttempt();

                // Fire-and-forget — don't block listening for the next scanner.
                // Register the task so StopAsync can drain it and so
                // ObserveProcessScanCompletion produces an observable log entry instead of
                // silently dropping the exception.
                var token = Guid.NewGuid();
                // The session id is copied into a local so the continuation captures the string
                // rather than the captured session object.
                var sessionIdForContinuation = captured.SessionId;
                // The ct passed in is the service stopping token. A pipeline run started just
                // before shutdown can therefore return early at the gate wait while StopAsync is
                // draining it.
                var processTask = ProcessScanAsync(scanner.Family, captured, ct);
                // The task is registered before its continuation is attached. If it has already
                // completed, ExecuteSynchronously runs the removal inline right away, so the entry
                // never outlives the task.
                _inFlightProcesses[token] = processTask;
                _ = processTask.ContinueWith(
                    t => ObserveProcessScanCompletion(t, token, sessionIdForContinuation),
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _totalErrors);
                _lastError = ex.Message;
                consecutiveFailures++;
                _logger.LogError(ex, "Scanner {Family} threw during WaitForScanWithStatusAsync",
                    scanner.Family);

                if (_errorReporter is not null)
                {
                    try
                    {
                        // ct is the stopping token, so a cancelled report throws
                        // OperationCanceledException, and the catch below absorbs it. The loop
                        // then continues and exits at its while check.
                        await _errorReporter.ReportAsync(
                            new ErrorReport("ScannerWaitError", ex.Message, ex.StackTrace, null, "ScannerLoop", DateTime.UtcNow,
                                Source: $"ScannerLoop:{scanner.Family}"), ct);
                    }
                    catch { /* fire-and-forget */ }
                }

                if (consecutiveFailures >= _reconnectAfterFailures)
                {
                    (consecutiveFailures, resetAttempts) = await TryReconnectAsync(scanner, consecutiveFailures, resetAttempts, ct);
                }
                else
                {
                    // SafeDelay absorbs cancellation, so the loop ends at the while condition
                    // rather than by exception.
                    await SafeDelay(TimeSpan.FromSeconds(2), ct);
                }
            }
        }
    }

    /// <summary>
    /// Attempts to reconnect a scanner that has hit too many consecutive failures.
    /// </summary>
    private async Task<(int consecutiveFailures, int resetAttempts)> TryReconnectAsync(
        IScanner scanner, int consecutiveFailures, int resetAttempts, CancellationToken ct)
    {
        // Once the attempt budget is spent, the loop rests for 30 seconds and zeroes the failure
        // count, but resetAttempts stays at the maximum. Every later failure streak therefore
        // lands here again until a successful capture resets both counters in RunScannerAsync.
        if (resetAttempts >= _reconnectMaxAttempts)
        {
            _logger.LogError(
                "Scanner {Family} exhausted {Max} reconnect attempts, idling",
                scanner.Family, _reconnectMaxAttempts);
            await SafeDelay(TimeSpan.FromSeconds(30), ct);
            return (0, resetAttempts);
        }

        resetAttempts++;
        // Backoff doubles per attempt from the base delay and stops growing after the fifth
        // attempt, where the shift is capped at 4. With the default 1000 ms base: attempt 1 waits
        // 1000, 2 waits 2000, 3 waits 4000, 4 waits 8000, and 5 and later wait 16000 ms. The outer
        // Math.Min applies the same 16x ceiling again.
        int delayMs = Math.Min(_reconnectBaseDelayMs * (1 << Math.Min(resetAttempts - 1, 4)),
                               _reconnectBaseDelayMs * 16);
        _logger.LogWarning(
            "Scanner {Family} hit {Failures} consecutive failures, attempting reset #{Attempt} (delay {DelayMs}ms)",
            scanner.Family, consecutiveFailures, resetAttempts, delayMs);
        await SafeDelay(TimeSpan.FromMilliseconds(delayMs), ct);

        try
        {
            if (await ResetWithTimeoutAsync(scanner, resetAttempts, ct))
            {
                _logger.LogInformation(
                    "Scanner {Family} reset succeeded on attempt #{Attempt}",
                    scanner.Family, resetAttempts);
                // A successful reset clears consecutiveFailures but keeps resetAttempts. If the
                // scanner fails again before it captures anything, the next reset waits through a
                // longer backoff step.
                return (0, resetAttempts);
            }

            _logger.LogWarning(
                "Scanner {Family} reset returned false on attempt #{Attempt}",
                scanner.Family, resetAttempts);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex,
                "Scanner {Family} reset threw on attempt #{Attempt}",
                scanner.Family, resetAttempts);
        }

        // On a false or thrown reset the failure count is returned unchanged, so it stays at or
        // above the threshold. The very next failure goes straight into another reconnect attempt
        // instead of waiting through the short per-failure delays.
        return (consecutiveFailures, resetAttempts);
    }

    /// <summary>
    /// Bounds the worst-case stall on a non-responsive vendor adapter
    /// by racing the scanner's <c>ResetAsync</c> against a
    /// <see cref="ScannerOptions.ResetTimeoutMs"/> deadline. When
    /// <c>ResetTimeoutMs</c> is <c>0</c> or less, the legacy unbounded await
    /// is preserved for any adapter that genuinely needs longer than
    /// the default cap.
    /// </summary>
    /// <returns>
    /// <c>true</c> when <c>ResetAsync</c> completed within the timeout
    /// (or the timeout was disabled) and reported success; <c>false</c>
    /// when the timeout was hit or the reset itself reported
    /// unsuccessful. A timed-out reset is reported as a failed reset so
    /// the caller's reconnect-attempt backoff still consumes a token.
    /// </returns>
    internal async Task<bool> ResetWithTimeoutAsync(
        IScanner scanner, int attempt, CancellationToken ct)
    {
        if (_resetTimeoutMs <= 0)
        {
            // Legacy unbounded path — operator opted out of the timeout.
            return await scanner.ResetAsync(ct).ConfigureAwait(false);
        }

        // The same token is passed to both the reset and the timeout, so shutdown cancels both. On
        // that path Task.WhenAny returns a cancelled task and the await below throws
        // OperationCanceledException.
        var resetTask = scanner.ResetAsync(ct);
        var delayTask = Task.Delay(_resetTimeoutMs, ct);
        // Task.WhenAny never throws for the task that loses the race. A reset that completes first
        // is awaited below so that its result or exception comes through.
        var completed = await Task.WhenAny(resetTask, delayTask).ConfigureAwait(false);

        if (ReferenceEquals(completed, resetTask))
        {
            return await resetTask.ConfigureAwait(false);
        }

        // Timed out. Log loudly, mark the reset as failed, and let the
        // background task finish on its own; a fault is still logged by the
        // continuation below. We do not re-throw — a fresh reset attempt on
        // the next tick will exercise the same path again.
        _logger.LogWarning(
            "BG-15: scanner {Family} ResetAsync exceeded {TimeoutMs}ms bound on attempt #{Attempt}; " +
            "treating as failed reset (reset task left to complete in background)",
            scanner.Family, _resetTimeoutMs, attempt);

        // This continuation has no ExecuteSynchronously option, so it runs on the thread pool. It
        // only logs faults; a reset that finishes late with true or false is discarded, because
        // this call has already reported failure.
        _ = resetTask.ContinueWith(
            t =>
            {
                if (t.IsFaulted && t.Exception is not null)
                {
                    _logger.LogWarning(
                        t.Exception.GetBaseException(),
                        "BG-15: background ResetAsync for scanner {Family} completed with fault after timeout",
                        scanner.Family);
                }
            },
            TaskScheduler.Default);

        return false;
    }

    private async Task ProcessScanAsync(ScannerFamily family, CapturedSession captured, CancellationToken ct)
    {
        // The chargeback coordinator is only consulted for M500 captures while it is armed. If it
        // returns true, it has consumed the capture and the pipeline never sees it. If it throws,
        // the capture falls back to the normal pipeline, except on cancellation, which drops the
        // capture.
        if (family == ScannerFamily.M500 && _chargeback is { IsArmed: true })
        {
            try
            {
                if (await _chargeback.HandleCaptureAsync(captured, ct).ConfigureAwait(false))
                {
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Chargeback capture handling failed for session {SessionId}; falling back to normal pipeline", captured.SessionId);
            }
        }

        // There is one gate per scanner family with a count of 1, so captures from the same family
        // go through the pipeline one at a time, while different families run in parallel.
        var gate = AcquirePipelineGate(family);
        try
        {
            await gate.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Return before the try/finally, because the semaphore was never entered and must not
            // be released.
            return;
        }

        // When a watchdog is present, the pipeline can also be cancelled by the session scope, for
        // example when the session runs too long, as well as by shutdown. Disposal order releases
        // the linked source before the scope.
        using var scope = _watchdog?.BeginSessionInFlight(captured.SessionId, family);
        using var linkedCts = scope is null
            ? null
            : CancellationTokenSource.CreateLinkedTokenSource(ct, scope.CancellationToken);
        var pipelineCt = linkedCts?.Token ?? ct;

        try
        {
            await _pipeline.ProcessAsync(captured, pipelineCt);
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _totalErrors);
            _lastError = ex.Message;
            _logger.LogError(ex, "Pipeline processing failed for session {SessionId}", captured.SessionId);

            if (_errorReporter is not null)
            {
                // This report has no catch of its own. If it throws, the fault escapes
                // ProcessScanAsync after the gate is released, and ObserveProcessScanCompletion
                // counts and logs it.
                await _errorReporter.ReportAsync(
                    new ErrorReport("PipelineProcessingError", ex.Message, ex.StackTrace,
                        captured.SessionId, "ScannerLoop", DateTime.UtcNow), ct);
            }
        }
        finally
        {
            gate.Release();
        }
    }

    private SemaphoreSlim AcquirePipelineGate(ScannerFamily family)
        => _pipelineGates.GetOrAdd(family, _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// Continuation invoked on the ProcessScanAsync task: removes the task from
    /// the in-flight dictionary and observes any unhandled fault.
    /// </summary>
    private void ObserveProcessScanCompletion(Task completed, Guid token, string sessionId)
    {
        // The entry is removed whether the task succeeded, faulted or was cancelled. Only a fault
        // is counted as an error.
        _inFlightProcesses.TryRemove(token, out _);
        if (completed.IsFaulted && completed.Exception is not null)
        {
            var baseEx = completed.Exception.GetBaseException();
            Interlocked.Increment(ref _totalErrors);
            _lastError = baseEx.Message;
            _logger.LogError(
                baseEx,
                "ProcessScanAsync task faulted outside its inner handler for session {SessionId}",
                sessionId);
        }
    }

    private void OnScannerStatusChanged(object? sender, ScannerStatusChangedEventArgs e)
    {
        if (e.IsConnected)
        {
            // Once a scanner has reported a connected status, the startup
            // grace window is over — the loop now treats subsequent
            // disconnects as genuinely unhealthy.
            _anyEverConnected = true;
        }

        _logger.LogInformation("Scanner {Family} status: connected={Connected} — {Message}",
            e.Family, e.IsConnected, e.StatusMessage);
    }

    /// <summary>
    /// Healthy when at least one scanner is connected. Scanners reporting
    /// <see cref="IScanner.CountsTowardConnectivityHealth"/> = false
    /// are excluded from the connectivity tally.
    ///
    /// <para>
    /// Startup grace: until at least one scanner has reported a successful
    /// connect, the loop reports <see cref="HealthState.Degraded"/> rather than
    /// <see cref="HealthState.Unhealthy"/>, so the window between service
    /// start and SDK initialization completing is not shown as a hard fault.
    /// </para>
    /// </summary>
    public HealthCheckResult Check()
    {
        if (_scanners.Count == 0)
            return PublishAndReturn(HealthCheckResult.Degraded("No scanners registered"));

        // Scanners that do not count toward connectivity health
        // are invisible to the tally — their offline state must not
        // downgrade the ScannerLoop health check.
        var countingScanners = _scanners.Where(s => s.CountsTowardConnectivityHealth).ToList();
        // This is reached when scanners are registered but all opt out of connectivity health.
        // total reports 0 while registered shows the real count.
        if (countingScanners.Count == 0)
            return PublishAndReturn(HealthCheckResult.Degraded("No scanners armed", new Dictionary<string, object>
            {
                ["connected"] = 0,
                ["total"] = 0,
                ["registered"] = _scanners.Count,
            }));

        var connected = countingScanners.Count(s => s.IsConnected);
        var total = countingScanners.Count;

        // First sighting of a successful connect ends the startup grace
        // window permanently - subsequent blips should reach Unhealthy.
        if (connected > 0) _anyEverConnected = true;

        var offline = countingScanners.Where(s => !s.IsConnected)
            .OrderBy(s => s.Family)
            .Select(s => s.DisplayName)
            .ToList();
        var details = string.Join(", ", offline);

        if (connected == 0)
        {
            // Degraded during the startup window (initial connect has
            // not yet succeeded for any scanner); once any scanner has
            // connected, a complete outage escalates to Unhealthy so
            // external monitoring sees the real loss.
            if (!_anyEverConnected)
            {
                return PublishAndReturn(HealthCheckResult.Degraded(
                    $"Waiting for scanner(s) to connect: {details}",
                    new Dictionary<string, object>
                    {
                        ["connected"] = 0,
                        ["total"] = total,
                        ["offline"] = details,
                        ["ever_connected"] = false,
                    }));
            }
            return PublishAndReturn(HealthCheckResult.Unhealthy(
                $"All scanner(s) disconnected: {details}",
                new Dictionary<string, object>
                {
                    ["connected"] = 0,
                    ["total"] = total,
                    ["offline"] = details,
                    ["last_error"] = _lastError ?? "none",
                }));
        }

        // For example, 2 of 3 counting scanners connected is Degraded, with the offline display
        // names sorted by family.
        if (connected < total)
            return PublishAndReturn(HealthCheckResult.Degraded(
                $"Scanner(s) offline: {details} ({connected}/{total} connected)",
                new Dictionary<string, object>
                {
                    ["connected"] = connected,
                    ["total"] = total,
                    ["offline"] = details,
                }));

        return PublishAndReturn(HealthCheckResult.Healthy(
            $"{connected}/{total} scanner(s) connected, {_totalScans} scans processed"));
    }

    private HealthCheckResult PublishAndReturn(HealthCheckResult result)
    {
        // Every return path in Check goes through here, so the shared health state always matches
        // the last result returned.
        if (_healthState is not null)
            _healthState.CurrentState = result.State;
        return result;
    }

    private async Task SafeDelay(TimeSpan delay, CancellationToken ct)
    {
        try { await Task.Delay(delay, ct); }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Scanner loop delay cancelled — service shutting down");
        }
    }

    public override void Dispose()
    {
        // Dispose errors are ignored so that a single gate cannot block base disposal. Any
        // pipeline run still waiting on a disposed gate would then fail.
        foreach (var gate in _pipelineGates.Values)
        {
            try { gate.Dispose(); } catch { /* ignore */ }
        }
        _pipelineGates.Clear();
        base.Dispose();
    }
}
