using System;
using System.Collections.Generic;
using QuaroTro.Bridge.Edge.Core.Imaging;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Belmeza's two-pass flip loop over the shared <see cref="ScanAccumulator"/>.
/// Decides when a captured session is emitted and raises the operator-facing
/// flip and lift-and-replace prompts.
///
/// State machine:
/// <code>
///   Idle --[FeedPass1, booklet without barcode]--&gt; emit --&gt; Idle
///   Idle --[FeedPass1]--&gt; AwaitingFlip
///     AwaitingFlip --[OnPairingTimerExpired]--&gt; emit pass 1 only --&gt; Idle
///     AwaitingFlip --[OnOperatorConfirmedSingleSided]--&gt; emit pass 1 only --&gt; Idle
///     AwaitingFlip --[FeedPass2]--&gt; Pass2Complete --&gt; emit --&gt; Idle
///   any state --[OnOperatorCancelled]--&gt; Idle + AbortScan
/// </code>
///
/// The flip decision depends only on booklet and barcode evidence, not on the
/// VIS channel.
///
/// Thread-safety: every public method takes the instance lock.
/// </summary>
internal sealed class BelmezaDocumentAssembly
{
    private readonly IImageNormalizer _normalizer;
    private readonly PipelineEvents? _events;
    private readonly TimeSpan _pairingWindow;
    private readonly ILogger _logger;

    private ScanAccumulator? _accumulator;
    private BelmezaAssemblyState _state;
    private bool _flipAnnounced;
    private bool _escalationAnnounced;

    // Single lock covering all state and accumulator mutations.
    private readonly object _gate = new();

    /// <summary>
    /// Constructs the assembler. <paramref name="events"/> may be null, in
    /// which case no operator prompts are raised.
    /// </summary>
    public BelmezaDocumentAssembly(
        IImageNormalizer normalizer,
        PipelineEvents? events,
        TimeSpan pairingWindow,
        ILogger logger)
    {
        _normalizer = normalizer ?? throw new ArgumentNullException(nameof(normalizer));
        // When events is null, RaiseInstruction does nothing, and state handling is otherwise the
        // same.
        _events = events;
        _pairingWindow = pairingWindow;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Snapshot of current state (for diagnostics).</summary>
    public BelmezaAssemblyState State
    {
        // The value is read under the lock, but it can change as soon as the lock is released.
        get { lock (_gate) return _state; }
    }

    /// <summary>Pairing-window duration configured at construction.</summary>
    public TimeSpan PairingWindow => _pairingWindow;

    /// <summary>
    /// Called by the provider when pass 1 captures complete. Returns the
    /// command for what to do next.
    /// </summary>
    public AssemblyCommand FeedPass1(
        IReadOnlyList<BelmezaScanResult> imagePaths,
        string? rawMrz = null,
        string? rawBarcode = null)
    {
        lock (_gate)
        {
            // Each pass 1 starts a fresh accumulator, so any earlier unfinished session is dropped
            // rather than merged. The announce flags are not cleared here; only Reset clears them.
            _accumulator = new ScanAccumulator(ScannerFamily.Belmeza, _normalizer);

            // Bucket the scanner's images by channel so the accumulator's
            // slots pick the right bitmaps.
            foreach (var img in imagePaths)
            {
                RouteImage(img.Channel, ScanPass.FirstPass, img.Bytes);
            }

            // Pre-resolved textual data.
            if (!string.IsNullOrEmpty(rawBarcode))
                _accumulator.SetRawBarcodeData(rawBarcode);
            // Barcode text is stored before MRZ. Both are stored only when not null or empty, so
            // an empty string never replaces data from an earlier pass.
            if (!string.IsNullOrEmpty(rawMrz))
                _accumulator.SetRawMrzData(rawMrz);

            // Booklet evidence doesn't need a flip — booklets have no back
            // side. Emit immediately. Barcode evidence takes precedence over
            // booklet inference: when a barcode landed, this is a card and we
            // wait for the other side before emitting.
            if (_accumulator.IsPassportBookletEvidence && !_accumulator.HasBarcodeEvidence)
            {
                _logger.LogInformation(
                    "Belmeza pass 1: passport booklet — emitting without flip");
                return EmitAndReset();
            }

            // The state is set only after the booklet check. That way a booklet emit leaves the
            // assembler Idle, and EmitAndReset has already reset it.
            _state = BelmezaAssemblyState.AwaitingFlip;

            // Wait for the flip; the pairing timer bounds how long.
            return new AssemblyCommand(
                AssemblyAction.ArmPairingTimer,
                EmittedSession: null,
                PairingWindowOverride: _pairingWindow);
        }
    }

    /// <summary>
    /// Raises the operator-facing flip prompt. Only acts while awaiting the
    /// flip, and only once per session.
    /// </summary>
    public void AnnounceFlipRequired()
    {
        lock (_gate)
        {
            // Both prompts depend on AwaitingFlip. A prompt that arrives after an emit, a cancel
            // or pass 2 does nothing. The flag keeps repeated calls to a single prompt per
            // session.
            if (_state != BelmezaAssemblyState.AwaitingFlip || _flipAnnounced)
            {
                return;
            }

            _flipAnnounced = true;

            // Customise the prompt by what we already captured so the operator
            // sees that something was recognized.
            var prompt = _accumulator?.HasBarcodeEvidence == true
                ? "Barcode scanned — turn the ID over for the photo side."
                : _accumulator?.HasMrzOnlyEvidence == true
                    ? "MRZ scanned — turn the card over for the photo side."
                    : "Turn the ID over to scan the other side.";

            RaiseInstruction(ScanInstructionKind.FlipDocument, prompt);
        }
    }

    /// <summary>
    /// Raises an escalated prompt asking the operator to physically lift and
    /// replace the document. Only acts while awaiting the flip. Single-shot
    /// per session.
    /// </summary>
    public void AnnounceLiftAndReplace()
    {
        lock (_gate)
        {
            if (_state != BelmezaAssemblyState.AwaitingFlip || _escalationAnnounced)
            {
                return;
            }

            _escalationAnnounced = true;
            _logger.LogInformation(
                "Belmeza: no lift seen since the flip prompt; asking for the ID to be lifted and replaced");

            // Reuse the FlipDocument kind — same dialog UX. The text explicitly
            // escalates from the generic "flip" to "lift and place fresh".
            RaiseInstruction(ScanInstructionKind.FlipDocument,
                "Lift the ID off the scanner and place it back down.");
        }
    }

    /// <summary>Called by the provider after the operator flipped the card and pass 2 captured.</summary>
    public AssemblyCommand FeedPass2(
        IReadOnlyList<BelmezaScanResult> imagePaths,
        string? rawMrz = null,
        string? rawBarcode = null)
    {
        lock (_gate)
        {
            // A pass 2 with no pass 1 pending, such as one after a timer expiry or a cancel,
            // aborts and resets. It does not start a new session from the second side alone.
            if (_accumulator is null || _state != BelmezaAssemblyState.AwaitingFlip)
            {
                _logger.LogWarning("Belmeza FeedPass2 called in unexpected state {State}; aborting", _state);
                Reset();
                return new AssemblyCommand(AssemblyAction.AbortScan, null, null);
            }

            foreach (var img in imagePaths)
            {
                RouteImage(img.Channel, ScanPass.SecondPass, img.Bytes);
            }

            if (!string.IsNullOrEmpty(rawBarcode))
                _accumulator.SetRawBarcodeData(rawBarcode);
            // Pass 2 text is added to the pass 1 accumulator without clearing it first. Pass 1
            // data stays unless these setters replace it.
            if (!string.IsNullOrEmpty(rawMrz))
                _accumulator.SetRawMrzData(rawMrz);

            _state = BelmezaAssemblyState.Pass2Complete;
            // The open flip prompt is cleared before emitting so the dialog does not stay up after
            // the session closes. The same applies on expiry, single-sided confirm, cancel and
            // wait-cancel.
            RaiseInstruction(ScanInstructionKind.None, string.Empty);
            return EmitAndReset();
        }
    }

    /// <summary>Pairing timer wakeup.</summary>
    public AssemblyCommand OnPairingTimerExpired()
    {
        lock (_gate)
        {
            // A timer armed for a session that has already been emitted or cancelled can still
            // fire. Returning None here keeps that stale wakeup from emitting or aborting the next
            // session.
            if (_state != BelmezaAssemblyState.AwaitingFlip)
            {
                _logger.LogTrace("Belmeza: pairing timer fired in state {State}; ignoring", _state);
                return new AssemblyCommand(AssemblyAction.None, null, null);
            }

            _logger.LogInformation("Belmeza: flip pairing timer expired — emitting pass-1-only session");
            RaiseInstruction(ScanInstructionKind.None, string.Empty);
            return EmitAndReset();
        }
    }

    /// <summary>Operator confirmed single-sided via the dialog "Continue" path.</summary>
    public AssemblyCommand OnOperatorConfirmedSingleSided()
    {
        lock (_gate)
        {
            if (_state != BelmezaAssemblyState.AwaitingFlip)
            {
                return new AssemblyCommand(AssemblyAction.None, null, null);
            }

            _logger.LogInformation("Belmeza: operator confirmed single-sided — emitting pass-1-only session");
            RaiseInstruction(ScanInstructionKind.None, string.Empty);
            return EmitAndReset();
        }
    }

    /// <summary>Operator cancelled the scan at any phase.</summary>
    public AssemblyCommand OnOperatorCancelled()
    {
        lock (_gate)
        {
            _logger.LogInformation("Belmeza: operator cancelled scan");
            RaiseInstruction(ScanInstructionKind.None, string.Empty);
            // Cancel resets from any state, including Idle, and always returns AbortScan.
            Reset();
            return new AssemblyCommand(AssemblyAction.AbortScan, null, null);
        }
    }

    /// <summary>
    /// Called when a wait is cancelled. While awaiting the flip, emits with
    /// what we have if any machine-readable evidence or image landed;
    /// otherwise aborts.
    /// </summary>
    public AssemblyCommand OnWaitCancelled()
    {
        lock (_gate)
        {
            // Evidence is read before any Reset, because Reset nulls the accumulator and would
            // make this always false. A lone image with no text still counts.
            var hadEvidence = _accumulator is not null
                && (_accumulator.HasMachineReadableEvidence || _accumulator.HasAnyImage);
            RaiseInstruction(ScanInstructionKind.None, string.Empty);

            // If evidence exists but the state is Idle or Pass2Complete, the session aborts. Only
            // a pending flip wait can turn into a partial emit.
            if (hadEvidence && _state == BelmezaAssemblyState.AwaitingFlip)
            {
                return EmitAndReset();
            }

            Reset();
            return new AssemblyCommand(AssemblyAction.AbortScan, null, null);
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _accumulator = null;
            _flipAnnounced = false;
            _escalationAnnounced = false;
            _state = BelmezaAssemblyState.Idle;
        }
    }

    /// <summary>
    /// Translates a <see cref="BelmezaChannel"/> to the accumulator's
    /// <see cref="ScanChannel"/> plus <see cref="ScanPass"/>.
    /// Front and back of the same channel land in the same slot —
    /// last-write-wins. Unknown channels are ignored.
    /// </summary>
    private void RouteImage(BelmezaChannel channel, ScanPass pass, byte[] bytes)
    {
        if (_accumulator is null)
        {
            return;
        }

        // Front and back variants collapse to one channel, so the physical side is not kept. Any
        // other channel value maps to null and its image is dropped.
        ScanChannel? accChannel = channel switch
        {
            BelmezaChannel.VisFront or BelmezaChannel.VisBack => ScanChannel.Vis,
            BelmezaChannel.IrFront or BelmezaChannel.IrBack => ScanChannel.Ir,
            BelmezaChannel.UvFront or BelmezaChannel.UvBack => ScanChannel.Uv,
            _ => null,
        };
        if (accChannel is null)
        {
            return;
        }

        // Pass 1 and pass 2 go to the same front slot for a channel and are told apart only by the
        // pass argument. Within one pass, a later image for the same channel overwrites an earlier
        // one.
        _accumulator.SetFrontSlotImage(accChannel.Value, pass, bytes);
    }

    private AssemblyCommand EmitAndReset()
    {
        // Returns AbortScan with a null session, so callers only see a null session together with
        // an abort.
        if (_accumulator is null)
        {
            // Shouldn't happen (state machine guards), but never return a null session.
            Reset();
            return new AssemblyCommand(AssemblyAction.AbortScan, null, null);
        }

        // Belmeza doesn't apply a vendor-side rotation.
        var session = _accumulator.Build(System.Drawing.RotateFlipType.RotateNoneFlipNone, swapFrontBack: false);
        // Build runs before Reset because Reset discards the accumulator the session is built
        // from.
        Reset();
        return new AssemblyCommand(AssemblyAction.EmitSession, session, null);
    }

    private void RaiseInstruction(ScanInstructionKind kind, string text)
    {
        // A throwing subscriber is logged and swallowed. This lets the state change and the
        // returned command complete while the lock is still held.
        try
        {
            _events?.OnScanInstructionChanged(kind, text, isAdvisory: false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Belmeza: ScanInstructionChanged subscriber threw");
        }
    }
}

/// <summary>
/// One Belmeza scanner-emitted image paired with its source channel.
/// </summary>
internal readonly record struct BelmezaScanResult(BelmezaChannel Channel, byte[] Bytes);
