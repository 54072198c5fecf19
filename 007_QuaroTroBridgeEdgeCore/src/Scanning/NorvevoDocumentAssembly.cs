using System;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Imaging;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Per-scanner assembly state machine for two-sided, flip-over scans (MMMReader/Norvevo
/// and OpticID). Owns one <see cref="ScanAccumulator"/> at a time and exposes the
/// pass + awaiting_second_pass state the cancellation safety net reads to decide
/// whether an operator-cancel should fire a partial-emit callback.
///
/// State machine:
///
///   Idle
///     ──WatchDocumentOnWindow──▶  FirstPassOpen
///   FirstPassOpen
///     ──WatchDocumentOnWindow──▶  FirstPassOpen   (re-on-window is normal —
///                                                 scanner present via
///                                                 WatchDocumentChanged signal)
///     ──WatchDocumentOffWindow──▶ AwaitingSecondPass  (front pass complete,
///                                                 operator could flip)
///      Or, for known passport-booklet scans, emit immediately when the only
///      observed side is the data page. Do not wait out the two-sided flip timer.
///   AwaitingSecondPass
///     ──WatchDocumentOnWindow──▶  SecondPassOpen
///     ──PairingTimerExpired──▶ <emit>           (operator may have single-sided
///                                                  the doc; ship what we have)
///     ──OperatorConfirmedSingleSided──▶ <emit>
///     ──WaitCancelled (with evidence)──▶ <emit>
///   SecondPassOpen
///     ──WatchDocumentOffWindow──▶  <emit>
///
/// Pairing windows: the flip-over document naturally stays in front of the mouth
/// for a brief pause, so the operator needs time to turn it over. Two windows are
/// supplied through the constructor: the regular window (used when side 1 yielded
/// a barcode or an MRZ card) and the images-only window (neither side yields
/// machine-readable data).
///
/// Single-threaded — the caller MUST serialize all method calls (the watch loop
/// path is single-threaded already; the timer thread marshals through the same
/// serialized queue). Use a dedicated thread/channel if you need concurrent
/// access.
/// </summary>
internal sealed class NorvevoDocumentAssembly
{
    /// <summary>
    /// Every field is set only in the constructor. Per-session data lives solely in the accumulator
    /// and the two state properties.
    /// </summary>
    private readonly IImageNormalizer _normalizer;
    private readonly IScannerOrientationDetector _orientationDetector;
    private readonly PipelineEvents? _events;
    private readonly TimeSpan _pairingWindow;
    private readonly TimeSpan _imagesOnlyPairingWindow;
    private readonly ILogger _logger;

    private ScanAccumulator? _accumulator;

    public NorvevoDocumentAssembly(
        IImageNormalizer normalizer,
        IScannerOrientationDetector orientationDetector,
        PipelineEvents? events,
        TimeSpan pairingWindow,
        TimeSpan imagesOnlyPairingWindow,
        ILogger logger)
    {
        // The normalizer is handed to each new accumulator, so a null value is rejected here
        // rather than on the first scan.
        _normalizer = normalizer ?? throw new ArgumentNullException(nameof(normalizer));
        _orientationDetector = orientationDetector ?? throw new ArgumentNullException(nameof(orientationDetector));
        _events = events;
        // Neither window is validated. A zero or negative TimeSpan is forwarded to the caller's
        // timer unchanged.
        _pairingWindow = pairingWindow;
        _imagesOnlyPairingWindow = imagesOnlyPairingWindow;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Current state — read by the safety-net path before firing AbortScan.</summary>
    public NorvevoAssemblyState State { get; private set; } = NorvevoAssemblyState.Idle;

    /// <summary>Current pass (First | Second). Stable across state transitions until reset.</summary>
    public ScanPass CurrentPass { get; private set; } = ScanPass.FirstPass;

    /// <summary>Pairing window the caller should arm on an off-window signal when a capture is in-flight.</summary>
    public TimeSpan PairingWindow => _pairingWindow;

    /// <summary>Images-only pairing window; callers arm this while waiting for the second side.</summary>
    public TimeSpan ImagesOnlyPairingWindow => _imagesOnlyPairingWindow;

    /// <summary>
    /// Clear all per-session state. Called by the adapter on
    /// <see cref="Scanning.ICardScanner.CancelScanEvent"/> and on Dispose, AFTER
    /// the safety-net partial-emit decision has had a chance to read the current
    /// state.
    /// </summary>
    public void Reset()
    {
        // Dropping the accumulator discards every collected slot. There is no way to recover a
        // partial capture after this.
        _accumulator = null;
        State = NorvevoAssemblyState.Idle;
        CurrentPass = ScanPass.FirstPass;
    }

    /// <summary>WatchDocumentChanged with documentPresent=true.</summary>
    public AssemblyCommand OnDocumentOnWindow()
    {
        switch (State)
        {
            case NorvevoAssemblyState.Idle:
                // Fresh scan starting — open the accumulator and stake out the front pass.
                _accumulator = new ScanAccumulator(ScannerFamily.Norvevo, _normalizer);
                // A new accumulator replaces any previous one. An Idle state means the earlier
                // session was already emitted or reset.
                CurrentPass = ScanPass.FirstPass;
                State = NorvevoAssemblyState.FirstPassOpen;
                return new AssemblyCommand(AssemblyAction.None);

            case NorvevoAssemblyState.FirstPassOpen:
                // Re-on-window during first pass happens when the scanner reports a
                // bounce (document lifted briefly, then re-seated). No state change —
                // accumulator already in correct pass.
                return new AssemblyCommand(AssemblyAction.None);

            // The accumulator is kept, so first-pass data stays and front-slot images from here on
            // go to the second-pass slots via CurrentPass.
            case NorvevoAssemblyState.AwaitingSecondPass:
                // Operator picked the doc back up. Bump to second pass and clear the
                // pairing timer. We keep the accumulator open; per-slot Set* calls
                // wire into the second-pass slots from here.
                CurrentPass = ScanPass.SecondPass;
                State = NorvevoAssemblyState.SecondPassOpen;
                // The flip prompt raised on the off-window is cleared as soon as the second side
                // appears.
                RaiseInstruction(ScanInstructionKind.None, string.Empty);
                return new AssemblyCommand(AssemblyAction.CancelPairingTimer);

            // A repeated on-window during the second pass keeps the accumulator and pass as they
            // are.
            case NorvevoAssemblyState.SecondPassOpen:
                return new AssemblyCommand(AssemblyAction.None);

            default:
                return new AssemblyCommand(AssemblyAction.None);
        }
    }

    /// <summary>WatchDocumentChanged with documentPresent=false.</summary>
    public AssemblyCommand OnDocumentOffWindow()
    {
        switch (State)
        {
            case NorvevoAssemblyState.FirstPassOpen:
                // Normal case: front pass over → wait briefly for operator flip.
                if (IsPassportBooklet && !HasBarcode)
                {
                    // A passport booklet with no barcode has no second side worth waiting for, so
                    // it ships at once instead of arming the flip timer. If a barcode was also
                    // seen, the normal two-sided path is taken even for booklet evidence.
                    return EmitAndReset();
                }

                State = NorvevoAssemblyState.AwaitingSecondPass;
                // The regular window applies when side 1 gave a barcode or a card MRZ. Booklet MRZ
                // is excluded from HasMrzCard, so a booklet that reached this point with no
                // barcode would fall to the images-only window, but the early return above already
                // covers that case.
                var window = HasBarcode || HasMrzCard
                    ? _pairingWindow
                    : _imagesOnlyPairingWindow;
                RaiseInstruction(
                    ScanInstructionKind.FlipDocument,
                    HasBarcode
                        ? "Barcode scanned — turn the ID over for the photo side."
                        : HasMrzCard
                            ? "MRZ scanned — turn the card over for the photo side."
                            : "Side 1 scanned — turn the ID over.");
                // The assembly never runs a timer itself. The caller must arm one for this window
                // and later call OnPairingTimerExpired through the same serialized queue.
                return new AssemblyCommand(AssemblyAction.ArmPairingTimer, null, window);

            case NorvevoAssemblyState.SecondPassOpen:
                // The second side leaving the window completes the capture. There is no further
                // wait.
                return EmitAndReset();

            case NorvevoAssemblyState.Idle:
            // In AwaitingSecondPass the pairing timer is already armed. Re-arming here would
            // restart the wait on every duplicate signal.
            case NorvevoAssemblyState.AwaitingSecondPass:
                // Defensive: duplicate off-window or off-window before any on-window
                // shouldn't happen, but ignore rather than crashing.
                return new AssemblyCommand(AssemblyAction.None);

            default:
                return new AssemblyCommand(AssemblyAction.None);
        }
    }

    /// <summary>
    /// Pairing timer expired without the operator returning the doc — emit what
    /// we have. Fires only from <see cref="NorvevoAssemblyState.AwaitingSecondPass"/>.
    /// The adapter is responsible for invoking this from its single-threaded
    /// serialized queue (the timer callback itself marshals here).
    /// </summary>
    public AssemblyCommand OnPairingTimerExpired()
    {
        // Any state other than AwaitingSecondPass means the document came back (or the session
        // ended) before the marshaled expiry ran. Emitting here would cut off a second pass in
        // progress or emit twice.
        if (State != NorvevoAssemblyState.AwaitingSecondPass)
        {
            // Race: operator returned doc after timer fired but before the marshaled
            // dispatch ran. Trust WatchDocumentChanged as authoritative; ignore.
            _logger.LogTrace(
                "Norvevo: pairing timer fired in state {State}; ignoring",
                State);
            return new AssemblyCommand(AssemblyAction.None);
        }

        RaiseInstruction(ScanInstructionKind.None, string.Empty); // guide banner clears on completion/abort
        return EmitAndReset();
    }

    /// <summary>
    /// Operator confirmed the modal "Scan Single-Sided Only" — emit the
    /// first-pass bundle as single-sided and reset. No-op outside
    /// <see cref="NorvevoAssemblyState.AwaitingSecondPass"/>.
    /// </summary>
    public AssemblyCommand OnOperatorConfirmedSingleSided()
    {
        if (State != NorvevoAssemblyState.AwaitingSecondPass)
        {
            return new AssemblyCommand(AssemblyAction.None);
        }
        RaiseInstruction(ScanInstructionKind.None, string.Empty);
        return EmitAndReset();
    }

    /// <summary>
    /// Operator pressed Cancel on the wait modal (or otherwise hard-aborted from
    /// the modal). Always emits abort — the adapter is responsible for also
    /// firing its partial-emit safety net when the state indicates a partial
    /// completion attempt.
    /// </summary>
    public AssemblyCommand OnOperatorCancelled()
    {
        // Caller is responsible for emitting CancelScanEvent with
        // ShouldPartialTimer=false BEFORE invoking this — the assembly being
        // reset here would otherwise see State=Idle and AbortScan would no-op,
        // defeating the partial-emit safety net.
        RaiseInstruction(ScanInstructionKind.None, string.Empty);
        // Reset runs before returning AbortScan, so any partial-emit decision must read State
        // before this call. After it, State is always Idle.
        Reset();
        return new AssemblyCommand(AssemblyAction.AbortScan);
    }

    /// <summary>
    /// Signal handler for the ScanWaitCancel route and similar OS/popup cancel
    /// paths. This is intentionally distinct from
    /// <see cref="OnOperatorCancelled"/>: receipt of the cancel signal commits
    /// any pending flip-over session first, then performs the abort cleanup.
    /// </summary>
    public AssemblyCommand OnWaitCancelled()
    {
        // Evidence is read before anything is reset, because Reset drops the accumulator and the
        // check would always be false afterwards.
        bool hadEvidence = _accumulator != null
            && (_accumulator.HasMachineReadableEvidence || _accumulator.HasAnyImage);

        RaiseInstruction(ScanInstructionKind.None, string.Empty);
        // Evidence alone is not enough. A commit happens only while waiting for the flip, so a
        // cancel during an open pass aborts even if data was collected.
        if (hadEvidence && State == NorvevoAssemblyState.AwaitingSecondPass)
        {
            return EmitAndReset();
        }

        Reset();
        return new AssemblyCommand(AssemblyAction.AbortScan);
    }

    // ----- Accumulator pass-throughs -----
    //
    // Each method auto-creates the accumulator if this is the first signal of a
    // session. The auto-create path is normal — the driver may publish
    // RAWBARCODEDATA before WatchDocumentChanged fires, and that's fine: we
    // know a scan is in-flight because the driver got as far as image capture.

    public void OnRawBarcodeData(string text) => EnsureAccumulator().SetRawBarcodeData(text);
    public void OnRawMrzData(string text) => EnsureAccumulator().SetRawMrzData(text);
    public void OnVendorAamva(ExtractedBarcodeData parsed) => EnsureAccumulator().SetVendorParsedBarcode(parsed);
    public void OnVendorMrz(VendorMrzFields parsed) => EnsureAccumulator().SetVendorParsedMrz(parsed);
    public void OnVendorSecuritySignals(VendorSecuritySignals signals) => EnsureAccumulator().SetVendorSecuritySignals(signals);
    public void OnVendorPhotoImage(byte[] bytes) => EnsureAccumulator().SetPhotoImage(bytes);
    public void OnVendorBarcodeCropImage(byte[] bytes) => EnsureAccumulator().SetBarcodeCropImage(bytes);

    /// <summary>True once a vendor-supplied AAMVA PDF-417 parse has been recorded.</summary>
    public bool HasVendorAamva => _accumulator is not null && _accumulator.HasVendorAamva;

    /// <summary>
    /// Capture-time image source — the pass is read from the state machine
    /// (CurrentPass) rather than passed by the caller, so the driver doesn't have
    /// to track pass-state and pass-state stays a single source of truth.
    /// </summary>
    public void OnFrontSlotImage(ScanChannel channel, byte[] bytes)
        => EnsureAccumulator().SetFrontSlotImage(channel, CurrentPass, bytes);

    /// <summary>Rear is single-pass only — there is no rear on a passport booklet.</summary>
    public void OnRearSlotImage(ScanChannel channel, byte[] bytes)
        => EnsureAccumulator().SetRearSlotImage(channel, bytes);

    private ScanAccumulator EnsureAccumulator()
    {
        if (_accumulator is null)
        {
            // Any data callback arriving while Idle silently opens a session in FirstPassOpen. The
            // next on-window then takes the FirstPassOpen no-op branch rather than starting a
            // fresh accumulator.
            _accumulator = new ScanAccumulator(ScannerFamily.Norvevo, _normalizer);
            // Entering via image callback (rather than WatchDocumentChanged which
            // would have explicitly opened the front pass) — this is the first
            // observable scanner activity, so treat it as the start of pass 1.
            CurrentPass = ScanPass.FirstPass;
            State = NorvevoAssemblyState.FirstPassOpen;
        }
        return _accumulator;
    }

    // ----- Internal helpers -----

    private bool IsPassportBooklet => _accumulator is not null && _accumulator.IsPassportBookletEvidence;

    /// <summary>
    /// Booklet MRZ is counted separately. Only MRZ from a card selects the card flip message and
    /// the regular window.
    /// </summary>
    private bool HasMrzCard => _accumulator is not null
        && _accumulator.HasMrzOnlyEvidence
        && !_accumulator.IsPassportBookletEvidence;

    private bool HasBarcode => _accumulator is not null && _accumulator.HasBarcodeEvidence;

    private AssemblyCommand EmitAndReset()
    {
        if (_accumulator is null)
        {
            // There is no accumulator to build from, so an abort is returned instead of an empty
            // session. State is still forced back to Idle.
            Reset();
            return new AssemblyCommand(AssemblyAction.AbortScan);
        }

        // Resolve orientation. The vendor SDK already deskews, so native skew is
        // known; the Norvevo family doesn't do landscape flip detection.
        var families = new ScannerOrientationSignals(ScannerFamily.Norvevo, SdkSaysUpright: true);
        var transform = _orientationDetector.Resolve(families);

        var bundle = _accumulator.Build(transform);
        // Reset runs only after Build, since Build needs the accumulator that Reset discards.
        Reset();
        return new AssemblyCommand(AssemblyAction.EmitSession, bundle);
    }

    private void RaiseInstruction(ScanInstructionKind kind, string text)
    {
        try
        {
            // Instruction updates are best-effort. A subscriber exception is logged and swallowed
            // so that a UI failure cannot stop an emit or abort that follows in the same call.
            _events?.OnScanInstructionChanged(kind, text);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Norvevo: ScanInstructionChanged subscriber threw");
        }
    }
}
