using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scanning;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;

namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Monitors UI responsiveness and scanner process health.
/// Implements IHealthCheck for use by HealthCheckService.
/// </summary>
/// <remarks>
/// <para>
/// Freeze-detection semantics
/// --------------------------
/// A freeze is reported when EITHER:
///   1. UI heartbeat stale past <see cref="UiTimeout"/>, OR
///   2. (only with <see cref="WatchdogOptions.ScannerStallRestartEnabled"/>)
///      Scanner stale past <see cref="WatchdogOptions.ScannerStaleThreshold"/>
///      despite at least one scan attempt within
///      <see cref="WatchdogOptions.RecentScanAttemptWindow"/>.
///
/// Evaluation is skipped during the startup grace period, while a modal dialog
/// suppression is active, and while any session is in flight. It is debounced
/// over consecutive ticks and rate-limited by a cooldown.
///
/// On a confirmed freeze, fires <see cref="FreezeDetected"/>. Subscribers own the
/// response (e.g., an auto-relaunch); this service itself only logs.
/// </para>
/// </remarks>
public sealed class WatchdogService : BackgroundService, IHealthCheck
{
    private readonly ILogger<WatchdogService> _logger;
    private readonly WatchdogOptions _options;

    public string Name => "Watchdog";

    /// <summary>Raised when a UI freeze is confirmed. Subscribers own the response (e.g., auto-restart).</summary>
    public event EventHandler<FreezeDetectedEventArgs>? FreezeDetected;

    /// <summary>
    /// Raised when the watchdog cancels an in-flight session because it exceeded
    /// <see cref="WatchdogOptions.StuckSessionThreshold"/>. Subscribers log the
    /// cancellation for support; the pipeline's own cancellation handler is
    /// responsible for persisting the partial session and queueing upload.
    /// </summary>
    public event EventHandler<StuckSessionCancelledEventArgs>? StuckSessionCancelled;

    /// <summary>
    /// Raised when the scanner has produced no successful frame/scan for
    /// <see cref="WatchdogOptions.ScannerWedgeRestartThreshold"/> consecutive
    /// recovery cycles (Level-2/3 USB resets with no intervening success).
    /// Subscribers own the restart decision — e.g., the UI host invokes its
    /// graceful-exit-then-relaunch flow.
    /// </summary>
    public event EventHandler<ScannerWedgeRestartEventArgs>? ScannerWedgeRestartRequested;

    public WatchdogService(
        ILogger<WatchdogService> logger)
        : this(logger, Microsoft.Extensions.Options.Options.Create(new WatchdogOptions()))
    {
    }

    public WatchdogService(
        ILogger<WatchdogService> logger,
        IOptions<WatchdogOptions> options)
    {
        _logger = logger;
        _options = options.Value;
    }

    private readonly TimeSpan _checkInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Starts at construction time rather than MinValue, so a UI that has never pulsed is not
    /// reported stale until UiTimeout has passed since the service was created.
    /// </summary>
    private DateTime _lastUiHeartbeatUtc = DateTime.UtcNow;
    /// <summary>
    /// MinValue means the scanner has never pulsed; Check skips the scanner test and reports -1 for
    /// its age, and the stall rule stays off.
    /// </summary>
    private DateTime _lastScannerHeartbeatUtc = DateTime.MinValue;
    private DateTime _lastFreezeEventUtc = DateTime.MinValue;
    private DateTime _lastScannerWedgeRestartUtc = DateTime.MinValue;
    /// <summary>
    /// Debounce counter for the freeze rule; every skip path and every healthy tick resets it to
    /// zero, so only unbroken runs of frozen ticks count.
    /// </summary>
    private int _consecutiveUiFreezeReads;
    private readonly DateTime _serviceStartUtc = DateTime.UtcNow;
    /// <summary>
    /// MinValue means no scan attempt has been noted yet, which keeps scanner-stall detection
    /// disabled.
    /// </summary>
    private DateTime _lastScanAttemptUtc = DateTime.MinValue;
    /// <summary>
    /// MinValue means no suppression; a value in the past has the same effect, because suppression
    /// only holds while now is before it.
    /// </summary>
    private DateTime _modalSuppressUntilUtc = DateTime.MinValue;

    // Tracks every active session so the watchdog can identify a session that
    // has exceeded WatchdogOptions.StuckSessionThreshold and request cancellation.
    private readonly ConcurrentDictionary<Guid, SessionInFlightScope> _activeSessions = new();

    /// <summary>Thresholds are long because the UI thread can be busy for seconds
    /// during scan processing.</summary>
    private static readonly TimeSpan UiTimeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Scanner-stale threshold reported by <see cref="Check"/>. The restart-trigger
    /// logic in <see cref="EvaluateFreezeRestart"/> uses the
    /// <see cref="WatchdogOptions.ScannerStaleThreshold"/> option instead.
    /// </summary>
    private static readonly TimeSpan ScannerTimeout = TimeSpan.FromSeconds(120);

    public void PulseUiHeartbeat()
    {
        _lastUiHeartbeatUtc = DateTime.UtcNow;
    }

    public void PulseScannerHeartbeat()
    {
        _lastScannerHeartbeatUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Raise the scanner-wedge restart event. Called by the host's reset-failure
    /// callback when a scanner exhausts Level-2/3 USB reset attempts with no
    /// intervening successful frame/scan and the restart threshold is met.
    /// Rate-limited by <see cref="WatchdogOptions.FreezeRestartCooldown"/> to
    /// avoid manufacturing a restart storm.
    /// </summary>
    public void RequestScannerWedgeRestart(string scannerName, int consecutiveResets)
    {
        var now = DateTime.UtcNow;
        // The MinValue check lets the first request through. After that, requests that arrive
        // inside the cooldown are logged and dropped, without being queued or retried.
        if (_lastScannerWedgeRestartUtc > DateTime.MinValue &&
            now - _lastScannerWedgeRestartUtc < _options.FreezeRestartCooldown)
        {
            _logger.LogWarning(
                "Watchdog: {Scanner} wedge restart requested after {Resets} reset cycles but a restart was requested {Elapsed:F0}s ago (cooldown {Cooldown:F0}s); ignoring.",
                scannerName, consecutiveResets,
                (now - _lastScannerWedgeRestartUtc).TotalSeconds,
                _options.FreezeRestartCooldown.TotalSeconds);
            return;
        }

        // The timestamp is stamped before the event is invoked, so a subscriber that throws still
        // starts a new cooldown window.
        _lastScannerWedgeRestartUtc = now;
        _logger.LogCritical(
            "Watchdog: {Scanner} wedged beyond local recovery after {Resets} consecutive reset cycles with no successful scan. Firing ScannerWedgeRestartRequested for auto-restart subscribers.",
            scannerName, consecutiveResets);

        try
        {
            // Subscribers run synchronously on the caller's thread.
            ScannerWedgeRestartRequested?.Invoke(this, new ScannerWedgeRestartEventArgs(scannerName, consecutiveResets, now));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ScannerWedgeRestartRequested subscriber threw — the scanner remains wedged until the cooldown elapses and another request is issued.");
        }
    }

    /// <summary>
    /// Notes that a scan acquisition attempt just began. Pair with
    /// <see cref="WatchdogOptions.RecentScanAttemptWindow"/> so we only flag a
    /// scanner-stall when the scanner was actually engaged — otherwise an idle
    /// kiosk (no scans in hours) would look like a stalled scanner.
    /// </summary>
    public void NoteScanAttempt()
    {
        _lastScanAttemptUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Temporarily suppress freeze evaluation while a modal dialog (e.g., the
    /// switch-station dialog) is open. Expires automatically at the TTL.
    /// </summary>
    public void SuppressForModalDialog(TimeSpan ttl)
    {
        // A zero or negative TTL is ignored rather than clearing an existing suppression; use
        // ClearModalDialogSuppress for that.
        if (ttl <= TimeSpan.Zero)
        {
            return;
        }

        var candidate = DateTime.UtcNow + ttl;
        // Overlapping calls only ever extend the window. A shorter TTL never cuts short a longer
        // one that is already active.
        if (candidate > _modalSuppressUntilUtc)
        {
            _modalSuppressUntilUtc = candidate;
        }
    }

    /// <summary>Explicit early clear once the modal dialog closes.</summary>
    public void ClearModalDialogSuppress()
    {
        // This clears the window even when several overlapping suppressions are still pending,
        // because all of them share one deadline.
        _modalSuppressUntilUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Begins tracking a session that has entered the quality pipeline. The returned
    /// scope exposes a cooperative cancellation token and must be disposed when the
    /// pipeline exits the session (complete, fail, or cancel). If the session remains
    /// active beyond <see cref="WatchdogOptions.StuckSessionThreshold"/> the watchdog
    /// cancels the token and raises <see cref="StuckSessionCancelled"/> so
    /// <see cref="QuaroTro.Bridge.Edge.Core.Pipeline.ScanPipeline"/> can persist a
    /// partial session and queue it for upload.
    /// </summary>
    public ISessionInFlightScope BeginSessionInFlight(string sessionId, ScannerFamily family)
    {
        var scope = new SessionInFlightScope(this, sessionId, family, DateTime.UtcNow);
        // Entries are keyed by a fresh ScopeId rather than by sessionId, so two scopes with the
        // same session id are tracked independently.
        _activeSessions[scope.ScopeId] = scope;
        return scope;
    }

    private void EndSessionInFlight(SessionInFlightScope scope)
    {
        // Called from Dispose. Once the dictionary is empty, freeze evaluation resumes on the next
        // tick.
        _activeSessions.TryRemove(scope.ScopeId, out _);
    }

    private void EvaluateStuckSessions()
    {
        if (!_options.StuckSessionCancellationEnabled)
        {
            return;
        }

        var threshold = _options.StuckSessionThreshold;
        // A zero or negative threshold turns the check off; without this guard every session would
        // be cancelled on the first tick.
        if (threshold <= TimeSpan.Zero)
        {
            return;
        }

        var now = DateTime.UtcNow;
        // Enumerating a ConcurrentDictionary tolerates sessions being added or disposed during the
        // loop.
        foreach (var kvp in _activeSessions)
        {
            var scope = kvp.Value;
            // Scopes that are already cancelled stay in the map until their owner disposes them;
            // this skip stops them being cancelled or reported again on later ticks.
            if (scope.CancellationRequested)
            {
                continue;
            }

            var age = now - scope.StartedUtc;
            if (age < threshold)
            {
                continue;
            }

            // If this returns false, another caller already won the cancellation, so the event
            // fires at most once per scope.
            if (!scope.TryRequestCancellation())
            {
                continue;
            }

            _logger.LogCritical(
                "Watchdog: stuck scan session detected (session={SessionId}, family={Family}, age={AgeSeconds:F0}s, threshold={ThresholdSeconds:F0}s). Cancelling pipeline -- partial session will be persisted and queued for upload by ScanPipeline's cancellation handler.",
                scope.SessionId, scope.Family, age.TotalSeconds, threshold.TotalSeconds);

            try
            {
                StuckSessionCancelled?.Invoke(this, new StuckSessionCancelledEventArgs(
                    scope.SessionId,
                    scope.Family,
                    age,
                    now));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "StuckSessionCancelled subscriber threw for session {SessionId}", scope.SessionId);
            }
        }
    }

    public HealthCheckResult Check()
    {
        var now = DateTime.UtcNow;
        var issues = new List<string>();

        var uiAge = now - _lastUiHeartbeatUtc;
        if (uiAge > UiTimeout)
        {
            issues.Add($"UI heartbeat stale ({uiAge.TotalSeconds:F0}s)");
        }

        // Until the scanner has pulsed at least once, it adds no health issue.
        if (_lastScannerHeartbeatUtc != DateTime.MinValue)
        {
            var scannerAge = now - _lastScannerHeartbeatUtc;
            if (scannerAge > ScannerTimeout)
            {
                issues.Add($"Scanner heartbeat stale ({scannerAge.TotalSeconds:F0}s)");
            }
        }

        if (issues.Count > 0)
        {
            // Diagnostic data is only attached to a Degraded result; a Healthy result carries
            // none.
            var data = new Dictionary<string, object>
            {
                ["ui_heartbeat_age_s"] = uiAge.TotalSeconds,
                ["scanner_heartbeat_age_s"] = _lastScannerHeartbeatUtc == DateTime.MinValue ? -1 : (now - _lastScannerHeartbeatUtc).TotalSeconds,
            };

            return HealthCheckResult.Degraded(
                string.Join("; ", issues),
                data);
        }

        return HealthCheckResult.Healthy("All heartbeats within limits");
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("WatchdogService started");

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // The delay happens before the first check, so the first evaluation runs one
                // interval (5s) after start.
                await Task.Delay(_checkInterval, stoppingToken);

                var result = Check();
                if (result.State != HealthState.Healthy)
                {
                    _logger.LogWarning("Watchdog: {Description}", result.Description);
                }

                // Stuck sessions are cancelled before freeze evaluation. A scope disposed in
                // response leaves the map, but a scope that has been cancelled and not yet
                // disposed still suppresses the freeze check.
                EvaluateStuckSessions();
                EvaluateFreezeRestart();
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Expected
        }
    }

    /// <summary>
    /// Inspect UI + scanner heartbeats to decide whether the kiosk is truly
    /// frozen. Invokes <see cref="FreezeDetected"/> only when every condition
    /// below is satisfied - each condition is a false-positive guard:
    ///
    ///   * <see cref="WatchdogOptions.FreezeRestartEnabled"/> must be true.
    ///   * Past <see cref="WatchdogOptions.StartupGracePeriod"/> since start.
    ///   * No modal-dialog suppression is active.
    ///   * No session is in flight.
    ///   * UI heartbeat stale past <see cref="UiTimeout"/>, OR (only when
    ///     <see cref="WatchdogOptions.ScannerStallRestartEnabled"/> is set) the
    ///     scanner heartbeat is stale past <see cref="WatchdogOptions.ScannerStaleThreshold"/>
    ///     while a scan attempt happened within
    ///     <see cref="WatchdogOptions.RecentScanAttemptWindow"/> - the scanner WAS
    ///     engaged in the recent past but has gone silent, not just idle.
    ///   * <see cref="WatchdogOptions.ConsecutiveFreezeChecksBeforeRestart"/>
    ///     consecutive freeze ticks observed (debounce).
    ///   * Not within <see cref="WatchdogOptions.FreezeRestartCooldown"/> of the
    ///     previous event.
    /// </summary>
    private void EvaluateFreezeRestart()
    {
        if (!_options.FreezeRestartEnabled)
        {
            return;
        }

        var now = DateTime.UtcNow;

        // Startup grace: give all heartbeats time to initialize before judging freeze
        if (now - _serviceStartUtc < _options.StartupGracePeriod)
        {
            // The counter is reset here so that frozen reads seen during a skip never carry over
            // into the debounce once evaluation resumes.
            _consecutiveUiFreezeReads = 0;
            return;
        }

        // The MinValue comparison is redundant with `now < ...`, but it makes plain that MinValue
        // means no suppression.
        if (_modalSuppressUntilUtc > DateTime.MinValue && now < _modalSuppressUntilUtc)
        {
            _consecutiveUiFreezeReads = 0;
            return;
        }

        // Skip evaluation while any session is actively driving the pipeline. A long-running
        // scan would otherwise look indistinguishable from a stuck UI main-thread.
        if (!_activeSessions.IsEmpty)
        {
            _consecutiveUiFreezeReads = 0;
            return;
        }

        var uiAge = now - _lastUiHeartbeatUtc;
        var uiFrozen = uiAge > UiTimeout;

        // Scanner-stall gating (optional, default off).
        var scannerFrozen = false;
        TimeSpan scannerAge = TimeSpan.Zero;
        // Both timestamps must have been set. Without them, now minus MinValue would look
        // enormously stale, or like no attempt at all.
        if (_options.ScannerStallRestartEnabled && _lastScannerHeartbeatUtc != DateTime.MinValue &&
            _lastScanAttemptUtc != DateTime.MinValue)
        {
            scannerAge = now - _lastScannerHeartbeatUtc;
            // For example, with a 30s window and an attempt 20s ago, plus a heartbeat older than
            // the stale threshold, the scanner counts as frozen.
            var recentAttempt = now - _lastScanAttemptUtc;
            // Scanner silent AND it was doing something recently - this is the
            // specific signature of a scanner thread that crashed or wedged
            // mid-acquisition, as opposed to an idle scanner waiting for user input.
            scannerFrozen = scannerAge > _options.ScannerStaleThreshold
                            && recentAttempt <= _options.RecentScanAttemptWindow;
        }

        if (!uiFrozen && !scannerFrozen)
        {
            _consecutiveUiFreezeReads = 0;
            return;
        }

        _consecutiveUiFreezeReads++;
        // With ConsecutiveFreezeChecksBeforeRestart = 3 and a 5s interval, at least about 10s of
        // continuous staleness is needed beyond the base timeout. A value of 0 or 1 fires on the
        // first frozen tick.
        if (_consecutiveUiFreezeReads < _options.ConsecutiveFreezeChecksBeforeRestart)
        {
            return;
        }

        // The counter is not reset while in cooldown. It keeps climbing, so the event fires on the
        // first tick after the cooldown if the freeze persists.
        if (_lastFreezeEventUtc > DateTime.MinValue &&
            now - _lastFreezeEventUtc < _options.FreezeRestartCooldown)
        {
            // Still within a prior freeze-response cooldown - suppress the
            // event so the caller's relaunch flow isn't re-fired for the same
            // incident.
            return;
        }

        // Stamped before invocation, so a subscriber that throws still starts the cooldown.
        _lastFreezeEventUtc = now;

        // When only the scanner is frozen, UiAge in the args is below UiTimeout, and the scanner
        // age is not carried in the args.
        var args = new FreezeDetectedEventArgs(uiAge, _consecutiveUiFreezeReads, now);

        if (uiFrozen && scannerFrozen)
        {
            _logger.LogCritical(
                "Watchdog: UI + scanner freeze detected (uiAge={UiSeconds:F0}s, scannerAge={ScannerSeconds:F0}s, consecutive reads={Count}). Firing FreezeDetected event for auto-restart subscribers.",
                uiAge.TotalSeconds, scannerAge.TotalSeconds, _consecutiveUiFreezeReads);
        }
        else if (uiFrozen)
        {
            _logger.LogCritical(
                "Watchdog: UI freeze detected (age={UiSeconds:F0}s, consecutive reads={Count}). Firing FreezeDetected event for auto-restart subscribers.",
                uiAge.TotalSeconds, _consecutiveUiFreezeReads);
        }
        else
        {
            _logger.LogCritical(
                "Watchdog: scanner freeze after recent attempt (scannerAge={ScannerSeconds:F0}s, consecutive reads={Count}). Firing FreezeDetected event for auto-restart subscribers.",
                scannerAge.TotalSeconds, _consecutiveUiFreezeReads);
        }

        try
        {
            FreezeDetected?.Invoke(this, args);
        }
        catch (Exception ex)
        {
            // Never let a subscriber exception kill the watchdog background task.
            _logger.LogError(ex, "FreezeDetected subscriber threw — subsequent ticks will still fire after cooldown");
        }
    }

    internal sealed class SessionInFlightScope : ISessionInFlightScope
    {
        private readonly WatchdogService _owner;
        private readonly CancellationTokenSource _cts = new();
        private int _disposed;
        private int _cancellationRequested;

        public Guid ScopeId { get; } = Guid.NewGuid();
        public string SessionId { get; }
        public ScannerFamily Family { get; }
        public DateTime StartedUtc { get; }
        public CancellationToken CancellationToken => _cts.Token;
        public bool CancellationRequested => Volatile.Read(ref _cancellationRequested) != 0;

        public SessionInFlightScope(WatchdogService owner, string sessionId, ScannerFamily family, DateTime startedUtc)
        {
            _owner = owner;
            SessionId = sessionId;
            Family = family;
            StartedUtc = startedUtc;
        }

        public bool TryRequestCancellation()
        {
            // Interlocked.Exchange makes cancellation one-shot, even against concurrent callers.
            if (Interlocked.Exchange(ref _cancellationRequested, 1) != 0)
            {
                return false;
            }

            try
            {
                // Disposal can race with this call. Disposing the CTS does not by itself mark the
                // scope as cancelled, so ObjectDisposedException is possible here.
                _cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Already disposed; nothing to cancel.
            }

            return true;
        }

        public void Dispose()
        {
            // Dispose is idempotent; the scope is removed from the map and its CTS disposed
            // exactly once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // The scope is removed before the CTS is disposed, so the watchdog loop stops seeing
            // the scope before its token source goes away.
            _owner.EndSessionInFlight(this);
            _cts.Dispose();
        }
    }
}

/// <summary>
/// Details of a confirmed UI freeze. Subscribers to
/// <see cref="WatchdogService.FreezeDetected"/> use this to decide how to respond
/// (e.g., the UI host fires a detached restart process and begins graceful exit).
/// </summary>
public sealed record FreezeDetectedEventArgs(
    TimeSpan UiAge,
    int ConsecutiveReads,
    DateTime DetectedAtUtc);

/// <summary>
/// Details of a scanner wedged beyond local recovery (reset threshold reached
/// with no intervening successful scan). Subscribers to
/// <see cref="WatchdogService.ScannerWedgeRestartRequested"/> use this to
/// decide how to respond (e.g., invoke the host's relaunch flow).
/// </summary>
public sealed record ScannerWedgeRestartEventArgs(
    string ScannerName,
    int ConsecutiveResets,
    DateTime DetectedAtUtc);

/// <summary>
/// Details of a session that exceeded <see cref="WatchdogOptions.StuckSessionThreshold"/>
/// and was cancelled by the watchdog. Subscribers to
/// <see cref="WatchdogService.StuckSessionCancelled"/> log the cancellation for
/// support and typically do not perform further action — the pipeline's own
/// cancellation handler is responsible for persisting residual frames and queueing
/// the partial session for upload.
/// </summary>
public sealed record StuckSessionCancelledEventArgs(
    string SessionId,
    ScannerFamily Family,
    TimeSpan Age,
    DateTime DetectedAtUtc);
