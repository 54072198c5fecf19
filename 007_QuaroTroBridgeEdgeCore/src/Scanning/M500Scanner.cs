using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Imaging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

public sealed class M500Scanner : IScanner, IDisposable, IM500HealthProbe, IM500LifecycleStateProvider
{
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan BudgetPollInterval = TimeSpan.FromMilliseconds(200);

    private const int VisWidth = 1880;
    private const int VisHeight = 1180;
    private const int IrWidth = 2048;
    private const int IrHeight = 1286;
    private const int UvWidth = 1024;
    private const int UvHeight = 643;

    // Readiness bits this scanner accumulates to decide whether a scan is
    // complete.
    private const int EvBcRdy = 1;
    private const int EvRgbRdy = 2;
    private const int EvIrRdy = 4;
    private const int EvUvRdy = 8;

    // Event codes the native DLL signals through its callback.
    private const int SdkEvBcRdy = 4;         // barcode on image
    private const int SdkEvRgbRdy = 5;        // visible (RGB) image captured
    private const int SdkEvIrRdy = 6;         // IR image captured
    private const int SdkEvUvRdy = 7;         // UV image captured
    private const int SdkEvScanAbort = 0x17;  // SDK gave up without an image; see CompleteAbandon for the decision logic

    // Consecutive image-less failed scans before a full ResetAsync.
    internal const int WedgedScanResetThreshold = 3;

    // Consecutive empty idle abandons with a pending GuiScan before the arm
    // is cleared so the next scan re-issues GuiScan.
    internal const int EmptyIdlePendingReArmThreshold = 2;

    private readonly string _dllPath;
    private readonly WdapiSemaphore _wdapiSem;
    private readonly IImageNormalizer _normalizer;
    private readonly IScannerOrientationDetector _orientationDetector;
    private readonly WatchdogService? _watchdog;
    private readonly ILogger<M500Scanner> _logger;
    private readonly M500SdkLifecycle _lifecycle;
    private readonly M500Options _m500Options;
    private readonly IScannerUsbPresenceMonitor? _usbMonitor;
    private readonly EventHandler<ScannerUsbPresenceChangedEventArgs>? _usbPresenceHandler;
    private readonly INorvevoWdapiArbitrator _norvevoArbitrator;
    private readonly IDirtyShutdownSignal? _dirtyShutdownSignal;
    private readonly INorvevoCaptureState? _norvevoCaptureState;
    private readonly M500CardPresenceState? _cardPresence;
    private long _suppressedRgbEventCount;
    private bool _dirtyShutdownInitSkipped;
    private volatile bool _sdkReady;
    private volatile bool _usbPresent;
    private volatile bool _scanActive;
    private volatile bool _hasObservedInitialPresence;
    private long _lastScanCompletedTicks;
    private long _lastHeartbeatTicks;
    private ScanAccumulator? _accumulator;
    private TaskCompletionSource<ScanWaitOutcome>? _scanTcs;

    // Exposed for diagnostics.
    internal long SuppressedRgbEventCount => Interlocked.Read(ref _suppressedRgbEventCount);

    /// <summary>
    /// Decides whether an incoming <c>EV_RGB_RDY</c> should be dropped while
    /// the Norvevo scanner is actively capturing. Increments the counter on
    /// every suppressed event for visibility. Called from the native-callback
    /// thread; must NOT block.
    /// </summary>
    internal bool ShouldSuppressRgbReadyForMux()
    {
        // With no Norvevo capture state, RGB events are never suppressed.
        if (_norvevoCaptureState is not { IsNorvevoCaptureActive: true })
        {
            return false;
        }

        // Count + debug-log every drop.
        var dropped = Interlocked.Increment(ref _suppressedRgbEventCount);
        _logger.LogDebug(
            "M500: suppressing EV_RGB_RDY while Norvevo is capturing (drop #{Count})",
            dropped);
        return true;
    }

    /// <summary>
    /// Requires _scanLock. It applies the same classification as an "abandoned" CompleteAbandon to
    /// the current ledger, to choose the log level before the abandon runs.
    /// </summary>
    private bool CurrentCycleWouldBeIdle()
    {
        var eventSequence = new int[_eventLedger.Count];
        for (int i = 0; i < _eventLedger.Count; i++)
        {
            eventSequence[i] = _eventLedger[i].Code;
        }

        return M500AbandonClassifier.Classify("abandoned", eventSequence) == ScanWaitStatus.Idle;
    }

    public ScannerFamily Family => ScannerFamily.M500;
    public bool CountsTowardConnectivityHealth => true;
    public string DisplayName => "E-Seek M500";

    public bool IsConnected
    {
        get
        {
            // When a USB monitor is attached, trust its authoritative reading
            // alongside the SDK-ready flag. Without a monitor (headless/test
            // configurations) we fall back to SDK-ready alone.
            var usbOk = _usbMonitor is null || _usbPresent;
            return _sdkReady && usbOk;
        }
    }

    internal bool IsScanActive => _scanActive;

    public M500ScannerHealthSnapshot HealthSnapshot
    {
        get
        {
            var effectiveConnected = IsConnected;
            var lastScanCompleted = Volatile.Read(ref _lastScanCompletedTicks);
            var lastHeartbeat = Volatile.Read(ref _lastHeartbeatTicks);
            return new M500ScannerHealthSnapshot(
                SdkState: _lifecycle.State,
                UsbPresent: _usbMonitor is null || _usbPresent,
                IsConnected: effectiveConnected,
                LastScanCompletedUtc: lastScanCompleted == 0 ? null : new DateTime(lastScanCompleted, DateTimeKind.Utc),
                LastHeartbeatUtc: lastHeartbeat == 0 ? null : new DateTime(lastHeartbeat, DateTimeKind.Utc));
        }
    }

    public M500SdkResult State => _lifecycle.State;

    private static string NativeLogFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "QuaroTro",
        "Edge",
        "logs",
        "m500",
        "M500dll.log");
    public event EventHandler<ScannerStatusChangedEventArgs>? StatusChanged;

    /// <summary>
    /// Fires at most once per scan, at the first native callback that is not
    /// <see cref="M500ScanBudgetDecision.SuppressesScanStartedOverlay"/>
    /// (i.e. not the warm-up pattern). It means "the card is in", not
    /// "a scan began".
    /// </summary>
    public event EventHandler? ScanStarted;

    /// <summary>
    /// Fires once per scan that ends without a captured image after
    /// ScanStarted fired for it. Suppressed when ScanStarted never fired this
    /// cycle. Subscribers should tear down any UI raised on ScanStarted.
    /// </summary>
    public event EventHandler? ScanAbandoned;

    private readonly object _scanLock = new();

    private readonly List<(long Ms, int Code)> _eventLedger = new(EventLedgerCapacity);
    private readonly HashSet<int> _unknownEventCodesLogged = new();

    private const int EventLedgerCapacity = 64;
    private bool _topIsUp = true;

    // Bit mask of the image channels received for the current scan.
    private int _receivedEvents;
    private int _expectedEvents;
    private long _guiScanStartedTicks;
    // 0 = VIS not yet arrived.
    private long _visArrivedTicks;
    private bool _barcodeExpectationDropped;
    private volatile bool _firstEventLogged;
    private int _consecutiveWedgedScans;

    // Consecutive idle abandons that produced no image event while a GuiScan
    // arm was pending.
    private int _consecutiveEmptyIdleAbandons;
    // Counts how many wedge resets have fired without a successful capture in
    // between. Reset on CompleteScan, so only a sustained streak counts.
    private int _consecutiveWedgeResets;
    private bool _wedgeResetPending;

    /// <summary>
    /// Set when a scan completes with a captured image. The next
    /// WaitForScanWithStatusAsync call waits for the card to be removed
    /// before arming a new scan; cleared once card presence reports
    /// "card out" or the configured wait times out.
    /// </summary>
    private bool _awaitingCardRemoval;
    private long _removalWaitStartedTicks;

    // Native SDK has one process-global scan mode and one callback sink.
    // Do not start a second M500_GuiScan cycle until the previous cycle has
    // reached a terminal SDK callback or its bounded quiet marker, otherwise the
    // late callbacks from the old cycle are indistinguishable from the new one.
    private TaskCompletionSource? _sdkQuietGate;

    // True from GuiScan issue until an SDK scan-terminal callback arrives,
    // a scan completes, or an abandon clears the arm.
    private bool _nativeGuiScanPending;

    // Set by CancelPendingWait and Dispose; cleared by InitializeAsync.
    private volatile bool _stopRequested;

    // Keeps the native callback delegate alive for the scanner's lifetime.
    private M500Dll.AppDel? _callbackKeepAlive;

    // Orientation reported by the most recent barcode callback.
    private bool _barcodeOnLeft;

    // Tracks whether ScanStarted has already fired for the in-flight scan,
    // so multi-event scans (BCRDY + RGB + IR + UV) don't raise it four times.
    private int _scanStartedRaisedForCurrentScan;

    public M500Scanner(
        string dllPath,
        WdapiSemaphore wdapiSem,
        IImageNormalizer normalizer,
        IScannerOrientationDetector orientationDetector,
        ILogger<M500Scanner> logger,
        WatchdogService? watchdog = null,
        IScannerUsbPresenceMonitor? usbMonitor = null,
        IOptions<M500Options>? options = null,
        IDirtyShutdownSignal? dirtyShutdownSignal = null,
        INorvevoCaptureState? norvevoCaptureState = null,
        INorvevoWdapiArbitrator? norvevoWdapiArbitrator = null,
        M500CardPresenceState? cardPresence = null)
    {
        _dllPath = dllPath;
        _wdapiSem = wdapiSem;
        _normalizer = normalizer;
        _orientationDetector = orientationDetector;
        _watchdog = watchdog;
        _logger = logger;
        _lifecycle = new M500SdkLifecycle(logger, options, (IM500Native?)null, wdapiSem);
        _m500Options = options?.Value ?? new M500Options();
        _usbMonitor = usbMonitor;
        _dirtyShutdownSignal = dirtyShutdownSignal;
        _norvevoCaptureState = norvevoCaptureState;
        _cardPresence = cardPresence;
        _norvevoArbitrator = norvevoWdapiArbitrator ?? new NoOpNorvevoWdapiArbitrator();

        // The initial reading is seeded before subscribing. A transition in between is delivered
        // through the handler and overwrites this seed.
        if (_usbMonitor is not null)
        {
            // Seed from the monitor's current reading, then follow subsequent
            // transitions.
            _usbPresent = _usbMonitor.IsM500Present;
            _usbPresenceHandler = OnUsbPresenceChanged;
            _usbMonitor.PresenceChanged += _usbPresenceHandler;
        }
    }

    public Task<bool> InitializeAsync(CancellationToken ct)
    {
        // Clear the stop flag latched by a previous CancelPendingWait so this
        // session can scan again.
        _stopRequested = false;

        return Task.Run(() =>
        {
            InitSdk();
            return _sdkReady;
        }, ct);
    }

    public async Task<bool> ResetAsync(CancellationToken ct)
    {
        try
        {
            var result = await _lifecycle.ResetAsync(ct).ConfigureAwait(false);
            // The pending arm is cleared after any reset, so the next scan always issues a fresh
            // GuiScan against the reset SDK.
            var ok = result == M500SdkResult.Ready;
            lock (_scanLock)
            {
                _nativeGuiScanPending = false;
                _consecutiveEmptyIdleAbandons = 0;
            }
            _sdkReady = ok;
            RaiseStatusChanged(IsConnected, ok ? "SDK reset: Ready" : $"SDK reset: {result}");
            return ok;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "M500 SDK reset threw");
            _sdkReady = false;
            RaiseStatusChanged(IsConnected, "SDK reset: threw");
            return false;
        }
    }

    public async Task<CapturedSession?> WaitForScanAsync(CancellationToken ct)
    {
        var outcome = await WaitForScanWithStatusAsync(ct).ConfigureAwait(false);
        return outcome.Captured;
    }

    public async Task<ScanWaitOutcome> WaitForScanWithStatusAsync(CancellationToken ct)
    {
        // Once stopped or disposed, the method parks until the token cancels instead of returning,
        // so a caller's retry loop does not spin. Only cancellation ends the wait.
        if (_stopRequested || _disposed)
        {
            // Park until the caller cancels instead of returning immediately
            // into a spinning retry loop.
            try
            {
                await Task.Delay(Timeout.Infinite, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return ScanWaitOutcome.Failed;
            }

            return ScanWaitOutcome.Failed;
        }

        // USB-absent: return idle after short delay (no exception).
        if (_usbMonitor is not null && !_usbPresent)
        {
            var delayMs = Math.Max(0, _m500Options.NoHardwareIdleDelayMs);
            try
            {
                await Task.Delay(delayMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return ScanWaitOutcome.Failed;
            }

            return ScanWaitOutcome.Idle;
        }

        // USB-present but SDK not ready (e.g., post-replug recovery window):
        // try inline init first, then back off so callers don't spin against
        // a slow SDK start.
        if (!_sdkReady)
        {
            InitSdk();
            if (!_sdkReady)
            {
                if (_usbMonitor is null)
                {
                    await Task.Delay(2000, ct).ConfigureAwait(false);

                    return ScanWaitOutcome.Failed;
                }

                var delayMs = Math.Max(0, _m500Options.NoHardwareIdleDelayMs);
                try
                {
                    await Task.Delay(delayMs, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return ScanWaitOutcome.Failed;
                }

                return ScanWaitOutcome.Idle;
            }
        }

        // Card-removal gate: if the previous scan captured an image, stay
        // idle until card presence reports the card was taken out (or the
        // configured timeout elapses).
        bool awaitingRemoval;
        long removalStartedTicks;
        lock (_scanLock)
        {
            awaitingRemoval = _awaitingCardRemoval;
            removalStartedTicks = _removalWaitStartedTicks;
        }

        // The gate only trusts a card-presence reading newer than the start of the removal wait,
        // so a stale "card out" from before the scan cannot release it early.
        if (_m500Options.WaitForCardRemovalAfterScan && awaitingRemoval)
        {
            var statusKnown = false;
            var cardIn = false;
            if (_cardPresence is not null &&
                _cardPresence.TryGetLatest(out var rgbSensor, out var updatedAt) &&
                updatedAt > removalStartedTicks)
            {
                statusKnown = true;
                cardIn = rgbSensor;
            }

            // A start stamp of 0 means no wait was recorded, so the elapsed time is 0 and cannot
            // trigger the timeout.
            var elapsedMs = removalStartedTicks == 0
                ? 0L
                : (long)Stopwatch.GetElapsedTime(removalStartedTicks).TotalMilliseconds;

            var removalAction = M500RemovalGateDecision.Evaluate(
                gateEnabled: true,
                awaitingRemoval: true,
                hasFreshPostScanReading: statusKnown,
                cardPresent: cardIn,
                elapsedSinceWaitStartedMs: elapsedMs,
                maxWaitMs: _m500Options.CardRemovalMaxWaitMs);

            if (removalAction == M500RemovalGateAction.WaitAndIdle)
            {
                try
                {
                    await Task.Delay(Math.Max(0, _m500Options.CardRemovalPollIntervalMs), ct)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return ScanWaitOutcome.Failed;
                }

                return ScanWaitOutcome.Idle;
            }

            if (removalAction == M500RemovalGateAction.ProceedTimedOut)
            {
                // Timeout: emit a single warning and proceed with arming
                // anyway. Clear the awaiting flag so later polling knows
                // we've moved on.
                _logger.LogWarning(
                    "M500: card-removal gate timed out after {ElapsedMs}ms with no removal reading (status poller disabled or stalled?); arming next scan anyway",
                    elapsedMs);
                lock (_scanLock)
                {
                    _awaitingCardRemoval = false;
                    _removalWaitStartedTicks = 0;
                }
            }
            else if (removalAction == M500RemovalGateAction.ProceedAfterRemoval)
            {
                lock (_scanLock)
                {
                    _awaitingCardRemoval = false;
                    _removalWaitStartedTicks = 0;
                }

                _logger.LogDebug(
                    "M500: card removed after scan; arming next scan after settle debounce");
                // Settle debounce before re-arming.
                var debounceMs = Math.Max(0, _m500Options.CardRemovalDebounceMs);
                if (debounceMs > 0)
                {
                    try
                    {
                        await Task.Delay(debounceMs, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return ScanWaitOutcome.Failed;
                    }
                }
            }
        }

        // Wait for the previous native cycle to go quiet before arming again.
        TaskCompletionSource? quietGate;
        lock (_scanLock)
        {
            quietGate = _sdkQuietGate;
        }

        // The quiet gate is awaited before a new arm because the SDK has one global callback sink.
        // Late callbacks from the previous cycle would otherwise be counted toward this scan.
        if (quietGate is { Task.IsCompleted: false })
        {
            try
            {
                await quietGate.Task.WaitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return ScanWaitOutcome.Failed;
            }
        }

        TaskCompletionSource<ScanWaitOutcome> tcs;
        lock (_scanLock)
        {
            // All per-scan state is reset under the lock in one step, so a callback that races the
            // start sees either the old, already completed scan or the new, clean one.
            _sdkQuietGate = null;
            tcs = new TaskCompletionSource<ScanWaitOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
            _scanTcs = tcs;
            _accumulator = new ScanAccumulator(ScannerFamily.M500, _normalizer);
            _scanActive = true;
            _receivedEvents = 0;
            _expectedEvents = EvBcRdy | EvRgbRdy | EvIrRdy | EvUvRdy;
            _barcodeOnLeft = false;
            _topIsUp = true;
            _visArrivedTicks = 0;
            _barcodeExpectationDropped = false;
            _firstEventLogged = false;
            _eventLedger.Clear();
            Interlocked.Exchange(ref _scanStartedRaisedForCurrentScan, 0);
        }

        _logger.LogDebug(
            "M500: scan starting; native SDK log: {NativeLog}",
            NativeLogFilePath);

        // Cancellation resolves the TCS with Failed instead of faulting it, so the waits below
        // always complete normally.
        using var registration = ct.Register(() => tcs.TrySetResult(ScanWaitOutcome.Failed));

        // Link the outer scan-lifetime ct with the budget monitor so any
        // completion path tears down the monitor.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Pause the shared Norvevo wdapi arbitration for the duration of our
        // M500 SDK exchange. A failure to pause is non-fatal.
        bool norvevoPaused = false;
        try
        {
            await _norvevoArbitrator.PauseAsync(ct).ConfigureAwait(false);
            norvevoPaused = true;
        }
        catch (OperationCanceledException)
        {
            return ScanWaitOutcome.Failed;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "M500: Norvevo wdapi arbitrator pause failed; proceeding without pause");
        }

        ScanWaitOutcome? outcome = null;
        Exception? captured = null;
        try
        {
            // Only issue a new GuiScan when no earlier arm is still pending.
            bool shouldIssueGuiScan;
            lock (_scanLock)
            {
                shouldIssueGuiScan = !_nativeGuiScanPending;
            }

            // GuiScan runs with the wdapi semaphore held for up to 10s. If the semaphore times
            // out, GuiScan still runs without it, and only a successful acquire is released.
            if (shouldIssueGuiScan)
            {
                bool acquired = false;
                try
                {
                    acquired = await _wdapiSem.WaitAsync(10000, ct).ConfigureAwait(false);
                    // The arm timestamp is taken before the native call, so budget timings include
                    // the time GuiScan itself takes.
                    _guiScanStartedTicks = Stopwatch.GetTimestamp();
                    IssueNativeGuiScan(() =>
                    {
                        M500Dll.GuiScan();
                    });
                }
                catch (OperationCanceledException)
                {
                    outcome = ScanWaitOutcome.Failed;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "M500 GuiScan call failed");
                    outcome = ScanWaitOutcome.Failed;
                }
                finally
                {
                    if (acquired)
                    {
                        _wdapiSem.Release();
                    }
                }
            }
            else
            {
                _guiScanStartedTicks = Stopwatch.GetTimestamp();
                _logger.LogDebug("M500: reusing pending GuiScan arm");
            }

            if (outcome is null)
            {
                // Budget monitor: polls state every ~200ms and enforces the
                // staged-completion cutoffs.
                var monitorTask = RunBudgetMonitorAsync(tcs, linkedCts.Token);

                try
                {
                    // Heartbeat: pulse the watchdog while waiting for SDK
                    // events so a long callback-driven scan doesn't trip the
                    // Scanner heartbeat gate.
                    await AwaitWithHeartbeatAsync(tcs.Task, ct).ConfigureAwait(false);
                }
                finally
                {
                    // Drive the monitor to completion so we don't leak it
                    // into the next WaitForScanAsync call.
                    linkedCts.Cancel();
                }

                try
                {
                    await monitorTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }

                // The monitor has already finished here, and every path that ends it resolves the
                // TCS or leaves it to cancellation, so this await returns.
                var result = await tcs.Task.ConfigureAwait(false);

                // Wedge watchdog: after enough consecutive image-less scans,
                // run a full reset; escalate to an application restart when
                // resets keep failing to recover the SDK.
                bool resetPending;
                // The reset flag is read and cleared together, so a single wedge decision triggers
                // exactly one ResetAsync.
                lock (_scanLock)
                {
                    resetPending = _wedgeResetPending;
                    _wedgeResetPending = false;
                }

                if (resetPending)
                {
                    _logger.LogWarning(
                        "M500: {Threshold} consecutive scans produced no image events; SDK presumed wedged, invoking full ResetAsync",
                        WedgedScanResetThreshold);
                    try
                    {
                        await ResetAsync(ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "M500: wedge-watchdog ResetAsync failed");
                    }

                    int resetCount;
                    bool shouldRestart;
                    lock (_scanLock)
                    {
                        // resetCount is the 1-based number of this reset, used only for logging;
                        // the policy decides the next stored count.
                        resetCount = _consecutiveWedgeResets + 1;
                        var escalation = M500WedgePolicy.EvaluateResetEscalation(
                            _consecutiveWedgeResets,
                            _m500Options.WedgeRestartAfterConsecutiveResets);
                        _consecutiveWedgeResets = escalation.NextResetCount;
                        shouldRestart = escalation.ShouldRestart;
                    }

                    if (shouldRestart)
                    {
                        _logger.LogCritical(
                            "M500: {Resets} consecutive wedge resets with no successful scan; ResetAsync is not recovering the SDK. Requesting application restart.",
                            resetCount);
                        _watchdog?.RequestScannerWedgeRestart("M500", resetCount);
                    }
                }

                // ScanAbandoned fires only when ScanStarted fired for this scan. The exchange back
                // to 0 makes it fire once even if completion paths race.
                if (result.Status != ScanWaitStatus.Captured &&
                    Interlocked.Exchange(ref _scanStartedRaisedForCurrentScan, 0) == 1)
                {
                    try { ScanAbandoned?.Invoke(this, EventArgs.Empty); }
                    catch (Exception ex) { _logger.LogWarning(ex, "M500: ScanAbandoned subscriber threw"); }
                }

                outcome = result;
            }
        }
        catch (Exception ex)
        {
            captured = ex;
        }
        finally
        {
            // Resume uses CancellationToken.None so arbitration is restored even when the scan was
            // cancelled.
            if (norvevoPaused)
            {
                // Best-effort: a resume failure is logged and swallowed.
                try
                {
                    await _norvevoArbitrator.ResumeAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "M500: Norvevo wdapi arbitrator resume failed");
                }
            }
        }

        // The exception is rethrown only after Norvevo resume, keeping its original stack trace.
        if (captured is not null)
        {
            ExceptionDispatchInfo.Capture(captured).Throw();
        }

        return outcome!.Value;
    }

    /// <summary>
    /// Periodic SDK-busy monitor: decides when to trigger the staged
    /// budget transitions. Exits as soon as the scan has completed (TCS
    /// resolved), the outer lifetime cancels, or the monitor itself is
    /// cancelled by WaitForScanWithStatusAsync.
    /// </summary>
    private async Task RunBudgetMonitorAsync(
        TaskCompletionSource<ScanWaitOutcome> tcs,
        CancellationToken ct)
    {
        while (!tcs.Task.IsCompleted && !ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(BudgetPollInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            if (tcs.Task.IsCompleted) return;

            int receivedSnapshot;
            long guiStartSnapshot, visStartSnapshot;
            bool dropped;
            lock (_scanLock)
            {
                receivedSnapshot = _receivedEvents;
                guiStartSnapshot = _guiScanStartedTicks;
                visStartSnapshot = _visArrivedTicks;
                dropped = _barcodeExpectationDropped;
            }

            // A snapshot taken under the lock gives the budget decision one consistent view, even
            // though callbacks keep changing the live fields.
            var sinceGuiMs = Stopwatch.GetElapsedTime(guiStartSnapshot);
            TimeSpan? sinceVisMs = visStartSnapshot != 0
                ? Stopwatch.GetElapsedTime(visStartSnapshot)
                : (TimeSpan?)null;

            var action = M500ScanBudgetDecision.Evaluate(
                sinceGuiMs, sinceVisMs, receivedSnapshot, dropped, _m500Options);

            switch (action)
            {
                case M500ScanBudgetAction.DropBarcodeExpectation:
                    lock (_scanLock)
                    {
                        // The break inside the lock leaves only the switch, so the log line below
                        // still runs when another path already dropped the expectation.
                        if (_barcodeExpectationDropped) break;
                        _barcodeExpectationDropped = true;
                        // Remove BC_RDY from the required mask so VIS+IR+UV
                        // together satisfy "scan complete".
                        _expectedEvents &= ~EvBcRdy;
                        if (_m500Options.CompleteWithoutUvAfterBarcodeDrop)
                        {
                            _expectedEvents &= ~EvUvRdy;
                        }
                        // If everything required is already in hand, complete
                        // right away.
                        if (_accumulator is not null && _scanTcs is not null &&
                            (_receivedEvents & _expectedEvents) == _expectedEvents)
                        {
                            CompleteScan();
                        }
                    }

                    _logger.LogInformation(
                        "M500: barcode timeout ({TimeoutMs}ms) -> dropping EV_BC_RDY expectation (completeWithoutUv={WithoutUv})",
                        _m500Options.BarcodeTimeoutMs,
                        _m500Options.CompleteWithoutUvAfterBarcodeDrop);
                    break;

                case M500ScanBudgetAction.EmitPartial:
                    lock (_scanLock)
                    {
                        // Returning here stops the monitor; a scan already resolved by another
                        // path needs no further ticks.
                        if (_accumulator is null || _scanTcs is null) return;
                        var visReceived = (receivedSnapshot & EvRgbRdy) != 0;
                        var irReceived = (receivedSnapshot & EvIrRdy) != 0;
                        var uvReceived = (receivedSnapshot & EvUvRdy) != 0;
                        // The trigger is labelled channelTimeout when VIS arrived but IR or UV is
                        // missing; otherwise it is labelled hardCap. The label is used only in the
                        // log.
                        var trigger = visReceived && !(irReceived && uvReceived)
                            ? "channelTimeout"
                            : "hardCap";

                        _logger.LogWarning(
                            "M500: EmitPartial trigger={Trigger} (channelMs={ChannelMs}, sinceVisMs={SinceVisMs}, totalMs={TotalMs}) received=0x{Received:X}",
                            trigger,
                            _m500Options.ChannelTimeoutMs,
                            sinceVisMs.HasValue ? (long)sinceVisMs.Value.TotalMilliseconds : -1L,
                            (long)sinceGuiMs.TotalMilliseconds,
                            receivedSnapshot);
                        EmitPartial();
                    }

                    return;

                case M500ScanBudgetAction.Cancel:
                    lock (_scanLock)
                    {
                        if (_scanTcs is null) return;

                        // VIS never arrived inside the full hard cap — this
                        // is the "gave up without an image" case.
                        _logger.Log(
                            CurrentCycleWouldBeIdle() ? LogLevel.Debug : LogLevel.Warning,
                            "M500: hard-cap elapsed ({TotalMs}ms) with no VIS frame; abandoning scan (sdkEvents={SdkEvents})",
                            _m500Options.OcrFallbackTimeoutMs,
                            _eventLedger.Count);
                        CompleteAbandon("abandoned");
                    }

                    return;

                case M500ScanBudgetAction.None:
                default:
                    // No transition reached this tick; keep polling.
                    break;
            }
        }
    }

    /// <summary>
    /// Awaits the scan-result TCS while pulsing the per-scanner watchdog
    /// heartbeat, so the watchdog does not tear down the service while the
    /// native DLL is doing callback-driven work. Pulses are skipped when the
    /// watchdog service is null (e.g. focused unit tests).
    /// </summary>
    private async Task AwaitWithHeartbeatAsync(
        Task<ScanWaitOutcome> scanTask,
        CancellationToken ct)
    {
        if (_watchdog is null)
        {
            await scanTask.ConfigureAwait(false);
            return;
        }

        using var timer = new PeriodicTimer(HeartbeatInterval);
        // Seed an initial pulse so the watchdog's grace window does not
        // require a tick to elapse first.
        _watchdog.PulseScannerHeartbeat();
        Volatile.Write(ref _lastHeartbeatTicks, DateTime.UtcNow.Ticks);

        while (!scanTask.IsCompleted)
        {
            try
            {
                var tickTask = timer.WaitForNextTickAsync(ct).AsTask();
                var winner = await Task.WhenAny(scanTask, tickTask).ConfigureAwait(false);
                // A cancelled tick does not throw here; left to loop, it would spin on the
                // cancelling thread until the scan's budget ends it.
                if (winner == scanTask || ct.IsCancellationRequested)
                {
                    break;
                }

                // A pulse is sent only on a timer tick; when the scan finishes first, the loop
                // exits without pulsing.
                _watchdog.PulseScannerHeartbeat();
                Volatile.Write(ref _lastHeartbeatTicks, DateTime.UtcNow.Ticks);
            }
            catch (OperationCanceledException)
            {
                // ct cancellation is handled by the registration on the
                // outer scan-lifetime ct; this just unwinds the heartbeat
                // loop so we don't pulse forever after cancel.
                break;
            }
        }
    }

    // _disposed gates work after Dispose. Volatile because Dispose can be
    // invoked from any thread.
    private volatile bool _disposed;

    public void CancelPendingWait()
    {
        _stopRequested = true;

        // Wake a long M500 operation without touching the process-global SDK.
        UnblockPendingWait(clearNativeArm: false);
    }

    public void Dispose()
    {
        _disposed = true;
        _stopRequested = true;

        // Unsubscribe from presence updates so a late USB-remove tick
        // doesn't try to tear down a scanner we're already disposing.
        if (_usbMonitor is not null && _usbPresenceHandler is not null)
        {
            _usbMonitor.PresenceChanged -= _usbPresenceHandler;
        }

        // The lifecycle is torn down before waking waiters, so a woken caller cannot arm a scan
        // against a live SDK.
        _lifecycle.Dispose();
        _sdkReady = false;

        // Release any task waiting on a scan result
        UnblockPendingWait(clearNativeArm: true);
    }

    private void UnblockPendingWait(bool clearNativeArm)
    {
        lock (_scanLock)
        {
            // Wake both the scan TCS and the SDK-quiet gate.
            _scanTcs?.TrySetResult(ScanWaitOutcome.Failed);
            _sdkQuietGate?.TrySetResult();
            if (clearNativeArm)
            {
                _nativeGuiScanPending = false;
                _consecutiveEmptyIdleAbandons = 0;
            }
        }
    }

    /// <summary>
    /// Runs the native GuiScan call and marks the arm as pending.
    /// </summary>
    private void IssueNativeGuiScan(Action nativeGuiScan)
    {
        // The arm is marked pending only after the native call returns; if GuiScan throws, no arm
        // is recorded.
        nativeGuiScan();

        lock (_scanLock)
        {
            _nativeGuiScanPending = true;
            _consecutiveEmptyIdleAbandons = 0;
        }
    }

    private void OnUsbPresenceChanged(object? sender, ScannerUsbPresenceChangedEventArgs args)
    {
        if (args.Family != ScannerFamily.M500)
        {
            return;
        }

        // Ignore callbacks that fire after Dispose.
        if (_disposed) return;

        // The first observation after the monitor's initial probe is treated
        // as a transition too.
        var isInitialObservation = !_hasObservedInitialPresence;
        // The first presence event after construction is logged as initial presence, not as a
        // replug.
        _hasObservedInitialPresence = true;
        _usbPresent = args.IsPresent;

        // Hop to a background task so the SDK-session teardown/reinit doesn't
        // block the monitor's thread.
        _ = Task.Run(() =>
        {
            try
            {
                // Only real transitions reinitialize or tear down. An unchanged state just
                // re-raises the status event.
                if (!args.IsPresent && _sdkReady)
                {
                    _logger.LogInformation(
                        "M500: USB unplug detected; tearing down SDK session");
                    _lifecycle.SoftDisconnect();
                    _sdkReady = false;
                    RaiseStatusChanged(IsConnected, "USB removed");
                }
                else if (args.IsPresent && !_sdkReady)
                {
                    if (isInitialObservation)
                    {
                        _logger.LogInformation(
                            "M500: initial USB presence observed; initializing SDK");
                    }
                    else
                    {
                        _logger.LogInformation(
                            "M500: USB replug detected; re-initializing SDK");
                    }
                    InitSdk();
                    if (!_sdkReady)
                    {
                        RaiseStatusChanged(IsConnected, "USB present; SDK init failed");
                    }
                }
                else
                {
                    // Presence unchanged but downstream consumers may still
                    // want a status event.
                    RaiseStatusChanged(
                        IsConnected,
                        args.IsPresent ? "USB present" : "USB removed");
                }
            }
            catch (Exception ex)
            {
                // Never let a PnP side-effect crash the monitor thread.
                _logger.LogWarning(ex, "M500: error while handling USB presence transition");
            }
        });
    }

    private void InitSdk()
    {
        // Re-entrant calls must be idempotent.
        if (_sdkReady)
        {
            return;
        }

        // A dirty shutdown skips init only once per instance. Because of the latch, the next
        // InitSdk call attempts M500_Init.
        if (!_dirtyShutdownInitSkipped)
        {
            var signal = _dirtyShutdownSignal;
            if (signal is not null && signal.IsDirtyShutdown)
            {
                _dirtyShutdownInitSkipped = true;
                _logger.LogWarning(
                    "M500 SDK init skipped this boot (dirty shutdown detected). " +
                    "Waiting for clean restart or replug before calling M500_Init.");
                RaiseStatusChanged(IsConnected, "SDK init deferred (post-crash boot)");
                return;
            }
        }

        try
        {
            // The delegate is stored in a field before registration so it stays reachable while
            // the DLL can still call it.
            _callbackKeepAlive = new M500Dll.AppDel(OnM500Event);

            if (_lifecycle.Initialize(_dllPath, _callbackKeepAlive))
            {
                _sdkReady = true;
                RaiseStatusChanged(IsConnected, "SDK initialized");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "M500 SDK initialization failed");
        }
    }

    private void OnM500Event(int eventCode)
    {
        try
        {
            lock (_scanLock)
            {
                // Terminal codes are handled before the no-accumulator check so a late terminal
                // callback from an already finished cycle still clears the pending arm and opens
                // the quiet gate the next scan is waiting on.
                if (M500ScanBudgetDecision.IsSdkScanTerminalCode(eventCode))
                {
                    // A terminal callback ends the pending arm and releases
                    // the SDK-quiet gate.
                    _nativeGuiScanPending = false;
                    _consecutiveEmptyIdleAbandons = 0;
                    if (_sdkQuietGate is { Task.IsCompleted: false })
                    {
                        _sdkQuietGate.TrySetResult();
                    }
                }
                // Callbacks with no active scan stop here and never touch the ledger or the
                // channel bits, so stray events between scans cannot leak into the next scan's
                // state.
                if (_accumulator is null || _scanTcs is null)
                {
                    // SDK callback arrived after the scan was already
                    // completed. Log for diagnostics without mutating scan
                    // state.
                    _logger.LogDebug(
                        "M500: SDK event 0x{EventCode:X} received after scan complete (no active accumulator)",
                        eventCode);
                    return;
                }
            }

            if (!_firstEventLogged)
            {
                _firstEventLogged = true;
                _logger.LogInformation(
                    "M500: first SDK callback received for this scan (eventCode=0x{Code:X})",
                    eventCode);
            }

            // Raise ScanStarted once per scan, skipping the warm-up pattern
            // (see M500ScanBudgetDecision.SuppressesScanStartedOverlay).
            if (_scanActive
                && !M500ScanBudgetDecision.SuppressesScanStartedOverlay(eventCode))
            {
                if (Interlocked.CompareExchange(ref _scanStartedRaisedForCurrentScan, 1, 0) == 0)
                {
                    try { ScanStarted?.Invoke(this, EventArgs.Empty); }
                    catch (Exception ex) { _logger.LogWarning(ex, "M500: ScanStarted subscriber threw"); }
                }
            }

            lock (_scanLock)
            {
                // EventLedger is bounded to avoid unbounded growth on a wedged
                // device; once it's full, the remaining callbacks against this
                // scan are silently elided from the diagnostic record.
                if (_eventLedger.Count < EventLedgerCapacity)
                {
                    long msElapsed = _guiScanStartedTicks == 0
                        ? 0
                        : (long)Stopwatch.GetElapsedTime(_guiScanStartedTicks).TotalMilliseconds;
                    _eventLedger.Add((msElapsed, eventCode));
                }
            }

            // Once-per-code visibility on previously-unknown event codes.
            if (!M500ScanBudgetDecision.IsKnownSdkEventCode(eventCode))
            {
                bool newlyObserved;
                lock (_scanLock) { newlyObserved = _unknownEventCodesLogged.Add(eventCode); }
                if (newlyObserved)
                {
                    _logger.LogInformation(
                        "M500: unknown SDK event code 0x{Code:X} observed (first occurrence); map it in M500ScanBudgetDecision if it turns out to carry image data",
                        eventCode);
                }
            }

            // SCAN_ABORT: the SDK gave up; abandon the current scan.
            if (eventCode == SdkEvScanAbort)
            {
                lock (_scanLock)
                {
                    if (_scanTcs is null)
                    {
                        return;
                    }
                    _logger.LogWarning(
                        "M500: SDK emitted scan-abort code 0x17; short-circuiting current scan");
                    CompleteAbandon("sdk-abort");
                }
                return;
            }

            // Unknown and non-image codes leave eventBit at 0, so merging it below is harmless and
            // the completion check still runs.
            int eventBit = 0;
            switch (eventCode)
            {
                case SdkEvBcRdy:
                    eventBit = EvBcRdy;
                    HandleBarcodeReady();
                    break;

                case SdkEvRgbRdy:
                    // A suppressed RGB event returns before the bit is merged, so while Norvevo is
                    // capturing the M500 scan can only finish through the budget monitor or an
                    // abandon.
                    if (ShouldSuppressRgbReadyForMux())
                    {
                        // Dropped while Norvevo is capturing.
                        return;
                    }
                    // The bit is set only when at least one side encoded successfully. A callback
                    // whose pointers are both null leaves the channel missing, and the scan falls
                    // back to the staged timeouts.
                    if (HandleImageReady(M500Dll.GetImgNatFr, M500Dll.GetImgNatBk,
                        VisWidth, VisHeight, 3,
                        (a, d) => a.SetVisFrontImage(d), (a, d) => a.SetVisBackImage(d)))
                    {
                        eventBit = EvRgbRdy;
                    }
                    break;

                case SdkEvIrRdy:
                    if (HandleImageReady(M500Dll.GetImgIrFr, M500Dll.GetImgIrBk,
                        IrWidth, IrHeight, 1,
                        (a, d) => a.SetIrFrontImage(d), (a, d) => a.SetIrBackImage(d)))
                    {
                        eventBit = EvIrRdy;
                    }
                    break;

                case SdkEvUvRdy:
                    if (HandleImageReady(M500Dll.GetImgUvFr, M500Dll.GetImgUvBk,
                        UvWidth, UvHeight, 1,
                        (a, d) => a.SetUvFrontImage(d), (a, d) => a.SetUvBackImage(d)))
                    {
                        eventBit = EvUvRdy;
                    }
                    break;
            }

            lock (_scanLock)
            {
                // A SCAN_END callback (0x15) arriving before any VIS frame ends the cycle at once
                // instead of waiting out the hard cap, because no usable image can follow in this
                // cycle. The check runs before the event bit is merged, so this abandon never
                // counts the end marker as a channel.
                if (eventCode == 0x15 && _visArrivedTicks == 0 && _scanTcs is not null && _accumulator is not null)
                {
                    _logger.LogDebug("M500: SCAN_END with no VIS; fast-abandoning stale cycle");
                    CompleteAbandon("scan-end-no-vis");
                    return;
                }

                _receivedEvents |= eventBit;
                // Only the first accepted VIS callback stamps the arrival time; later duplicates
                // keep the original stamp so the channel timeout is measured from the first frame.
                if (eventCode == 0x05 && _visArrivedTicks == 0)
                {
                    _visArrivedTicks = Stopwatch.GetTimestamp();
                }

                // If every expected image arrived, complete inline. Otherwise
                // the budget monitor will fire when a staged transition
                // elapses.
                if ((_receivedEvents & _expectedEvents) == _expectedEvents)
                {
                    CompleteScan();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "M500 event handler error for code 0x{Code:X}", eventCode);
        }
    }

    private void HandleBarcodeReady()
    {
        try
        {
            var barcode = M500Dll.GetBarcode();
            // A null result means the native read threw. The orientation from the previous
            // callback stays in force and no text is recorded.
            if (barcode is null)
            {
                return;
            }

            var text = barcode.Value.BarcodeText;
            var hasText = !string.IsNullOrWhiteSpace(text);
            var orientationRecovered = false;
            lock (_scanLock)
            {
                _barcodeOnLeft = barcode.Value.BarcodeOnLeft;
                _topIsUp = barcode.Value.TopIsUp;

                // A barcode arriving after the timeout drop supplies real orientation, so the drop
                // flag is cleared and the session is not marked as needing orientation
                // verification. BC_RDY stays removed from the expected mask, though.
                if (_barcodeExpectationDropped && _accumulator is not null)
                {
                    _barcodeExpectationDropped = false;
                    orientationRecovered = true;
                }

                if (hasText)
                {
                    _accumulator?.SetRawBarcodeData(text);
                }
            }

            if (orientationRecovered)
            {
                _logger.LogInformation(
                    "M500: late barcode arrived after timeout drop; recovering SDK orientation (barcodeOnLeft={Left}, topIsUp={Top}) and clearing ScannerOrientationUnverified",
                    barcode.Value.BarcodeOnLeft, barcode.Value.TopIsUp);
            }

            if (hasText)
            {
                _logger.LogDebug(
                    "M500: barcode received ({Length} chars, barcodeOnLeft={Left}, topIsUp={Top})",
                    text.Length, barcode.Value.BarcodeOnLeft, barcode.Value.TopIsUp);
            }
            else
            {
                // SDK delivered orientation without decoded text.
                _logger.LogDebug(
                    "M500: EV_BC_RDY with no decoded text (theoretical path); SDK iOrient -> barcodeOnLeft={Left} topIsUp={Top}",
                    barcode.Value.BarcodeOnLeft, barcode.Value.TopIsUp);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "M500 barcode retrieval failed");
        }
    }

    private bool HandleImageReady(
        Func<IntPtr> getFront, Func<IntPtr> getBack,
        int width, int height, int bpp,
        Action<ScanAccumulator, byte[]> setFront,
        Action<ScanAccumulator, byte[]> setBack)
    {
        try
        {
            var frontPtr = getFront();
            var backPtr = getBack();

            // Pixels are copied out of the SDK-owned buffers before encoding, because those
            // buffers can be overwritten by the next cycle.
            var frontPixels = ImageConversion.CopyNativePixels(frontPtr, width, height, bpp);
            var backPixels = ImageConversion.CopyNativePixels(backPtr, width, height, bpp);

            // Each side is encoded at JPEG quality 90. A side that fails to copy or encode is
            // skipped, while the other side is still stored.
            var frontImg = frontPixels is null ? null : ImageConversion.EncodeOwnedPixels(frontPixels, width, height, bpp, 90);
            var backImg = backPixels is null ? null : ImageConversion.EncodeOwnedPixels(backPixels, width, height, bpp, 90);

            if (frontImg is null && backImg is null)
            {
                _logger.LogWarning(
                    "M500 image encode produced no JPEG ({Width}x{Height} bpp={Bpp}; frontPtrZero={FrontZero} backPtrZero={BackZero})",
                    width, height, bpp, frontPtr == IntPtr.Zero, backPtr == IntPtr.Zero);
                return false;
            }

            lock (_scanLock)
            {
                // The scan may have completed or been abandoned while encoding ran outside the
                // lock; in that case the images are discarded and the channel is not counted.
                if (_accumulator is null) return false;
                if (frontImg is not null) setFront(_accumulator, frontImg);
                if (backImg is not null) setBack(_accumulator, backImg);
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "M500 image retrieval failed");
            return false;
        }
    }

    /// <summary>
    /// Fires from <see cref="RunBudgetMonitorAsync"/> when the full channel
    /// set hasn't arrived in time: completes with what has been received and
    /// arms the SDK-quiet gate so the next scan waits for the cycle to end.
    /// </summary>
    private void EmitPartial()
    {
        // The gate is armed before completing, so the next WaitForScanWithStatusAsync already sees
        // it and waits for the partial cycle's terminal callback before issuing GuiScan.
        ArmSdkQuietGate();
        CompleteScan();
    }

    /// <summary>
    /// Called with _scanLock held. It returns early if the scan was already completed or abandoned,
    /// so a second completion path racing this one cannot build a second session.
    /// </summary>
    private void CompleteScan()
    {
        if (_accumulator is null || _scanTcs is null) return;

        _scanActive = false;
        _nativeGuiScanPending = false;
        _consecutiveEmptyIdleAbandons = 0;

        var sig = new ScannerOrientationSignals(
            Family: ScannerFamily.M500,
            BarcodeOnLeft: _barcodeOnLeft,
            TopIsUp: _topIsUp);

        var decision = _orientationDetector.ResolvePair(sig);
        // A dropped barcode expectation means the SDK orientation was never confirmed. Rotations
        // are forced to none and the session is flagged for verification instead of trusting the
        // default orientation bits.
        var orientationVerificationRequired = _barcodeExpectationDropped;
        var frontRotationValue = orientationVerificationRequired
            ? RotateFlipType.RotateNoneFlipNone
            : decision.FrontRotation;
        var backRotationValue = orientationVerificationRequired
            ? RotateFlipType.RotateNoneFlipNone
            : decision.BackRotation;

        var session = _accumulator.Build(
            frontRotationValue,
            backRotationValue,
            _m500Options.FaceUpPlacement,
            orientationVerificationRequired,
            BuildCaptureTimings());
        // Clearing the accumulator first makes any callback that arrives later for this cycle take
        // the no-accumulator path and stay out of the finished session.
        _accumulator = null;

        // Record the completion time for the health snapshot.
        Volatile.Write(ref _lastScanCompletedTicks, DateTime.UtcNow.Ticks);

        // Hold the next scan until the card leaves the scanner. Cleared by
        // the next WaitForScanWithStatusAsync once a "card out" reading
        // lands, or after the configured timeout.
        _awaitingCardRemoval = true;
        _removalWaitStartedTicks = Stopwatch.GetTimestamp();

        // A successful capture ends both wedge streaks, so escalation to a restart needs resets
        // with no capture between them.
        _consecutiveWedgedScans = 0;
        _consecutiveWedgeResets = 0;

        // The result is set before the ledger is logged. Continuations run asynchronously, so the
        // waiter never runs inside this lock.
        _scanTcs.TrySetResult(ScanWaitOutcome.Capture(session));

        EmitEventLedger("complete");

        _logger.LogDebug(
            "M500: scan complete, session {Id} (frontRotation={Front}, backRotation={Back})",
            session.SessionId, decision.FrontRotation, decision.BackRotation);
    }

    private CaptureTimings BuildCaptureTimings()
    {
        // Channel offsets are the first recorded ledger callback per event
        // type; a channel missing from the capped ledger reports null.
        int? FirstLedger(int sdkCode)
        {
            for (int i = 0; i < _eventLedger.Count; i++)
            {
                var entry = _eventLedger[i];
                var ms = entry.Ms;
                var code = entry.Code;
                // Ledger entries are in arrival order, so the first match is the earliest callback
                // of that code.
                if (code == sdkCode) return (int)ms;
            }

            return null;
        }

        int elapsedMs;
        if (_guiScanStartedTicks != 0)
        {
            var elapsed = Stopwatch.GetElapsedTime(_guiScanStartedTicks);
            elapsedMs = (int)elapsed.TotalMilliseconds;
        }
        else
        {
            elapsedMs = 0;
        }

        // sinceVis is measured from the GuiScan arm to VIS arrival; the
        // ledger is the fallback.
        int? sinceVisMs = null;
        // Stopwatch.GetElapsedTime(start, end) measures between the two timestamps, so this is the
        // arm-to-VIS delay, not the time until now. For example, an arm at t=0 and VIS at t=850ms
        // gives 850.
        if (_visArrivedTicks != 0 && _guiScanStartedTicks != 0)
        {
            var elapsed = Stopwatch.GetElapsedTime(_guiScanStartedTicks, _visArrivedTicks);
            sinceVisMs = (int)elapsed.TotalMilliseconds;
        }

        return new CaptureTimings(
            elapsedMs,
            sinceVisMs ?? FirstLedger(SdkEvRgbRdy),
            FirstLedger(SdkEvBcRdy),
            FirstLedger(SdkEvIrRdy),
            FirstLedger(SdkEvUvRdy),
            _barcodeExpectationDropped);
    }

    internal void DropBarcodeExpectationForTesting()
    {
        lock (_scanLock)
        {
            // This mirrors the budget monitor's DropBarcodeExpectation branch, including the
            // immediate completion check.
            if (_barcodeExpectationDropped) return;
            _barcodeExpectationDropped = true;
            _expectedEvents &= ~EvBcRdy;
            if (_m500Options.CompleteWithoutUvAfterBarcodeDrop)
            {
                _expectedEvents &= ~EvUvRdy;
            }
            if (_accumulator is not null && _scanTcs is not null &&
                (_receivedEvents & _expectedEvents) == _expectedEvents)
            {
                CompleteScan();
            }
        }
    }

    /// <summary>
    /// Complete the TCS after the SDK gave up without delivering a usable VIS
    /// image. Shared by the SDK-abort, hard-cap and SCAN_END-with-no-VIS
    /// paths; the outcome is classified as Idle or Failed.
    /// </summary>
    private void CompleteAbandon(string reason)
    {
        // CompleteAbandon is always called with _scanLock held; every field it touches is guarded
        // by that lock.
        if (_scanTcs is null) return;

        _scanActive = false;
        _accumulator = null;

        var eventSequence = new int[_eventLedger.Count];
        for (int i = 0; i < _eventLedger.Count; i++) { var entry = _eventLedger[i]; var code = entry.Code; eventSequence[i] = code; }
        var abandonStatus = M500AbandonClassifier.Classify(reason, eventSequence);

        // Any image channel received (VIS, IR or UV) means the SDK is still producing output, so
        // the scan is not counted as wedged and the next arm waits for the cycle to go quiet.
        var hadOtherImages = (_receivedEvents & (EvRgbRdy | EvIrRdy | EvUvRdy)) != 0;

        // Wedge watchdog — failed abandons only.
        if (abandonStatus == ScanWaitStatus.Failed)
        {
            var wedgeDecision = M500WedgePolicy.EvaluatePostScan(
                _consecutiveWedgedScans,
                hadOtherImages,
                WedgedScanResetThreshold);
            _consecutiveWedgedScans = wedgeDecision.NextCount;
            if (wedgeDecision.ShouldReset)
            {
                _wedgeResetPending = true;
            }
        }

        EmitEventLedger(reason);

        var waitedSdkCallback = hadOtherImages;
        var mustReleaseNextScan =
            string.Equals(reason, "sdk-abort", StringComparison.Ordinal) ||
            string.Equals(reason, "scan-end-no-vis", StringComparison.Ordinal);
        // When images arrived, the native cycle may still be emitting callbacks. The quiet gate
        // holds the next GuiScan until a terminal callback arrives. For sdk-abort and
        // scan-end-no-vis the terminal has already been seen, so the gate is opened immediately.
        if (waitedSdkCallback)
        {
            ArmSdkQuietGate();
            if (mustReleaseNextScan)
            {
                _sdkQuietGate!.TrySetResult();
            }
        }

        // After a terminal-style abandon the old arm is finished, so the next scan must issue a
        // fresh GuiScan.
        if (mustReleaseNextScan)
        {
            _nativeGuiScanPending = false;
            _consecutiveEmptyIdleAbandons = 0;
        }
        else if (abandonStatus == ScanWaitStatus.Idle && !waitedSdkCallback)
        {
            // Require consecutive empty idle abandons before clearing the
            // pending arm so the next scan re-issues GuiScan.
            _consecutiveEmptyIdleAbandons++;
            if (_consecutiveEmptyIdleAbandons >= EmptyIdlePendingReArmThreshold)
            {
                _logger.Log(
                    eventSequence.Length != 0 ? LogLevel.Information : LogLevel.Debug,
                    "M500: {Count} consecutive empty idle hard-caps with pending GuiScan; clearing arm so next prologue re-issues GuiScan (sdkEvents={SdkEvents})",
                    _consecutiveEmptyIdleAbandons,
                    eventSequence.Length);
                _nativeGuiScanPending = false;
                _consecutiveEmptyIdleAbandons = 0;
            }
        }
        else
        {
            _consecutiveEmptyIdleAbandons = 0;
        }

        // Using TrySetResult means a TCS already completed by cancellation or Dispose is left
        // unchanged.
        _scanTcs.TrySetResult(
            abandonStatus == ScanWaitStatus.Idle
                ? ScanWaitOutcome.Idle
                : ScanWaitOutcome.Failed);
    }

    private void ArmSdkQuietGate()
    {
        _sdkQuietGate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    internal Task ArmSdkQuietGateForTesting()
    {
        lock (_scanLock)
        {
            ArmSdkQuietGate();
            return _sdkQuietGate!.Task;
        }
    }

    internal Task? GetSdkQuietGateTaskForTesting()
    {
        lock (_scanLock)
        {
            return _sdkQuietGate?.Task;
        }
    }

    internal void DispatchEventForTesting(int eventCode) => OnM500Event(eventCode);

    internal void InjectImageChannelForTesting(int syntheticEventFlag)
    {
        lock (_scanLock)
        {
            if (_accumulator is null || _scanTcs is null) return;

            // Install a tiny valid JPEG stub for each requested channel.
            byte[] stubJpeg = { 0xFF, 0xD8, 0xFF, 0xD9 };

            if ((syntheticEventFlag & EvRgbRdy) != 0)
            {
                _accumulator.SetVisFrontImage(stubJpeg);
                _accumulator.SetVisBackImage(stubJpeg);
                if (_visArrivedTicks == 0)
                {
                    _visArrivedTicks = Stopwatch.GetTimestamp();
                }
            }
            if ((syntheticEventFlag & EvIrRdy) != 0)
            {
                _accumulator.SetIrFrontImage(stubJpeg);
                _accumulator.SetIrBackImage(stubJpeg);
            }
            if ((syntheticEventFlag & EvUvRdy) != 0)
            {
                _accumulator.SetUvFrontImage(stubJpeg);
                _accumulator.SetUvBackImage(stubJpeg);
            }

            _receivedEvents |= syntheticEventFlag;
            if ((_receivedEvents & _expectedEvents) == _expectedEvents)
            {
                CompleteScan();
            }
        }
    }

    internal Task<ScanWaitOutcome> StartScanForTesting(bool armNativeGuiScanPending = true)
    {
        lock (_scanLock)
        {
            var tcs = new TaskCompletionSource<ScanWaitOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
            _scanTcs = tcs;
            _accumulator = new ScanAccumulator(ScannerFamily.M500, _normalizer);
            _scanActive = true;
            _receivedEvents = 0;
            _expectedEvents = EvBcRdy | EvRgbRdy | EvIrRdy | EvUvRdy;
            _barcodeOnLeft = false;
            _topIsUp = true;
            _visArrivedTicks = 0;
            _barcodeExpectationDropped = false;
            _firstEventLogged = false;
            _eventLedger.Clear();
            // Unlike the real start path, the arm timestamp is set here without any native call.
            _guiScanStartedTicks = Stopwatch.GetTimestamp();
            if (armNativeGuiScanPending)
            {
                _nativeGuiScanPending = true;
                _consecutiveEmptyIdleAbandons = 0;
            }
            Interlocked.Exchange(ref _scanStartedRaisedForCurrentScan, 0);
            return tcs.Task;
        }
    }

    internal bool CurrentCycleWouldBeIdleForTesting()
    {
        lock (_scanLock)
        {
            return CurrentCycleWouldBeIdle();
        }
    }

    internal bool IsNativeGuiScanPendingForTesting()
    {
        lock (_scanLock)
        {
            return _nativeGuiScanPending;
        }
    }

    internal bool WouldIssueGuiScanForTesting()
    {
        lock (_scanLock)
        {
            return !_nativeGuiScanPending;
        }
    }

    internal void IssueNativeGuiScanForTesting(Action nativeGuiScan)
    {
        IssueNativeGuiScan(nativeGuiScan);
    }

    internal void CompleteAbandonForTesting(string reason)
    {
        lock (_scanLock)
        {
            CompleteAbandon(reason);
        }
    }

    // Per-scan bulk dump of every native callback fired during the scan.
    // One summary line per scan keeps the log volume bounded while
    // preserving the full sequence for post-mortems.
    private void EmitEventLedger(string outcome)
    {
        // The guard skips building the ledger string when debug logging is off.
        if (!_logger.IsEnabled(LogLevel.Debug))
        {
            return;
        }

        if (_eventLedger.Count == 0)
        {
            _logger.LogDebug(
                "M500: scan event sequence ({Outcome}): no events received",
                outcome);
            return;
        }

        var sb = new StringBuilder(_eventLedger.Count * 24);
        for (int i = 0; i < _eventLedger.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            var entry = _eventLedger[i];
            var ms = entry.Ms;
            var code = entry.Code;
            sb.Append("t=").Append(ms).Append("ms ev=0x").Append(code.ToString("X"));
        }
        _logger.LogDebug(
            "M500: scan event sequence ({Outcome}, {Count} events): {Sequence}",
            outcome, _eventLedger.Count, sb.ToString());
    }

    private void RaiseStatusChanged(bool connected, string message)
    {
        StatusChanged?.Invoke(this, new ScannerStatusChangedEventArgs
        {
            Family = ScannerFamily.M500,
            IsConnected = connected,
            StatusMessage = message,
        });
    }

    /// <summary>
    /// Isolated P/Invoke surface for the M500 native DLL.
    /// </summary>
    internal static class M500Dll
    {
        private const string DllName = "M500dll.dll";

        // Strong reference to the registered callback so the marshalled
        // delegate is not collected.
        private static AppDel? _callbackRef;

        // iOrient bits.
        private const int OrientTopIsUpBit = 0x1;
        private const int OrientBarcodeOnLeftBit = 0x2;

        [DllImport(DllName, EntryPoint = "M500_Init", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Init(int arg);

        [DllImport(DllName, EntryPoint = "M500_RegNewScanCB", CallingConvention = CallingConvention.Cdecl)]
        private static extern int RegNewScanCB(AppDel del);

        [DllImport(DllName, EntryPoint = "M500_LogIn", CallingConvention = CallingConvention.Cdecl)]
        public static extern int LogIn([MarshalAs(UnmanagedType.I1)] bool login);

        [DllImport(DllName, EntryPoint = "M500_ScanMode", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ScanMode(int mode);

        [DllImport(DllName, EntryPoint = "M500_GuiScan", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GuiScan();

        [DllImport(DllName, EntryPoint = "M500_Close", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Close();

        [DllImport(DllName, EntryPoint = "M500_UseAssureID", CallingConvention = CallingConvention.Cdecl)]
        public static extern int UseAssureId(int options);

        [DllImport(DllName, EntryPoint = "M500_IrEnhance", CallingConvention = CallingConvention.Cdecl)]
        public static extern int IrEnhance([MarshalAs(UnmanagedType.I1)] bool enable);

        [DllImport(DllName, EntryPoint = "M500_UvEnhance", CallingConvention = CallingConvention.Cdecl)]
        public static extern int UvEnhance([MarshalAs(UnmanagedType.I1)] bool enable);

        [DllImport(DllName, EntryPoint = "M500_SetIllumOpt", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetIllumOpt(int options);

        [DllImport(DllName, EntryPoint = "M500_SetLogPath", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern void SetLogPath([MarshalAs(UnmanagedType.LPStr)] string path);

        [DllImport(DllName, EntryPoint = "M500_UpdateStatus", CallingConvention = CallingConvention.Cdecl)]
        public static extern void UpdateStatus(out M500_STATUS status);

        // M500_GetImg* return pointers to internal SDK buffers; the bytes are
        // copied inside HandleImageReady (see ImageConversion.CopyNativePixels).
        // Do NOT hold onto the pointer beyond the copy.
        [DllImport(DllName, EntryPoint = "M500_GetImgNatFr", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint GetImgNatFr();

        [DllImport(DllName, EntryPoint = "M500_GetImgNatBk", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint GetImgNatBk();

        [DllImport(DllName, EntryPoint = "M500_GetImgIrFr", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint GetImgIrFr();

        [DllImport(DllName, EntryPoint = "M500_GetImgIrBk", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint GetImgIrBk();

        [DllImport(DllName, EntryPoint = "M500_GetImgUvFr", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint GetImgUvFr();

        [DllImport(DllName, EntryPoint = "M500_GetImgUvBk", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint GetImgUvBk();

        [DllImport(DllName, EntryPoint = "M500_GetBC", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetBC(nint bc);

        // Register the .NET callback and keep a strong reference to it.
        public static int RegisterCallback(AppDel cb)
        {
            // The static reference keeps the registered delegate reachable even if the instance
            // field is replaced. Without it, the GC could collect a delegate the DLL still calls.
            _callbackRef = cb;
            return RegNewScanCB(cb);
        }

        /// <summary>
        /// One round-trip into the native DLL for barcode + orientation.
        /// Returns null if reading the barcode buffer failed.
        /// </summary>
        public static M500BarcodeResult? GetBarcode()
        {
            // The buffer is the struct size plus 512 spare bytes and is zero-filled, so any field
            // the DLL leaves unwritten reads as zero. With no barcode written, the length reads 0
            // and the text comes back empty.
            var structSize = Marshal.SizeOf(typeof(M500_BC_Struct));
            nint buffer = IntPtr.Zero;
            try
            {
                buffer = Marshal.AllocHGlobal(structSize + 512);
                for (int i = 0; i < structSize + 512; i++)
                {
                    Marshal.WriteByte(buffer, i, 0);
                }

                GetBC(buffer);

                var d2Offset = Marshal.OffsetOf<M500_BC_Struct>("d2").ToInt32();
                var orientOffset = Marshal.OffsetOf<M500_BC_Struct>("iOrient").ToInt32();
                var orient = Marshal.ReadInt32(buffer, orientOffset);
                // Orientation is read from iOrient bits. Bit 0x1 means top is up and bit 0x2 means
                // the barcode is on the left; for example, 0x3 means both.
                var topIsUp = (orient & OrientTopIsUpBit) != 0;
                var barcodeOnLeft = (orient & OrientBarcodeOnLeftBit) != 0;

                // The 2D length is read from the first short of d2 (nLen). Values at or below
                // zero, or above the 3032-byte BcAry capacity, are treated as "no symbol" so the
                // copy can never run past the array.
                var length = Marshal.ReadInt16(buffer, d2Offset);
                if (length <= 0 || length > 3032)
                {
                    // No 2D symbol present — return orientation only with empty text.
                    return new M500BarcodeResult(
                        BarcodeText: string.Empty,
                        BarcodeOnLeft: barcodeOnLeft,
                        TopIsUp: topIsUp);
                }

                var bcAryStart = d2Offset + Marshal.OffsetOf<BC_2D>("BcAry").ToInt32();
                var bytes = new byte[length];
                Marshal.Copy(IntPtr.Add(buffer, bcAryStart), bytes, 0, length);
                // Trailing NULs are trimmed, so a length that includes terminators still yields
                // clean text.
                var text = Encoding.ASCII.GetString(bytes).TrimEnd('\0');

                return new M500BarcodeResult(
                    BarcodeText: text,
                    BarcodeOnLeft: barcodeOnLeft,
                    TopIsUp: topIsUp);
            }
            catch (Exception)
            {
                // Treat a failed read as "no barcode data".
                return null;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }

        /// <summary>
        /// Orientation + barcode result for a single barcode callback.
        /// </summary>
        public readonly record struct M500BarcodeResult(
            string BarcodeText,
            bool BarcodeOnLeft,
            bool TopIsUp);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void AppDel(int eventCode);

        /// <summary>
        /// Pack = 1 makes these layouts byte-packed, so OffsetOf gives offsets that match the DLL's
        /// packed structs. Changing the field order or sizes shifts every offset read in
        /// GetBarcode.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private unsafe struct BC_1D
        {
            public short nLen;
            public short nSymbol;
            public short nQuality;
            public short nProgCB;
            public short nDecMS;
            public fixed byte cResv[6];
            public fixed byte BcAry[96];
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private unsafe struct BC_2D
        {
            public short nLen;
            public short nSymbol;
            public short nQuality;
            public short nProgCB;
            public short nDecMS;
            public byte Rows;
            public byte Cols;
            public byte EccLev;
            public byte WrongCW;
            public byte MisedCW;
            public byte Reserved;
            public fixed byte BcAry[3032];
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private unsafe struct M500_BC_Struct
        {
            public BC_1D d1;
            public BC_2D d2;
            public int iMajor;
            public int iMinor;
            public int iOrient;
            public int iTry;
            public fixed byte cModel[8];
        }

        public struct M500_STATUS
        {
            public ushort wRunState;
            public ushort wScnSte;
            public ushort wResetEn;
            public ushort wSensors;
            public ushort wScnTmo;
            public short n1stSensor;
            public ushort wBegMagScn;
            public ushort wEndMagScn;
            public ushort wBegRgbScn;
            public ushort wEndRgbScn;
            public ushort wBegIrScan;
            public ushort wEndIrScan;
            public ushort wBegUvScan;
            public ushort wEndUvScan;
            public ushort wRgbWd;
            public ushort wRgbHtFr;
            public ushort wRgbHtBk;
            public float fScanWdRgb;
            public float fScanWdIr;
            public float fScanWdUv;
            public uint wMsrLine;
            public uint wRgbLine;
            public uint wIrLine;
            public uint wUvLine;
            public uint dwUpCount;
            public uint dwUndefDH;
            public uint dwScanCount;
            public ushort wRgbBeg;
            public ushort wRgbEnd;
        }
    }
}
