using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Subscribes to <see cref="PipelineEvents"/> and accumulates per-stage
/// durations by session. Emits a structured log line when a session
/// completes, explicitly flagging whether 5 seconds was exceeded.
///
/// The constant <see cref="TargetTotalMs"/> is the project's hard
/// performance contract.
/// </summary>
public sealed class ScanTelemetry : IScanTelemetry, IDisposable
{
    private readonly PipelineEvents _events;
    private readonly ILogger<ScanTelemetry> _logger;
    private const int MaxRecentCompletions = 100;
    private const int MaxRecentUiInteractions = 500;

    /// <summary>Hard target for end-to-end scan latency, in ms.</summary>
    internal const double TargetTotalMs = 5000d;

    // === Production data capture -- purely observational. ===
    // The mode provider fires once per session (at FinalizeSession time),
    // not per frame, so wiring stays construction-time via optional params
    // rather than mutable setters (mid-run model swaps would invalidate any
    // per-frame telemetry, and "did the accepted face crop have a real
    // portrait?" is a per-session question).
    private readonly Func<FaceDetection.FaceDetectionModelMode>? _faceModelModeProvider;
    private readonly TimeProvider _timeProvider;
    private readonly FaceDetection.Telemetry.IPortraitOutcomeSink? _portraitOutcomes;

    /// <summary>The most recently completed session's machine-time
    /// duration. Updates on every session-completion or session-failure
    /// event. Returns <see cref="TimeSpan.Zero"/> before the first completion.</summary>
    public TimeSpan LastPipelineDuration { get; private set; } = TimeSpan.Zero;

    [Obsolete("Use the TimeProvider/face-model telemetry constructor so operator wait and back-channel telemetry are injected explicitly.")]
    public ScanTelemetry(PipelineEvents events, ILogger<ScanTelemetry> logger)
        : this(events, logger, faceModelModeProvider: null, timeProvider: null, portraitOutcomes: null)
    {
    }
    private readonly ConcurrentDictionary<string, SessionTimings> _activeSessions = new();
    private readonly ConcurrentQueue<CompletedSessionTelemetry> _recentCompletions = new();
    private readonly ConcurrentQueue<UiInteractionTelemetry> _recentUiInteractions = new();

    public ScanTelemetry(
        PipelineEvents events,
        ILogger<ScanTelemetry> logger,
        Func<FaceDetection.FaceDetectionModelMode>? faceModelModeProvider,
        TimeProvider? timeProvider = null,
        FaceDetection.Telemetry.IPortraitOutcomeSink? portraitOutcomes = null)
    {
        _events = events;
        _logger = logger;
        _faceModelModeProvider = faceModelModeProvider;
        // TimeProvider is injectable so that elapsed-time calculations can be driven by a fake
        // clock. It defaults to the system clock.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _portraitOutcomes = portraitOutcomes;

        _events.StageCompleted += OnStageCompleted;
        _events.PhaseObserved += OnPhaseObserved;
        _events.SessionStarted += OnSessionStarted;
        _events.SessionCompleted += OnSessionCompleted;
        _events.SessionFailed += OnSessionFailed;
    }

    /// <summary>
    /// These return a snapshot array, so callers can enumerate it while new entries are being added
    /// or trimmed.
    /// </summary>
    public IReadOnlyCollection<CompletedSessionTelemetry> RecentCompletions => _recentCompletions.ToArray();
    public IReadOnlyCollection<UiInteractionTelemetry> RecentUiInteractions => _recentUiInteractions.ToArray();

    public void RecordUiInteraction(
        UiSurface surface,
        string action,
        IReadOnlyDictionary<string, string>? metadata = null)
    {
        // An interaction with a null, empty or whitespace-only action is dropped silently and is
        // neither queued nor logged.
        if (string.IsNullOrWhiteSpace(action))
        {
            return;
        }

        // The metadata is copied so that later changes to the caller's dictionary cannot alter
        // stored interactions. Null or empty metadata shares one empty instance instead of
        // allocating a new one.
        var safeMetadata = metadata is { Count: > 0 }
            ? metadata.ToDictionary(kv => kv.Key, kv => kv.Value)
            : EmptyMetadata;
        var interaction = new UiInteractionTelemetry(
            surface,
            action.Trim(),
            safeMetadata,
            DateTime.UtcNow);

        _recentUiInteractions.Enqueue(interaction);
        // The queue is appended first and trimmed afterwards. Under concurrent callers the count
        // can briefly go above the cap before the oldest entries are dequeued, and the loop stops
        // if another thread empties the queue first.
        while (_recentUiInteractions.Count > MaxRecentUiInteractions &&
               _recentUiInteractions.TryDequeue(out _))
        {
        }

        _logger.LogDebug(
            "UI interaction {UiSurface}/{UiAction} (metadata count: {MetadataCount})",
            interaction.Surface,
            interaction.Action,
            interaction.Metadata.Count);
    }

    // Called only by the synchronous publish path today (OnPhaseObserved /
    // OnStageCompleted invoke strictly one-at-a-time on the publisher's
    // single thread). GetOrAdd + read+modify of the existing instance is NOT
    // safe if events are ever dispatched concurrently -- a concurrent caller
    // between the read and the write would silently lose an increment. See
    // the clarification comment on OnPhaseObserved.
    private void OnStageCompleted(object? sender, StageCompletedEventArgs e)
    {
        // A stage can arrive before SessionStarted, so the timings entry is created on demand here
        // and in the other handlers. This means the first event for a session may be any of them.
        _activeSessions
            .GetOrAdd(e.Session.SessionId, _ => new SessionTimings())
            .RecordStage(e.CompletedStage, e.Duration);
    }

    // Called only by the synchronous publish path today (OnStageCompleted /
    // OnPhaseObserved invoke strictly one-at-a-time on the publisher's single
    // thread). GetOrAdd + read+modify of the existing instance is NOT safe if
    // events are ever dispatched concurrently -- a concurrent caller between
    // the read and the write would silently lose an increment. Do not change
    // the dispatch path to async/parallel without converting the
    // SessionTimings phase accumulation to a lock-guarded or
    // Interlocked-based update.
    private void OnPhaseObserved(object? sender, PhaseObservedEventArgs e)
    {
        _activeSessions
            .GetOrAdd(e.Session.SessionId, _ => new SessionTimings())
            .AddPhase(e.Phase, e.Elapsed);
    }

    private void OnSessionStarted(object? sender, ScanSession session)
    {
        _activeSessions
            .GetOrAdd(session.SessionId, _ => new SessionTimings())
            .MarkStarted(_timeProvider.GetTimestamp());
    }

    private void OnSessionCompleted(object? sender, ScanSession session)
    {
        FinalizeSession(session, failed: false);
    }

    private void OnSessionFailed(object? sender, ScanSession session)
    {
        FinalizeSession(session, failed: true);
    }

    private void FinalizeSession(ScanSession session, bool failed)
    {
        // TryRemove makes finalization run at most once per session. A completed or failed event
        // for an unknown session, or a second event for the same session, is ignored.
        if (!_activeSessions.TryRemove(session.SessionId, out var timings))
        {
            return;
        }

        // A publish abandoned before any stage completed has no latency
        // signal to record and must not overwrite the latest real completion
        // with a misleading zero-duration sample.
        if (timings.StageDurations.Count == 0)
        {
            return;
        }

        // Machine time excludes operator wait; it falls back to the stage
        // total when the session never reported a start.
        var totalMs = timings.TotalElapsed.TotalMilliseconds;
        var operatorWait = timings.PhaseTotal(PipelinePhase.OperatorWait);
        var mrzRecovery = timings.PhaseTotal(PipelinePhase.MrzRecovery);
        // Operator wait is passed in so that the same value is both subtracted from machine time
        // and logged in the phases fragment.
        var machineTime = timings.MachineTime(_timeProvider, operatorWait);
        // When the session never reported a start, this falls back to the sum of the stage
        // durations. That sum still includes any operator wait that happened inside a stage.
        var machineMs = (machineTime ?? TimeSpan.FromMilliseconds(totalMs)).TotalMilliseconds;

        // Capture a resolved mode snapshot into the telemetry entry; if the
        // probe throws we just record null.
        FaceDetection.FaceDetectionResult? result = session.FaceResult;
        FaceDetection.FaceDetectionModelMode? faceModelMode = null;
        if (_faceModelModeProvider is not null)
        {
            // A throwing mode provider must not abort finalization. In that case the entry records
            // a null mode.
            try { faceModelMode = _faceModelModeProvider(); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Face model mode probe failed; recording null mode");
            }
        }

        // Fraud checks with a non-Pass status at finalize time are counted as
        // dropped -- the composite score was computed from an incomplete
        // check set.
        var fraudBreakdown = session.FraudBreakdown;
        var fraudChecksTotal = fraudBreakdown?.Count ?? 0;
        // Any status other than Completed counts as dropped, including statuses that are not timeouts.
        // When there is no breakdown, both counts are zero.
        var fraudChecksDropped = fraudBreakdown?.Count(
            b => b.Status != Scoring.FraudCheckStatus.Completed) ?? 0;

        var entry = new CompletedSessionTelemetry(
            session.SessionId,
            session.ScannerFamily,
            timings.StageDurations.ToDictionary(kv => kv.Key, kv => kv.Value.TotalMilliseconds),
            totalMs,
            machineMs > TargetTotalMs,
            failed,
            DateTime.UtcNow,
            result?.TierUsed,
            result?.IsFromBackChannel ?? false,
            session.Captured?.CaptureTimings,
            faceModelMode,
            fraudChecksTotal,
            fraudChecksDropped,
            machineMs,
            operatorWait.TotalMilliseconds,
            mrzRecovery.TotalMilliseconds);

        if (fraudChecksDropped > 0)
        {
            _logger.LogWarning(
                "Session {SessionId}: {Dropped}/{Total} fraud checks dropped past budget -- composite score computed from an incomplete check set.",
                session.SessionId, fraudChecksDropped, fraudChecksTotal);
        }

        RecordPortraitOutcome(session, entry);
        // LastPipelineDuration is updated for failed sessions too, but only once at least one
        // stage has completed, because of the early return above.
        LastPipelineDuration = TimeSpan.FromMilliseconds(machineMs);
        _recentCompletions.Enqueue(entry);
        // The same trim pattern keeps at most MaxRecentCompletions entries, dropping the oldest
        // ones first.
        while (_recentCompletions.Count > MaxRecentCompletions &&
               _recentCompletions.TryDequeue(out _))
        {
        }

        var captureFragment = session.Captured?.CaptureTimings is { } captureTimings
            ? $" capture=[{captureTimings.ToLogFragment()}]"
            : "";

        var phasesFragment = FormatPhases(operatorWait, mrzRecovery);
        if (entry.ExceededBudget)
        {
            _logger.LogWarning(
                "Scan timing session={SessionId} family={Family} FAILED_BUDGET machine={MachineMs:F0}ms total={TotalMs:F0}ms stages={Stages}{Phases}{Capture}",
                session.SessionId,
                session.ScannerFamily,
                machineMs,
                totalMs,
                FormatStages(entry.StageDurationsMs),
                phasesFragment,
                captureFragment);
        }
        else
        {
            _logger.LogInformation(
                "Scan timing session={SessionId} family={Family} machine={MachineMs:F0}ms total={TotalMs:F0}ms stages={Stages}{Phases}{Capture}",
                session.SessionId,
                session.ScannerFamily,
                machineMs,
                totalMs,
                FormatStages(entry.StageDurationsMs),
                phasesFragment,
                captureFragment);
        }
    }

    /// <summary>Writes a single portrait-outcome line per eligible
    /// session. Skipped for handheld-only sessions and when the sink is
    /// not wired. Never throws -- a failing sink must not break the caller
    /// <see cref="FinalizeSession"/>.</summary>
    private void RecordPortraitOutcome(ScanSession session, CompletedSessionTelemetry entry)
    {
        if (_portraitOutcomes is null)
        {
            return;
        }

        // Only an explicit true skips the write. A session with no capture data still produces a
        // sample.
        if (session.Captured?.IsHandheldOnly == true)
        {
            return;
        }

        var result = session.FaceResult;

        FaceDetection.PortraitEscalationRung? rung = result?.EscalationRung;

        // faceMs stays 0 when the FaceCropped stage was never recorded for the session.
        entry.StageDurationsMs.TryGetValue(PipelineStage.FaceCropped, out var faceMs);

        try
        {
            _portraitOutcomes.Add(new FaceDetection.Telemetry.PortraitOutcomeSample
            {
                SessionId = session.SessionId,
                ScannerFamily = session.ScannerFamily.ToString(),
                Jurisdiction = session.Jurisdiction?.Code,
                PortraitPresent = result?.HasFace == true,
                Tier = (result?.TierUsed ?? FaceDetection.FaceDetectionTier.None).ToString(),

                // Escalation rung. Ladder-only fields enum-coerced like Tier, never free strings.
                EscalationRung = rung?.ToString(),
                Escalated = rung.HasValue && rung.Value != FaceDetection.PortraitEscalationRung.None,
                FromBackChannel = result?.IsFromBackChannel == true,
                FaceMs = faceMs,
                ModelMode = entry.FaceModelMode?.ToString(),
                ScreenedCandidates = result?.ScreenedCandidates ?? 0,
                RefusedReason = result?.RefusedReason?.ToString(),
                WinnerAreaFraction = result?.DetectionAreaFraction ?? 0f,
                WinnerSkinFraction = result?.DetectionSkinFraction ?? 0f,
                NearestMissAreaFraction = result?.NearestMissAreaFraction ?? 0f,
                NearestMissContrast = result?.NearestMissContrast ?? 0f,
                NearestMissSkinFraction = result?.NearestMissSkinFraction ?? 0f,
                DeepestRungAttempted = result?.DeepestRungAttempted?.ToString(),

                RecordedAtUtc = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            });
        }
        catch (Exception ex)
        {
            // Never let a telemetry write propagate into the
            // session-finalize path.
            _logger.LogWarning(ex,
                "Portrait outcome telemetry write failed for session {SessionId}",
                session.SessionId);
        }
    }

    /// <summary>Opt-in operator-wait/MRZ-recovery segments of the total,
    /// appended only when nonzero so the existing timing log shape is
    /// unchanged for sessions that have no operator interaction.</summary>
    private static string FormatPhases(TimeSpan operatorWait, TimeSpan mrzRecovery)
    {
        if (operatorWait <= TimeSpan.Zero && mrzRecovery <= TimeSpan.Zero)
        {
            return "";
        }

        var parts = new List<string>(2);
        // Segments are written in a fixed order, MRZ recovery first, and only the nonzero ones are
        // included.
        if (mrzRecovery > TimeSpan.Zero)
        {
            parts.Add($"mrzRecovery={mrzRecovery.TotalMilliseconds:F0}ms");
        }

        if (operatorWait > TimeSpan.Zero)
        {
            parts.Add($"operatorWait={operatorWait.TotalMilliseconds:F0}ms");
        }

        return " phases=[" + string.Join(", ", parts) + "]";
    }

    private static string FormatStages(
        IReadOnlyDictionary<PipelineStage, double> stages)
    {
        if (stages.Count == 0)
        {
            return "(none)";
        }

        return string.Join(", ",
            stages.OrderBy(kv => (int)kv.Key)
                .Select(kv => $"{kv.Key}={kv.Value:F0}ms"));
    }

    /// <summary>
    /// The handlers are detached so that the events publisher no longer holds a reference to this
    /// instance. Sessions still in flight at that point are never finalized.
    /// </summary>
    public void Dispose()
    {
        _events.StageCompleted  -= OnStageCompleted;
        _events.PhaseObserved   -= OnPhaseObserved;
        _events.SessionStarted  -= OnSessionStarted;
        _events.SessionCompleted -= OnSessionCompleted;
        _events.SessionFailed    -= OnSessionFailed;
    }

    private static readonly IReadOnlyDictionary<string, string> EmptyMetadata =
        new Dictionary<string, string>(capacity: 0);

    private sealed class SessionTimings
    {
        private readonly ConcurrentDictionary<PipelineStage, TimeSpan> _stages = new();
        private readonly ConcurrentDictionary<PipelinePhase, TimeSpan> _phases = new();
        private long _startTimestamp;
        private bool _started;

        public IReadOnlyDictionary<PipelineStage, TimeSpan> StageDurations => _stages;

        /// <summary>
        /// This is the sum of the recorded stage durations, not wall-clock time. Overlapping or
        /// unreported gaps between stages are not reflected in it.
        /// </summary>
        public TimeSpan TotalElapsed
        {
            get
            {
                var sum = TimeSpan.Zero;
                foreach (var kv in _stages)
                {
                    sum += kv.Value;
                }

                return sum;
            }
        }

        public void RecordStage(PipelineStage stage, TimeSpan duration)
        {
            // The stage duration is overwritten rather than summed. If the same stage is reported
            // twice, only the last duration counts toward TotalElapsed.
            _stages[stage] = duration;
        }

        public void AddPhase(PipelinePhase phase, TimeSpan elapsed)
        {
            // Unlike stages, a phase accumulates across repeated observations, so several operator
            // waits in one session add together.
            _phases.AddOrUpdate(phase, elapsed, (_, existing) => existing + elapsed);
        }

        public TimeSpan PhaseTotal(PipelinePhase phase)
            => _phases.TryGetValue(phase, out var total) ? total : TimeSpan.Zero;

        /// <summary>
        /// Calling this again for the same session moves the start mark to the later timestamp.
        /// </summary>
        public void MarkStarted(long timestamp)
        {
            _startTimestamp = timestamp;
            _started = true;
        }

        public TimeSpan? MachineTime(TimeProvider timeProvider, TimeSpan operatorWait)
        {
            if (!_started)
            {
                return null;
            }

            // Machine time is wall-clock time since MarkStarted minus the accumulated operator
            // wait, so time the pipeline spent blocked on a person is not charged against the
            // budget. For example, 7200 ms elapsed with 3000 ms of operator wait gives 4200 ms,
            // which is under the 5000 ms target.
            var machine = timeProvider.GetElapsedTime(_startTimestamp) - operatorWait;
            // The result is clamped at zero because operator wait is summed from separate phase
            // events and can come to more than the measured wall-clock span.
            return machine < TimeSpan.Zero ? TimeSpan.Zero : machine;
        }
    }
}
