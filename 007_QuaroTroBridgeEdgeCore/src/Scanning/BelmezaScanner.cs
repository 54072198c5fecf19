using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Imaging;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Production adapter over <see cref="IBelmezaCaptureEngine"/> for the
/// <see cref="ScannerFamily.Belmeza"/> family. <see cref="WaitForScanAsync"/> runs a
/// VIS+IR capture for the first side, optionally waits within the pairing window for
/// the flipped side, crops both channels to the document when enabled, and returns a
/// <see cref="CapturedSession"/> assembled by <see cref="BelmezaDocumentAssembly"/>.
/// </summary>
public sealed class BelmezaScanner : IScanner, IDisposable
{
    private readonly IBelmezaCaptureEngine _engine;
    private readonly IScannerUsbPresenceMonitor _usbMonitor;
    private readonly BelmezaOptions _options;
    private readonly ScannerOptions _scannerOptions;
    private readonly ILogger<BelmezaScanner> _logger;
    private readonly PipelineEvents? _pipelineEvents;
    private readonly BelmezaDocumentAssembly _assembly;
    private readonly IDocumentBoundaryDetector? _documentBoundary;
    private readonly DocumentBoundaryOptions _cropOptions;

    private readonly object _stateLock = new();
    private readonly SemaphoreSlim _scanGate = new(1, 1);

    private bool _initialized;
    private bool _disposed;
    private bool _usbPresent;
    private DateTime? _lastSuccessfulScanUtc;
    private BelmezaLicenseStatus _licenseStatus;
    private int _idleOutcomeCount;

    // Operator gesture state. Set by the OperatorGestured handler, consumed
    // by the scan loop after the pairing wait. Cancelling the CancellationTokenSource
    // lets a gesture end the post-Pass-1 wait early.
    private ScanOperatorGesture? _pendingGesture;
    private CancellationTokenSource? _gestureCts;

    // Backing delegates for ScanStarted / ScanAbandoned.
    private EventHandler? _scanStarted;
    private EventHandler? _scanAbandoned;

    public ScannerFamily Family => ScannerFamily.Belmeza;
    public bool CountsTowardConnectivityHealth => true;

    public string DisplayName => $"Belmeza SecureScan ({_options.DeviceName})";

    public bool IsConnected
    {
        get
        {
            lock (_stateLock) return _initialized && _usbPresent;
        }
    }

    public DateTime? LastSuccessfulScanUtc
    {
        get
        {
            lock (_stateLock) return _lastSuccessfulScanUtc;
        }
    }

    /// <summary>
    /// Live licence status for the GUI's expiry banner. Set when the engine
    /// initialises and refreshed on each successful capture.
    /// </summary>
    public BelmezaLicenseStatus LicenseStatus
    {
        get
        {
            lock (_stateLock) return _licenseStatus;
        }
    }

    public event EventHandler<ScannerStatusChangedEventArgs>? StatusChanged;

    /// <summary>
    /// Raised when the wait for the flipped side of a document begins.
    /// </summary>
    public event EventHandler? ScanStarted
    {
        add => _scanStarted += value;
        remove => _scanStarted -= value;
    }

    /// <summary>
    /// A WaitForScanAsync ended without emitting a session.
    /// </summary>
    public event EventHandler? ScanAbandoned
    {
        add => _scanAbandoned += value;
        remove => _scanAbandoned -= value;
    }

    public BelmezaScanner(
        IOptions<BelmezaOptions> options,
        IOptions<ScannerOptions> scannerOptions,
        IScannerUsbPresenceMonitor usbMonitor,
        IImageNormalizer normalizer,
        IDocumentBoundaryDetector? documentBoundary,
        ILogger<BelmezaScanner> logger,
        PipelineEvents? pipelineEvents = null)
        : this(
            new OutOfProcessAviScanCaptureEngine(
                logger: logger,
                aviScanDirectory: options.Value.AviScanDirectory,
                autoScan: options.Value.AutoScan,
                paperPollIntervalMs: options.Value.PaperPollIntervalMs,
                requireClearFirst: options.Value.RequireClearPlatenBetweenScans,
                beepOnCapture: options.Value.BeepOnCapture,
                maxConsecutiveWorkerFaults: options.Value.MaxConsecutiveWorkerFaults,
                workerFaultCooldownSeconds: options.Value.WorkerFaultCooldownSeconds),
            options,
            scannerOptions,
            usbMonitor,
            normalizer: normalizer,
            logger: logger,
            pipelineEvents: pipelineEvents,
            documentBoundary: documentBoundary)
    {
    }

    /// <summary>
    /// Test-visible constructor — accepts an <see cref="IBelmezaCaptureEngine"/>
    /// directly so unit tests can swap in a fake without going through DI wiring.
    /// </summary>
    internal BelmezaScanner(
        IBelmezaCaptureEngine engine,
        IOptions<BelmezaOptions> options,
        IOptions<ScannerOptions> scannerOptions,
        IScannerUsbPresenceMonitor usbMonitor,
        IImageNormalizer normalizer,
        ILogger<BelmezaScanner> logger,
        PipelineEvents? pipelineEvents = null,
        IDocumentBoundaryDetector? documentBoundary = null)
    {
        _engine = engine;
        _usbMonitor = usbMonitor;
        _options = options.Value;
        _scannerOptions = scannerOptions.Value;
        _logger = logger;
        _pipelineEvents = pipelineEvents;
        _documentBoundary = documentBoundary;
        _cropOptions = new DocumentBoundaryOptions(
            _options.CropAspectRatios,
            _options.CropAspectTolerance,
            _options.CropMinAreaFraction,
            _options.CropMaxAreaFraction,
            _options.CropMarginPercent,
            _options.CropMinRectangularity);

        _usbPresent = _usbMonitor.IsBelmezaPresent;
        _usbMonitor.PresenceChanged += OnUsbPresenceChanged;

        // The pairing window is never shorter than five seconds; a configured 0 or 3 becomes 5,
        // while 12 stays 12.
        var pairingWindow = TimeSpan.FromSeconds(Math.Max(5, _scannerOptions.BelmezaPairingWindowSeconds));
        _assembly = new BelmezaDocumentAssembly(normalizer, pipelineEvents, pairingWindow, logger);

        if (pipelineEvents is not null)
        {
            pipelineEvents.OperatorGestured += OnOperatorGesture;
        }
    }

    /// <summary>
    /// Lock-free fast path after the first success; two callers racing past it can both run the
    /// broker purge and Initialize, since only the flag set is locked.
    /// </summary>
    private bool TryEnsureInitialized()
    {
        lock (_stateLock)
        {
            if (_initialized) return true;
        }
        try
        {
            // Disable the broker autostart keys before the engine initialises.
            BelmezaBrokerPurge.SuppressLdSetupBrokerAutostart(_logger);

            // Sweep any LdSetupBroker.exe still running from a previous
            // session before the engine is initialised.
            BelmezaBrokerPurge.TerminateAllBrokersOnMachine(_logger);

            // A failed Initialize leaves _initialized false, so the next scan retries the whole
            // sequence, broker purge included.
            if (!_engine.Initialize())
            {
                lock (_stateLock) _licenseStatus = BelmezaLicenseStatus.Unknown;
                RaiseStatus("Belmeza AviScan init failed");
                return false;
            }
            lock (_stateLock)
            {
                _initialized = true;
                _licenseStatus = BelmezaLicenseStatus.Healthy;
            }
            RaiseStatus("Belmeza AviScan ready");
            _logger.LogInformation(
                "Belmeza scanner initialised (device={DeviceName}, runtime={Runtime})",
                _options.DeviceName,
                _engine.RuntimeDirectory is null ? "<null>" : System.IO.Path.GetFileName(_engine.RuntimeDirectory));
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Belmeza TryEnsureInitialized failed");
            return false;
        }
    }

    public Task<CapturedSession?> WaitForScanAsync(CancellationToken ct)
    {
        // CancellationToken.None keeps Task.Run from skipping the body, so WaitForScanCore always
        // runs its own cancellation checks and still releases the gate and resets the assembly.
        return Task.Run(() => WaitForScanCore(ct).Session, CancellationToken.None);
    }

    /// <summary>
    /// Status-aware variant. Distinguishes a clean "no scan happened" wait-end
    /// (<see cref="ScanWaitOutcome.Idle"/>) from genuine failures
    /// (<see cref="ScanWaitOutcome.Failed"/>). The coordinator uses this split to
    /// drive the per-scanner retry/cooldown state machine.
    /// </summary>
    public Task<ScanWaitOutcome> WaitForScanWithStatusAsync(CancellationToken ct)
    {
        return Task.Run(() =>
        {
            var result = WaitForScanCore(ct);
            return result.Status switch
            {
                ScanWaitStatus.Captured => ScanWaitOutcome.Capture(result.Session!),
                ScanWaitStatus.Idle => ScanWaitOutcome.Idle,
                _ => ScanWaitOutcome.Failed,
            };
        }, CancellationToken.None);
    }

    /// <summary>
    /// Gate order matters: disposal, initialisation and cancellation are checked before taking
    /// _scanGate, so those early returns never need a Release.
    /// </summary>
    private (CapturedSession? Session, ScanWaitStatus Status) WaitForScanCore(CancellationToken ct)
    {
        if (_disposed) return (null, ScanWaitStatus.Failed);
        if (!TryEnsureInitialized()) return (null, ScanWaitStatus.Failed);
        if (ct.IsCancellationRequested) return (null, ScanWaitStatus.Failed);

        // One WaitForScanAsync at a time.
        if (!_scanGate.Wait(0, ct))
        {
            _logger.LogDebug("Belmeza scan gate busy; another wait already in flight");
            return (null, ScanWaitStatus.Failed);
        }

        try
        {
            // Pass 1 capture.
            var pass1 = RunCapture(ct);
            if (pass1.Status != ScanWaitStatus.Captured)
            {
                return (null, pass1.Status);
            }

            var pass1Results = ToScanResults(pass1.Vis, pass1.Ir);
            var cmd = _assembly.FeedPass1(pass1Results);

            if (cmd.Action == AssemblyAction.EmitSession)
            {
                // Single-sided finish — no pairing.
                return FinaliseCapture(cmd.EmittedSession!);
            }

            if (cmd.Action != AssemblyAction.ArmPairingTimer)
            {
                _logger.LogWarning("Belmeza: unexpected assembly action {Action} after pass 1", cmd.Action);
                return (null, ScanWaitStatus.Failed);
            }

            // An override from the assembly replaces the configured window for this document only.
            var pairingWindow = cmd.PairingWindowOverride ?? _assembly.PairingWindow;

            using var windowCts = new CancellationTokenSource(pairingWindow);
            using var gestureCts = new CancellationTokenSource();

            // Publishing gestureCts under the lock lets OnOperatorGesture and CancelPendingWait
            // end the pairing wait; clearing _pendingGesture first drops a gesture left over from
            // an earlier scan.
            lock (_stateLock)
            {
                _pendingGesture = null;
                _gestureCts = gestureCts;
            }

            try { _scanStarted?.Invoke(this, EventArgs.Empty); }
            catch (Exception ex) { _logger.LogWarning(ex, "Belmeza ScanStarted subscriber threw"); }

            // Pass 2 is the flipped side of the same sheet. Once the capture arms the
            // operator is asked to flip; if nothing arrives within the escalation delay
            // they are asked to lift and replace the sheet.
            using var escalation = new Timer(_ => _assembly.AnnounceLiftAndReplace(), null, Timeout.Infinite, Timeout.Infinite);
            var escalationArmed = false;

            // Idle pass-2 results loop back into another capture until the window elapses, a
            // gesture arrives or the caller cancels; each capture is itself bounded by the scan
            // timeout.
            using var pass2Cts = CancellationTokenSource.CreateLinkedTokenSource(ct, windowCts.Token, gestureCts.Token);
            while (!windowCts.IsCancellationRequested && !gestureCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                var pass2 = RunCapture(pass2Cts.Token, BelmezaCaptureMode.FlippedDocument, () =>
                {
                    _assembly.AnnounceFlipRequired();
                    if (escalationArmed) return;
                    escalationArmed = true;
                    // Escalation delay is clamped to 1 to 30 seconds; a configured 500 ms becomes
                    // 1000, 60000 becomes 30000.
                    escalation.Change(Math.Clamp(_options.FlipEscalationMs, 1000, 30000), Timeout.Infinite);
                });

                if (pass2.Status == ScanWaitStatus.Captured)
                {
                    // Disarms the lift-and-replace prompt so it cannot fire after the second side
                    // has arrived.
                    escalation.Change(Timeout.Infinite, Timeout.Infinite);
                    var pass2Results = ToScanResults(pass2.Vis, pass2.Ir);
                    var pass2AssemblyCmd = _assembly.FeedPass2(pass2Results);

                    if (pass2AssemblyCmd.Action == AssemblyAction.EmitSession)
                    {
                        return FinaliseCapture(pass2AssemblyCmd.EmittedSession!);
                    }

                    // A captured second side that the assembly will not emit ends the scan as
                    // Failed, without raising ScanAbandoned.
                    return (null, ScanWaitStatus.Failed);
                }

                if (pass2.Status != ScanWaitStatus.Idle)
                {
                    _logger.LogWarning("Belmeza pass 2 capture failure; emitting pass-1-only session");
                    // A non-idle failure stops retrying; the loop exit falls through to the
                    // pairing-timer path, which decides whether the first side alone is emitted.
                    break;
                }
            }

            ScanOperatorGesture? effective;
            // Clearing _gestureCts here stops later gestures from cancelling a source about to be
            // disposed.
            lock (_stateLock)
            {
                effective = _pendingGesture;
                _gestureCts = null;
            }

            AssemblyCommand finalCmd;
            // Precedence: an explicit operator gesture wins over caller cancellation, which wins
            // over plain window expiry.
            if (effective == ScanOperatorGesture.Cancel)
            {
                finalCmd = _assembly.OnOperatorCancelled();
            }
            else if (effective == ScanOperatorGesture.ConfirmSingleSided)
            {
                finalCmd = _assembly.OnOperatorConfirmedSingleSided();
            }
            else if (ct.IsCancellationRequested)
            {
                finalCmd = _assembly.OnWaitCancelled();
            }
            else
            {
                finalCmd = _assembly.OnPairingTimerExpired();
            }

            if (finalCmd.Action == AssemblyAction.EmitSession && finalCmd.EmittedSession is not null)
            {
                return FinaliseCapture(finalCmd.EmittedSession);
            }

            try { _scanAbandoned?.Invoke(this, EventArgs.Empty); }
            catch (Exception ex) { _logger.LogWarning(ex, "Belmeza ScanAbandoned subscriber threw"); }
            return (null, ScanWaitStatus.Failed);
        }
        catch (OperationCanceledException)
        {
            return (null, ScanWaitStatus.Failed);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Belmeza synchronous scan threw unexpectedly");
            return (null, ScanWaitStatus.Failed);
        }
        finally
        {
            // Always runs, including on early returns after the gate was taken, so the next wait
            // starts with no gesture state and a fresh assembly.
            lock (_stateLock)
            {
                _gestureCts = null;
                _pendingGesture = null;
            }
            _assembly.Reset();
            _scanGate.Release();
        }
    }

    /// <summary>
    /// Run a single capture via the engine and return the wait status plus the raw
    /// VIS / IR channel bytes. Exceptions are translated into
    /// <see cref="ScanWaitStatus.Failed"/> so an engine glitch doesn't kill the
    /// IScanner method chain.
    /// </summary>
    private (ScanWaitStatus Status, byte[]? Vis, byte[]? Ir) RunCapture(
        CancellationToken ct,
        BelmezaCaptureMode mode = BelmezaCaptureMode.NewDocument,
        Action? onArmed = null)
    {
        if (ct.IsCancellationRequested)
            return (ScanWaitStatus.Failed, null, null);

        try
        {
            // Per-capture timeout clamped to 1 to 120 seconds; 0 becomes 1000 ms, 300000 becomes
            // 120000 ms.
            var timeout = TimeSpan.FromMilliseconds(Math.Clamp(_options.ScanTimeoutMs, 1000, 120000));
            var result = _engine.CaptureVisIr(timeout, ct, mode, onArmed);

            if (result.Status == BelmezaCaptureStatus.Timeout)
            {
                var idleCount = Interlocked.Increment(ref _idleOutcomeCount);
                // Logs the first idle outcome and then every hundredth (1, 100, 200, ...) to keep
                // polling loops from flooding the log.
                if (idleCount == 1 || idleCount % 100 == 0)
                {
                    _logger.LogInformation(
                        "Belmeza idle capture outcome observed {IdleCount} time(s)",
                        idleCount);
                }

                return (ScanWaitStatus.Idle, null, null);
            }

            // A capture without VIS bytes counts as a failure even when IR is present; IR alone is
            // allowed to be null.
            if (result.Status != BelmezaCaptureStatus.Captured || result.VisJpeg is null)
            {
                return (ScanWaitStatus.Failed, null, null);
            }

            // A successful capture restores Healthy licence status, undoing an Unknown set by a
            // failed init or reset.
            lock (_stateLock)
            {
                _licenseStatus = BelmezaLicenseStatus.Healthy;
            }

            // Notify the pipeline so the throughput counter doesn't
            // depend on the coordinator choosing the emit path.
            _pipelineEvents?.OnDocumentCaptured(Family);
            return (ScanWaitStatus.Captured, result.VisJpeg, result.IrJpeg);
        }
        catch (OperationCanceledException)
        {
            return (ScanWaitStatus.Failed, null, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Belmeza CaptureVisIr threw unexpectedly");
            return (ScanWaitStatus.Failed, null, null);
        }
    }

    private List<BelmezaScanResult> ToScanResults(byte[]? vis, byte[]? ir)
    {
        (vis, ir) = TrimToDocument(vis, ir);

        var results = new List<BelmezaScanResult>(2);
        // Empty channels are dropped, so the list holds zero, one or two results; VIS is always
        // added first.
        if (vis is { Length: > 0 })
        {
            results.Add(new BelmezaScanResult(BelmezaChannel.VisFront, vis));
        }
        if (ir is { Length: > 0 })
        {
            results.Add(new BelmezaScanResult(BelmezaChannel.IrFront, ir));
        }
        return results;
    }

    /// <summary>
    /// Crops both channels to the detected document bounds. Any failure keeps the
    /// full platen frames so VIS and IR stay aligned.
    /// </summary>
    private (byte[]? Vis, byte[]? Ir) TrimToDocument(byte[]? vis, byte[]? ir)
    {
        // VIS is required for cropping; with no VIS both channels pass through untouched.
        if (!_options.CropToDocument || _documentBoundary is null || vis is not { Length: > 0 })
        {
            return (vis, ir);
        }

        // Only Found produces a crop; FillsFrame and other outcomes keep the full frames.
        var boundary = DetectOnBestChannel(vis, ir);
        if (boundary.Outcome != DocumentBoundaryOutcome.Detected)
        {
            _logger.LogInformation(
                "Belmeza document crop skipped ({Outcome}); keeping the full platen frame",
                boundary.Outcome);
            return (vis, ir);
        }

        // The same bounds are applied to both channels so VIS and IR remain pixel-aligned.
        var croppedVis = _documentBoundary.Crop(vis, boundary.Bounds);
        if (croppedVis is not { Length: > 0 })
        {
            _logger.LogInformation("Belmeza document crop produced no VIS output; keeping the full frame");
            return (vis, ir);
        }

        byte[]? croppedIr = null;
        if (ir is { Length: > 0 })
        {
            croppedIr = _documentBoundary.Crop(ir, boundary.Bounds);
            if (croppedIr is not { Length: > 0 })
            {
                _logger.LogInformation("Belmeza document crop produced no IR output; keeping both full frames so the channels stay aligned");
                return (vis, ir);
            }
        }

        _logger.LogInformation(
            "Belmeza document cropped to {Width:P1} x {Height:P1} of the platen at ({Left:P1}, {Top:P1})",
            boundary.Bounds.Width,
            boundary.Bounds.Height,
            boundary.Bounds.Left,
            boundary.Bounds.Top);
        return (croppedVis, croppedIr);
    }

    /// <summary>
    /// Prefers the IR channel for boundary detection and falls back to VIS when IR
    /// yields no usable result.
    /// </summary>
    private DocumentBoundaryResult DetectOnBestChannel(byte[] vis, byte[]? ir)
    {
        if (ir is { Length: > 0 })
        {
            var irResult = _documentBoundary!.Detect(ir, _cropOptions);
            // FillsFrame also ends the search, so a frame-filling IR result is not second-guessed
            // on VIS and leads to no crop.
            if (irResult.Outcome is DocumentBoundaryOutcome.Detected or DocumentBoundaryOutcome.FillsFrame)
            {
                return irResult;
            }

            _logger.LogDebug("Belmeza document boundary not found on IR ({Outcome}); trying VIS", irResult.Outcome);
        }

        return _documentBoundary!.Detect(vis, _cropOptions);
    }

    private (CapturedSession? Session, ScanWaitStatus Status) FinaliseCapture(CapturedSession session)
    {
        lock (_stateLock)
        {
            _lastSuccessfulScanUtc = DateTime.UtcNow;
        }
        return (session, ScanWaitStatus.Captured);
    }

    private void OnOperatorGesture(object? sender, ScanOperatorGestureEventArgs args)
    {
        CancellationTokenSource? gcts;
        lock (_stateLock)
        {
            _pendingGesture = args.Gesture;
            gcts = _gestureCts;
        }
        // Cancel is called outside the lock so continuations run by Cancel cannot contend with
        // _stateLock.
        gcts?.Cancel();
    }

    public async Task<bool> ResetAsync(CancellationToken ct)
    {
        if (_disposed) return false;
        // Hold the scan gate so we don't tear down the engine under an in-flight scan.
        await _scanGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            try { _engine.Shutdown(); }
            catch (Exception ex) { _logger.LogWarning(ex, "Belmeza engine Shutdown during reset threw"); }
            lock (_stateLock)
            {
                _initialized = false;
                _licenseStatus = BelmezaLicenseStatus.Unknown;
            }
            // Reset stays inside the gate so a scan that starts right after cannot see
            // half-torn-down assembly state.
            _assembly.Reset();
        }
        finally
        {
            _scanGate.Release();
        }

        // Force-kill any LdSetupBroker.exe still running from the previous Initialize
        // before re-creating; reset is the moment we know AviScan is going down.
        BelmezaBrokerPurge.TerminateAllBrokersOnMachine(_logger);

        // Re-Initialize. Don't override _initialized=false if Initialize fails.
        return TryEnsureInitialized();
    }

    public void CancelPendingWait()
    {
        CancellationTokenSource? gcts;
        lock (_stateLock)
        {
            // Routed through the assembly's Cancel gesture so the state machine
            // moves into Idle explicitly rather than relying on a stale-state guard.
            _pendingGesture = ScanOperatorGesture.Cancel;
            gcts = _gestureCts;
        }
        gcts?.Cancel();
    }

    private void OnUsbPresenceChanged(object? sender, ScannerUsbPresenceChangedEventArgs e)
    {
        if (e.Family != ScannerFamily.Belmeza) return;
        bool connected;
        lock (_stateLock)
        {
            _usbPresent = e.IsPresent;
            // Connected needs both a successful init and USB presence; a device plugged in before
            // init still reports not connected.
            connected = _initialized && _usbPresent;
        }
        RaiseStatus(connected ? "Belmeza USB present" : "Belmeza USB absent");
    }

    private void RaiseStatus(string detail)
    {
        // Subscriber exceptions are logged and swallowed so status reporting never breaks init or
        // USB handling.
        try { StatusChanged?.Invoke(this, new ScannerStatusChangedEventArgs { Family = Family, IsConnected = IsConnected, StatusMessage = detail }); }
        catch (Exception ex) { _logger.LogWarning(ex, "Belmeza StatusChanged subscriber threw"); }
    }

    public void Dispose()
    {
        // Not synchronised; a scan already past the _disposed check can still run against the
        // disposed gate.
        if (_disposed) return;
        _disposed = true;
        _usbMonitor.PresenceChanged -= OnUsbPresenceChanged;
        if (_pipelineEvents is not null)
        {
            _pipelineEvents.OperatorGestured -= OnOperatorGesture;
        }
        try { _engine.Dispose(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Belmeza engine Dispose threw"); }
        _scanGate.Dispose();
    }
}
