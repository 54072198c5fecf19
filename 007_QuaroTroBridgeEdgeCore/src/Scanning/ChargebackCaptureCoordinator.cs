using QuaroTro.Bridge.Edge.Core.Webcam;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Orchestrates an interactive chargeback capture: the sales rep arms the
/// coordinator, the customer feeds their ID (VIS images buffered in memory),
/// then feeds their payment card. Both feeds and a webcam snapshot are
/// persisted as a single chargeback record via
/// <see cref="ChargebackService.RecordChargebackWithImagesAsync"/> once the
/// card feed returns.
/// </summary>
public sealed class ChargebackCaptureCoordinator : IChargebackCaptureCoordinator
{
    private readonly ChargebackService _store;
    private readonly IWebcamService _webcam;
    private readonly ILogger<ChargebackCaptureCoordinator> _logger;

    // Only one armed capture is allowed at a time: this object holds the only
    // mutable state. Lock on _lock to transition the state machine.
    private readonly object _lock = new();
    private CaptureState _state = CaptureState.Idle;
    private IChargebackCaptureUi? _ui;
    private string? _sessionId;
    private byte[]? _idFront;
    private byte[]? _idBack;

    private const string StaffName = "Kiosk";

    public ChargebackCaptureCoordinator(ChargebackService store, IWebcamService webcam,
        ILogger<ChargebackCaptureCoordinator> logger)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _webcam = webcam ?? throw new ArgumentNullException(nameof(webcam));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public bool IsArmed
    {
        get { lock (_lock) return _state != CaptureState.Idle; }
    }

    public void Arm(IChargebackCaptureUi ui)
    {
        ArgumentNullException.ThrowIfNull(ui);

        lock (_lock)
        {
            if (_state != CaptureState.Idle)
            {
                _logger.LogWarning(
                    "Chargeback Arm ignored - capture already armed at state {State}", _state);
                return;
            }

            _ui = ui;
            // The session id comes from local time to the millisecond, so two arms within the same
            // millisecond would share an id.
            _sessionId = $"CB-{DateTime.Now:yyyyMMddHHmmssfff}";
            _idFront = null;
            _idBack = null;
            _state = CaptureState.WaitingForId;

            _logger.LogInformation("Chargeback capture armed - awaiting ID feed (session {Session})", _sessionId);
        }
    }

    public async Task<bool> HandleCaptureAsync(CapturedSession captured, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(captured);

        string sessionId;
        byte[]? idFront, idBack, cardFront, cardBack;
        IChargebackCaptureUi? ui;

        // State is read and advanced under the lock, but the webcam grab and persist run outside
        // it; the Processing state is what keeps a second card feed from starting another persist
        // meanwhile.
        lock (_lock)
        {
            switch (_state)
            {
                // Returning false tells the caller the feed was not consumed by a chargeback
                // capture, so it can handle it normally.
                case CaptureState.Idle:
                    return false;

                case CaptureState.WaitingForId:
                    // Pass 1: we have the ID. Buffer it and wait for the card.
                    _idFront = captured.VisFrontImage;
                    _idBack = captured.VisBackImage;
                    _state = CaptureState.WaitingForCard;
                    ui = _ui;
                    _logger.LogInformation(
                        "Chargeback pass 1 received - ID images buffered");
                    SafeUi(() => ui?.ReportIdCaptured());
                    // The ID pass reports true because the feed was consumed, even though nothing
                    // is persisted yet.
                    return true;

                case CaptureState.WaitingForCard:
                    // Pass 2: we have the card. Grab everything and persist.
                    idFront = _idFront;
                    idBack = _idBack;
                    cardFront = captured.VisFrontImage;
                    cardBack = captured.VisBackImage;
                    ui = _ui;
                    // Non-null here because Arm always sets the session id before leaving Idle.
                    sessionId = _sessionId!;
                    _state = CaptureState.Processing;
                    _logger.LogInformation(
                        "Chargeback pass 2 received - persisting documentation");
                    break;

                case CaptureState.Processing:
                default:
                    // A feed came in while we were still persisting. Ignore it
                    // so we do not double-record the same sale.
                    _logger.LogWarning(
                        "Chargeback capture received during Processing - ignored");
                    // Returns true so the caller still treats the stray feed as consumed and does
                    // not process it elsewhere.
                    return true;
            }
        }

        // Progress surface between reading the card and the post-persist
        // Completed/Failed report.
        SafeUi(() => ui?.ReportProcessing());

        try
        {
            // Webcam snapshot is best-effort: if the camera is missing, fall
            // back to storing the other four slots without the webcam cell set.
            byte[]? webcam = GrabWebcamJpeg();

            var images = new ChargebackImageSet(
                IdFront: idFront,
                IdBack: idBack,
                CardFront: cardFront,
                CardBack: cardBack,
                Webcam: webcam);

            // With the webcam optional, all five slots can be empty; no record is written in that
            // case, and the finally block still disarms.
            if (!images.HasAny)
            {
                _logger.LogWarning(
                    "Chargeback capture produced no images - nothing to persist");
                SafeUi(() => ui?.ReportFailed("No images were captured. Please try again."));
                return true;
            }

            await _store
                .RecordChargebackWithImagesAsync(
                    sessionId: sessionId,
                    idNumber: null,
                    name: null,
                    reason: "Chargeback documentation",
                    staffName: StaffName,
                    images: images,
                    ct: ct)
                .ConfigureAwait(false);

            _logger.LogInformation(
                "Chargeback documentation persisted (session {Session})", sessionId);
            SafeUi(() => ui?.ReportCompleted());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Chargeback documentation persist failed");
            SafeUi(() => ui?.ReportFailed("Chargeback capture encountered an error. Check logs."));
        }
        finally
        {
            // Every path past the lock, including the no-images return and exceptions, returns the
            // coordinator to Idle so the next Arm is accepted.
            Disarm();
        }

        return true;
    }

    public void Cancel(string reason = "cancelled")
    {
        lock (_lock)
        {
            if (_state == CaptureState.Idle)
            {
                return;
            }

            // Cancel cannot interrupt Processing; the persist path resets state itself when it
            // finishes.
            if (_state == CaptureState.Processing)
            {
                _logger.LogWarning(
                    "Chargeback Cancel ({Reason}) ignored - persist in progress", reason);
                return;
            }

            _logger.LogInformation("Chargeback capture {Reason} at state {State}", reason, _state);
            ResetLocked();
        }
    }

    private void Disarm()
    {
        lock (_lock)
        {
            ResetLocked();
        }
    }

    /// <summary>
    /// Caller must hold the lock; clearing the buffered ID images here keeps them from leaking into
    /// the next session.
    /// </summary>
    private void ResetLocked()
    {
        _state = CaptureState.Idle;
        _ui = null;
        _sessionId = null;
        _idFront = null;
        _idBack = null;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private byte[]? GrabWebcamJpeg()
    {
        try
        {
            using var bitmap = _webcam.GrabLatestFrame();
            if (bitmap is null)
            {
                _logger.LogWarning(
                    "Chargeback webcam: no frame available - persisting without webcam cell");
                return null;
            }

            // Quality 90 on a 0 to 100 scale; the bitmap is disposed after encoding by the using
            // declaration.
            return ImageConversion.BitmapToJpegBytes(bitmap, 90L);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Chargeback webcam capture failed - persisting without webcam cell");
            return null;
        }
    }

    /// <summary>
    /// UI callbacks are isolated so a throwing UI never aborts a state transition or the persist.
    /// </summary>
    private void SafeUi(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Chargeback UI callback threw");
        }
    }

    private enum CaptureState
    {
        Idle = 0,
        WaitingForId = 1,
        WaitingForCard = 2,
        Processing = 3,
    }
}
