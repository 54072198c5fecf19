using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Stage-boundary event bus for the acquisition pipeline.
/// </summary>
public sealed class PipelineEvents
{
    /// <summary>
    /// All events are raised synchronously on the caller's thread. A slow handler stalls the
    /// pipeline step that raised it, and an exception from a handler propagates back into that
    /// step, so later subscribers are skipped.
    /// </summary>
    public event EventHandler<StageCompletedEventArgs>? StageCompleted;
    public event EventHandler<PhaseObservedEventArgs>? PhaseObserved;
    public event EventHandler<ScanSession>? SessionStarted;
    public event EventHandler<ScanSession>? SessionCompleted;
    public event EventHandler<ScanSession>? SessionFailed;
    public event EventHandler<ScanSession>? SessionUploaded;
    public event EventHandler<ScanInstructionEventArgs>? ScanInstructionChanged;
    public event EventHandler<DocumentCapturedEventArgs>? DocumentCaptured;
    public event EventHandler<ScanOperatorGestureEventArgs>? OperatorGestured;
    public event EventHandler<OcrReviewRequest>? OcrReviewRequested;
    public event EventHandler<SoftRescanRequest>? SoftRescanRequested;

    /// <summary>
    /// Raised when a cross-bridge consistency alert is detected (data mismatch,
    /// identity mismatch, or verification warning).
    /// </summary>
    public event EventHandler<CrossBridgeAlertEventArgs>? CrossBridgeAlertRaised;

    /// <summary>
    /// Raised when a remotely scanned document is ready for local presentation
    /// (the counterpart of <see cref="SessionCompleted"/> for remote origin).
    /// </summary>
    public event EventHandler<ScanSession>? RemoteScanPresented;

    /// <summary>
    /// Duration covers only the completed stage. PhaseObserved carries an Elapsed value instead,
    /// and the two should not be summed.
    /// </summary>
    internal void OnStageCompleted(ScanSession session, PipelineStage completedStage, TimeSpan duration) =>
        StageCompleted?.Invoke(this, new StageCompletedEventArgs
        {
            Session = session,
            CompletedStage = completedStage,
            Duration = duration,
        });

    internal void OnPhaseObserved(ScanSession session, PipelinePhase phase, TimeSpan elapsed) =>
        PhaseObserved?.Invoke(this, new PhaseObservedEventArgs
        {
            Session = session,
            Phase = phase,
            Elapsed = elapsed,
        });

    /// <summary>
    /// SessionStarted, SessionCompleted and SessionFailed pass the ScanSession object itself rather
    /// than a copy, so handlers see any later changes the pipeline makes to it.
    /// </summary>
    internal void OnSessionStarted(ScanSession session) => SessionStarted?.Invoke(this, session);

    internal void OnSessionCompleted(ScanSession session) => SessionCompleted?.Invoke(this, session);

    internal void OnSessionFailed(ScanSession session) => SessionFailed?.Invoke(this, session);

    /// <summary>Raised after a session's result has been uploaded.</summary>
    public void OnSessionUploaded(ScanSession session) => SessionUploaded?.Invoke(this, session);

    /// <summary>Called when a cross-bridge consistency alert is raised.
    /// <paramref name="session"/> identifies which scan triggered it; <paramref name="alert"/>
    /// carries the alert details.</summary>
    public void OnCrossBridgeAlertRaised(ScanSession session, CrossBridgeAlert alert) =>
        CrossBridgeAlertRaised?.Invoke(this, new CrossBridgeAlertEventArgs { Session = session, Alert = alert });

    /// <summary>Raised after a remote scan is ready so the UI host can present it.</summary>
    public void OnRemoteScanPresented(ScanSession session) => RemoteScanPresented?.Invoke(this, session);

    /// <summary>
    /// Raised when the on-screen instruction text changes. Advisory variants
    /// (<paramref name="isAdvisory"/>) should not interrupt the operator.
    /// </summary>
    public void OnScanInstructionChanged(ScanInstructionKind kind, string? displayText, bool isAdvisory = false) =>
        ScanInstructionChanged?.Invoke(this, new ScanInstructionEventArgs
        {
            Kind = kind,
            DisplayText = displayText,
            IsAdvisory = isAdvisory,
        });

    /// <summary>
    /// Raised when a document has been captured by a scanner of the given family.
    /// </summary>
    public void OnDocumentCaptured(ScannerFamily family) =>
        DocumentCaptured?.Invoke(this, new DocumentCapturedEventArgs { Family = family });

    /// <summary>
    /// Raised when an operator gesture has been resolved, so local consumers can reflect it.
    /// </summary>
    public void OnScanOperatorGesture(ScanOperatorGesture gesture) =>
        OperatorGestured?.Invoke(this, new ScanOperatorGestureEventArgs { Gesture = gesture });

    internal void OnOcrReviewRequested(OcrReviewRequest request) => OcrReviewRequested?.Invoke(this, request);

    /// <summary>
    /// When nobody subscribes, the request is silently dropped. Callers that need a response should
    /// check HasSoftRescanSubscribers first.
    /// </summary>
    internal void OnSoftRescanRequested(SoftRescanRequest request) => SoftRescanRequested?.Invoke(this, request);

    /// <summary>
    /// True when something subscribes to <see cref="SoftRescanRequested"/>.
    /// </summary>
    internal bool HasSoftRescanSubscribers => SoftRescanRequested != null;
}

/// <summary>
/// Every property is required and init-only, so the arguments are fixed once they are raised and
/// cannot be created without a session, stage and duration.
/// </summary>
public sealed class StageCompletedEventArgs : EventArgs
{
    public required ScanSession Session { get; init; }
    public required PipelineStage CompletedStage { get; init; }
    public required TimeSpan Duration { get; init; }
}

/// <summary>
/// Only the scanner family is carried here. Handlers that need the session must obtain it
/// elsewhere.
/// </summary>
public sealed class DocumentCapturedEventArgs : EventArgs
{
    public required ScannerFamily Family { get; init; }
}

public sealed class PhaseObservedEventArgs : EventArgs
{
    public required ScanSession Session { get; init; }
    public required PipelinePhase Phase { get; init; }
    public required TimeSpan Elapsed { get; init; }
}
