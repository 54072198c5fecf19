using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Diagnostics;

/// <summary>
/// The single, always-on producer of the NORMALIZED scan-analysis record.
/// It is a deliberate SEPARATE <see cref="IHostedService"/> that subscribes
/// to <see cref="PipelineEvents"/>, NOT a change to the diagnostics capture
/// subscriber, and it is not gated by the diagnostics compose gate.
///
/// EVERY exception is caught internally and logged WARNING so the
/// subscriber is exception-proof by construction — an escaping handler must
/// stay unreachable.
/// Derived only from stage/phase/camera identity and status metadata —
/// never UI-displayed or recognized text.
/// </summary>
public sealed class ScanAnalysisFeed : IHostedService, IScanAnalysisFeed, IDisposable
{
    // Evict/cap in-flight tables at a generous MaxInFlightSessions bound so a
    // subscribed-but-never-terminating session cannot grow them unboundedly.
    // 50 ≫ the handful of sessions genuinely in-flight at once.
    internal const int MaxInFlightSessions = 50;

    private readonly PipelineEvents _events;
    private readonly ILogger<ScanAnalysisFeed> _logger;
    private readonly TimeProvider _timeProvider;

    // Per-session accumulators, ALL keyed off the raw (uncorrupted)
    // `SessionId`: the stage `Started` timestamp, the per-stage
    // `StageCompleted.Duration`, the operator-wait total (summed from
    // `PhaseObserved(OperatorWait, elapsed)`), and the recovery total
    // (summed from `PhaseObserved(MrzRecovery, elapsed)`).
    // They are retrieved on the session's terminal event and converted into
    // an immutable snapshot.
    private readonly ConcurrentDictionary<string, SessionTimings> _inFlight = new();

    private ScanAnalysisSnapshot _current;
    private bool _subscribed;

    /// <summary>
    /// Production constructor: the last constructor parameter is optional, so
    /// DI resolves only the first two. The optional controllable
    /// <see cref="TimeProvider"/> exists because the machine-time invariant
    /// (M = total − operatorWait) is a time SEMANTIC — a test must assert it
    /// with an advancing fake clock, not a measured real-clock sleep;
    /// production always uses the real system clock.
    /// </summary>
    public ScanAnalysisFeed(
        PipelineEvents events,
        ILogger<ScanAnalysisFeed> logger,
        TimeProvider? timeProvider = null)
    {
        _events = events ?? throw new ArgumentNullException(nameof(events));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Latest normalized scan-analysis snapshot.
    /// NOT derived from raw recognized text: snapshots are built exclusively
    /// from typed stage, phase, camera, and status metadata.
    /// </summary>
    public ScanAnalysisSnapshot Current => Volatile.Read(ref _current);

    /// <summary>Raised once per terminal session after the new snapshot has
    /// fully replaced <see cref="Current"/>.</summary>
    public event EventHandler<ScanAnalysisSnapshot>? SnapshotReplaced;

    /// <summary>
    /// Always-on (subscribes unconditionally): this is a normalized,
    /// metadata-only data collection service, NOT gated by the
    /// operator-diagnostics compose gate and NOT under
    /// <c>DiagnosticsPipelineCoordinator</c>'s subscription lifecycle.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The flag keeps a repeated StartAsync from attaching each handler twice, which would
        // double every stage and phase total.
        if (!_subscribed)
        {
            _events.StageCompleted += OnStageCompleted;
            _events.SessionStarted += OnSessionStarted;
            _events.PhaseObserved += OnPhaseObserved;
            _events.SessionCompleted += OnSessionCompleted;
            _events.SessionFailed += OnSessionFailed;
            _subscribed = true;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The inverse of <see cref="StartAsync"/>: unsubscribes the five
    /// producer handlers and clears any still-pending in-flight accumulators.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        if (_subscribed)
        {
            _events.StageCompleted -= OnStageCompleted;
            _events.SessionStarted -= OnSessionStarted;
            _events.PhaseObserved -= OnPhaseObserved;
            _events.SessionCompleted -= OnSessionCompleted;
            _events.SessionFailed -= OnSessionFailed;
            _subscribed = false;
        }

        // Clearing happens even when not subscribed, so a stop always drops pending sessions, and
        // those sessions never publish a snapshot.
        _inFlight.Clear();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Same teardown as StopAsync: unsubscribe and drop pending accumulators.
        if (_subscribed)
        {
            _events.StageCompleted -= OnStageCompleted;
            _events.SessionStarted -= OnSessionStarted;
            _events.PhaseObserved -= OnPhaseObserved;
            _events.SessionCompleted -= OnSessionCompleted;
            _events.SessionFailed -= OnSessionFailed;
            _subscribed = false;
        }

        _inFlight.Clear();
    }

    /// <summary>
    /// Idempotent subscribe for test drivability.
    /// </summary>
    internal void ForceSubscribe()
    {
        if (_subscribed)
        {
            return;
        }

        _events.StageCompleted += OnStageCompleted;
        _events.SessionStarted += OnSessionStarted;
        _events.PhaseObserved += OnPhaseObserved;
        _events.SessionCompleted += OnSessionCompleted;
        _events.SessionFailed += OnSessionFailed;
        _subscribed = true;
    }

    // ---------------------------------------------------------------
    // Subscriber handlers — the ONLY methods that read event data.
    // Every bounded reach below is in its OWN try/catch so a throw inside
    // one never prevents the rest.
    // ---------------------------------------------------------------
    private void OnStageCompleted(object? sender, StageCompletedEventArgs e)
    {
        try
        {
            // At the cap a new session evicts the oldest tracked one; events for a session already
            // tracked are still recorded, so a session is only cut off part-way if it becomes the
            // oldest at the cap. Count and ContainsKey are read separately, so concurrent arrivals
            // can push the table slightly past the cap.
            EvictOldestIfFull(e.Session.SessionId);
            if (_inFlight.Count >= MaxInFlightSessions
                && !_inFlight.ContainsKey(e.Session.SessionId))
            {
                return;
            }

            // Any of the three capture events may arrive first, so each one creates the
            // accumulator on demand instead of relying on SessionStarted.
            _inFlight.GetOrAdd(e.Session.SessionId, _ => new SessionTimings())
                .RecordStage(e.CompletedStage, e.Duration);
        }
        catch (Exception exc)
        {
            // Each handler swallows and logs its own failure so an exception never propagates back
            // into the PipelineEvents raiser and disturbs the scan.
            _logger.LogWarning(exc,
                "ScanAnalysisFeed: stage-timing capture failed for {SessionIdSuffix}",
                Suffix(e.Session.SessionId));
        }
    }

    private void OnSessionStarted(object? sender, ScanSession session)
    {
        try
        {
            EvictOldestIfFull(session.SessionId);
            if (_inFlight.Count >= MaxInFlightSessions
                && !_inFlight.ContainsKey(session.SessionId))
            {
                return;
            }

            // The start tick is taken here, when the event is handled, not from the session, so
            // total time runs from subscriber observation to the terminal event.
            _inFlight.GetOrAdd(session.SessionId, _ => new SessionTimings())
                .MarkStarted(_timeProvider.GetTimestamp());
        }
        catch (Exception exc)
        {
            _logger.LogWarning(exc,
                "ScanAnalysisFeed: start-timestamp capture failed for {SessionIdSuffix}",
                Suffix(session.SessionId));
        }
    }

    private void OnPhaseObserved(object? sender, PhaseObservedEventArgs e)
    {
        try
        {
            EvictOldestIfFull(e.Session.SessionId);
            if (_inFlight.Count >= MaxInFlightSessions
                && !_inFlight.ContainsKey(e.Session.SessionId))
            {
                return;
            }

            _inFlight.GetOrAdd(e.Session.SessionId, _ => new SessionTimings())
                .AddPhase(e.Phase, e.Elapsed);
        }
        catch (Exception exc)
        {
            _logger.LogWarning(exc,
                "ScanAnalysisFeed: phase-timing capture failed for {SessionIdSuffix}",
                Suffix(e.Session.SessionId));
        }
    }

    /// <summary>
    /// Completion and failure share one path, so a failed scan publishes timings exactly like a
    /// completed one.
    /// </summary>
    private void OnSessionCompleted(object? sender, ScanSession session) => PublishSnapshot(session);

    private void OnSessionFailed(object? sender, ScanSession session) => PublishSnapshot(session);

    // ---------------------------------------------------------------
    // Snapshot build: take the session's timings, project a NORMALIZED
    // ScanAnalysisSnapshot, publish through the atomic Volatile.Write
    // single-reference swap, then RAISE SnapshotReplaced to each subscriber
    // in its own try/catch.
    // ---------------------------------------------------------------
    private void PublishSnapshot(ScanSession session)
    {
        try
        {
            IReadOnlyDictionary<PipelineStage, double> stageMs;
            double operatorWaitMs = 0.0;
            double recoveryMs = 0.0;
            double machineMs = 0.0;

            // TryRemove both reads and drops the accumulator, so a second terminal event for the
            // same session finds nothing and publishes a snapshot with empty stage times and zero
            // totals.
            if (_inFlight.TryRemove(session.SessionId, out var timings))
            {
                stageMs = timings.SnapshotMs();
                operatorWaitMs = timings.PhaseMs(PipelinePhase.OperatorWait);
                recoveryMs = timings.PhaseMs(PipelinePhase.MrzRecovery);
                // Operator wait is passed in already summed, so machine time is measured against
                // the same figure the snapshot reports. Example: 9000 ms elapsed with 2500 ms of
                // operator wait gives 6500 ms machine time.
                machineMs = timings.MachineMs(_timeProvider, operatorWaitMs);
            }
            else
            {
                // A session that ends without any captured events, for example one evicted at the
                // cap or started before subscription, still publishes a snapshot, just with no
                // stage entries and all totals at 0.
                stageMs = new ReadOnlyDictionary<PipelineStage, double>(
                    new Dictionary<PipelineStage, double>(0));
            }

            var snapshot = ScanAnalysisSnapshot.Build(
                session,
                stageMs,
                operatorWaitMs,
                recoveryMs,
                machineMs);

            // Snapshot is fully built before this single reference swap, so readers of Current see
            // either the old or the new snapshot, never a partial one.
            Volatile.Write(ref _current, snapshot);

            _logger.LogDebug(
                "ScanAnalysisFeed: published snapshot for {SessionIdSuffix} ({ScannerFamily}, stage={TerminalStage}, total={TotalMs:F0}ms)",
                Suffix(session.SessionId),
                session.ScannerFamily,
                session.Stage,
                snapshot.TotalMs);

            // Copying the delegate first keeps an unsubscribe during the loop from changing the
            // list being invoked.
            var handler = SnapshotReplaced;
            if (handler != null)
            {
                // Invoking each subscriber separately means one throwing listener is logged and
                // the rest still receive the snapshot.
                foreach (EventHandler<ScanAnalysisSnapshot> subscriber in handler.GetInvocationList())
                {
                    try
                    {
                        subscriber(this, snapshot);
                    }
                    catch (Exception exc)
                    {
                        _logger.LogWarning(exc,
                            "ScanAnalysisFeed: subscriber threw for {SessionIdSuffix}",
                            Suffix(session.SessionId));
                    }
                }
            }
        }
        catch (Exception exc)
        {
            _logger.LogWarning(exc,
                "ScanAnalysisFeed: snapshot build failed for {SessionIdSuffix}",
                Suffix(session.SessionId));
        }
    }

    // At the cap, a session not yet tracked displaces the oldest tracked one, so sessions that
    // never terminate cannot lock out later ones.
    private void EvictOldestIfFull(string sessionId)
    {
        if (_inFlight.Count < MaxInFlightSessions || _inFlight.ContainsKey(sessionId))
        {
            return;
        }

        string? oldestKey = null;
        long oldestSequence = long.MaxValue;
        foreach (var entry in _inFlight)
        {
            if (entry.Value.Sequence < oldestSequence)
            {
                oldestKey = entry.Key;
                oldestSequence = entry.Value.Sequence;
            }
        }

        if (oldestKey != null)
        {
            _inFlight.TryRemove(oldestKey, out _);
        }
    }

    /// <summary>
    /// Only the last 8 characters of the session id reach the logs; shorter ids are logged whole
    /// and null becomes "(null)".
    /// </summary>
    private static string Suffix(string sessionId)
        => sessionId is null ? "(null)" : (sessionId.Length > 8 ? sessionId[^8..] : sessionId);

    /// <summary>
    /// Per-session timing accumulators. Keyed off the raw `SessionId`.
    /// The per-stage and per-phase tables are
    /// <see cref="ConcurrentDictionary{TKey,TValue}"/> so concurrent
    /// stage/phase events cannot corrupt them.
    /// </summary>
    private sealed class SessionTimings
    {
        private readonly ConcurrentDictionary<PipelineStage, TimeSpan> _stages = new();
        private readonly ConcurrentDictionary<PipelinePhase, TimeSpan> _phases = new();
        private static long s_nextSequence;
        private long _startTimestamp;

        public long Sequence { get; } = Interlocked.Increment(ref s_nextSequence);
        private bool _started;

        public void RecordStage(PipelineStage stage, TimeSpan duration)
        {
            // A repeated stage overwrites its earlier duration rather than adding to it, unlike
            // phases, which are summed.
            _stages[stage] = duration;
        }

        /// <summary>
        /// Records the raw monotonic <see cref="TimeProvider.GetTimestamp"/>
        /// tick the session started. The machine-time denominator is derived
        /// later (at <see cref="PublishSnapshot"/>) as an ELAPSED time via
        /// <c>GetElapsedTime(_startTimestamp)</c> and subtracting the total
        /// operator-wait (M = total − operatorWait); it is never a raw
        /// timestamp difference.
        /// </summary>
        public void MarkStarted(long timestamp)
        {
            _startTimestamp = timestamp;
            // This flag, not a zero timestamp, marks whether a start was seen, since 0 can be a
            // valid tick value.
            _started = true;
        }

        /// <summary>
        /// Machine-only elapsed milliseconds for a terminal session: elapsed
        /// since <see cref="MarkStarted"/> minus the total operator-wait
        /// time, so M = total − operatorWait. Returns 0 when the session was
        /// never seen starting (e.g. a mid-run subscription); clamps at 0 so
        /// the result can never be negative.
        /// </summary>
        public double MachineMs(TimeProvider timeProvider, double operatorWaitMs)
        {
            if (!_started)
            {
                return 0.0;
            }

            // GetElapsedTime reads the provider's clock at publish time, so a fake clock must be
            // advanced before the terminal event for a test to see elapsed time.
            double totalMs = timeProvider.GetElapsedTime(_startTimestamp).TotalMilliseconds;
            double machineMs = totalMs - operatorWaitMs;
            // Clamping covers operator wait that exceeds the measured span, e.g. a wait reported
            // before the start was seen: 1000 ms elapsed minus 1500 ms wait returns 0, not -500.
            return machineMs < 0.0 ? 0.0 : machineMs;
        }

        public void AddPhase(PipelinePhase phase, TimeSpan elapsed)
        {
            // Multiple occurrences of the same phase within one session are
            // summed so repeated waits contribute their full total.
            _phases.AddOrUpdate(
                phase,
                elapsed,
                (_, existing) => existing + elapsed);
        }

        public double PhaseMs(PipelinePhase phase)
        {
            // A phase never observed counts as 0 ms, so a session with no operator wait reports
            // its full elapsed time as machine time.
            return _phases.TryGetValue(phase, out var elapsed) ? elapsed.TotalMilliseconds : 0.0;
        }

        public IReadOnlyDictionary<PipelineStage, double> SnapshotMs()
        {
            // Copied into a plain dictionary so the published snapshot is unaffected by the
            // accumulator afterwards.
            var copy = new Dictionary<PipelineStage, double>(_stages.Count);
            foreach (var entry in _stages)
            {
                copy[entry.Key] = entry.Value.TotalMilliseconds;
            }

            return new ReadOnlyDictionary<PipelineStage, double>(copy);
        }
    }
}
