/*
 * Drives a full-page document reader through the MMM.Readers SDK and turns its callbacks into one
 * CapturedSession per scan. WaitForScanAsync loads the SDK on a dedicated SDK thread on first use.
 * It then waits for the settings-initialised event, which applies reader settings and completes a
 * shared TaskCompletionSource, and installs a fresh per-scan TaskCompletionSource for the
 * callbacks to complete. Data and event callbacks are marshalled onto the SDK thread and
 * converted: bitmaps become JPEG, and codeline and AAMVA structs become managed records. They are
 * fed under _scanLock into a NorvevoDocumentAssembly, whose returned commands arm or cancel a
 * one-shot pairing timer, emit the session or abort the scan. Connectivity comes from SDK events
 * plus an optional USB presence monitor and is published through StatusChanged, while an optional
 * watchdog receives heartbeats during long waits.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scoring;
using Microsoft.Extensions.Logging;
using MMM.Readers;
using MMM.Readers.FullPage;
using FullPage = MMM.Readers.FullPage;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Imaging;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

public sealed class NorvevoScanner : IScanner, IDisposable
{
    /// <summary>
    /// Interval between watchdog heartbeats while a scan wait is pending; a wait lasting 75 s
    /// pulses at its start and again at 30 s and 60 s.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);

    private readonly string _sdkPath;
    /// <summary>
    /// Semaphore held around Reader.Initialise, with its wait bounded to 30 seconds in
    /// InitializeFullPageReader.
    /// </summary>
    private readonly WdapiSemaphore _wdapiSem;
    private readonly IImageNormalizer _normalizer;
    private readonly IScannerOrientationDetector _orientationDetector;
    /// <summary>
    /// Dedicated thread that SDK work is marshalled onto: initialisation, dispose-time shutdown,
    /// the callback helpers and pairing-timer ticks all go through its Invoke.
    /// </summary>
    private readonly INorvevoSdkThread _sdkThread;
    private readonly PipelineEvents? _pipelineEvents;
    private readonly TimeSpan _settingsInitTimeout;
    private readonly WatchdogService? _watchdog;
    private readonly ILogger<NorvevoScanner> _logger;
    private readonly NorvevoDocumentAssembly _assembly;
    private readonly ScannerOptions _scannerOptions;
    private readonly IScannerUsbPresenceMonitor? _usbMonitor;
    private readonly EventHandler<ScannerUsbPresenceChangedEventArgs>? _usbPresenceHandler;

    /// <summary>
    /// Callback delegates handed to Reader.Initialise. Holding them in fields keeps them reachable
    /// while the SDK holds them, and Dispose clears them only after its shutdown attempt.
    /// </summary>
    private FullPage.DataDelegate? _dataCallback;
    private FullPage.EventDelegate? _eventCallback;
    private ErrorDelegate? _errorCallback;
    private FullPage.CertificateDelegate? _certCallback;

    /// <summary>
    /// Readiness flags are written from the SDK thread, the USB monitor and Dispose, and read by
    /// the scan loop, hence volatile. _sdkLibraryLoaded is set only after Initialise plus scanner
    /// selection succeed. _readerSettingsApplied is set only after settings were pushed on
    /// SETTINGS_INITIALISED, and _sdkReady follows connect and disconnect events.
    /// </summary>
    private volatile bool _sdkLibraryLoaded;
    private volatile bool _readerSettingsApplied;
    private volatile bool _sdkReady;
    private volatile bool _usbPresent;
    private volatile bool _docOnWindow;
    private volatile bool _disposed;

    private readonly INorvevoCaptureState? _captureState;
    /// <summary>
    /// Written through the out parameter of PreInitShutdownPolicy.ShouldInvoke, so the policy alone
    /// decides whether a later init attempt may issue the pre-init shutdown again.
    /// </summary>
    private bool _preInitShutdownAttempted;
    private readonly IDirtyShutdownSignal? _dirtyShutdownSignal;

    /// <summary>
    /// Shared waiter for the settings-initialised event. WaitForSettingsAppliedAsync creates it on
    /// demand, and ApplyReaderSettings completes and clears it; both swap it under _scanLock.
    /// </summary>
    private TaskCompletionSource<bool>? _settingsAppliedTcs;
    /// <summary>
    /// Completion source of the scan currently awaited. Whoever completes it first takes it and
    /// nulls the field under _scanLock, so later emit or abort commands find null and complete
    /// nothing.
    /// </summary>
    private TaskCompletionSource<CapturedSession?>? _scanTcs;

    /// <summary>
    /// One-shot timer armed by an ArmPairingTimer command; created and disposed under _scanLock.
    /// </summary>
    private Timer? _pairingTimer;
    private EventHandler<ScanOperatorGestureEventArgs>? _operatorGestureHandler;
    /// <summary>
    /// 0/1 flag for RaiseScanStartedOnce, reset to 0 each time a new scan wait begins.
    /// </summary>
    private int _scanStartedRaisedForCurrentScan;

    /// <summary>
    /// Win32 call used to add the SDK folder to the native DLL search path before the SDK is first
    /// touched.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetDllDirectory(string lpPathName);

    public ScannerFamily Family => ScannerFamily.Norvevo;
    public bool CountsTowardConnectivityHealth => true;
    /// <summary>
    /// Status-aware waiting is delegated to the shared ScannerDefaults helper, which is given this
    /// instance.
    /// </summary>
    public Task<ScanWaitOutcome> WaitForScanWithStatusAsync(CancellationToken ct) => ScannerDefaults.WaitForScanWithStatusAsync(this, ct);
    /// <summary>
    /// Reset does no work and reports false. CancelPendingWait and the ScanAbandoned accessors are
    /// empty for this reader.
    /// </summary>
    public Task<bool> ResetAsync(CancellationToken ct) => Task.FromResult(false);
    public void CancelPendingWait() { }
    public event EventHandler? ScanAbandoned { add { } remove { } }
    public string DisplayName => "Norvevo MMMReader";
    // Device genuinely present (SDK up AND, when a monitor is
    // wired, a Norvevo device currently enumerates on USB).
    public bool IsConnected => _sdkReady && (_usbMonitor is null || _usbPresent);
    /// <summary>
    /// Tracks the latest on-window or off-window event; Dispose does not change it.
    /// </summary>
    internal bool IsDocumentOnWindow => _docOnWindow;
    public event EventHandler<ScannerStatusChangedEventArgs>? StatusChanged;
    public event EventHandler? ScanStarted;

    /// <summary>
    /// Guards the assembly inputs, _scanTcs, _settingsAppliedTcs, the pairing timer and the
    /// per-scan reset. Every call that feeds the assembly (Reset and the On… methods) is made while
    /// holding it, whether it comes from an SDK callback, a timer tick, an operator gesture,
    /// cancellation or Dispose.
    /// </summary>
    private readonly object _scanLock = new();

    public NorvevoScanner(
        string sdkPath,
        WdapiSemaphore wdapiSem,
        IImageNormalizer normalizer,
        IScannerOrientationDetector orientationDetector,
        INorvevoSdkThread sdkThread,
        ILogger<NorvevoScanner> logger,
        WatchdogService? watchdog = null,
        PipelineEvents? pipelineEvents = null,
        IOptions<ScannerOptions>? scannerOptions = null,
        IScannerUsbPresenceMonitor? usbMonitor = null,
        INorvevoCaptureState? captureState = null,
        IDirtyShutdownSignal? dirtyShutdownSignal = null)
    {
        _sdkPath = sdkPath;
        _wdapiSem = wdapiSem;
        _normalizer = normalizer;
        _orientationDetector = orientationDetector;
        _sdkThread = sdkThread;
        _watchdog = watchdog;
        _pipelineEvents = pipelineEvents;
        _logger = logger;
        _captureState = captureState;
        _dirtyShutdownSignal = dirtyShutdownSignal;
        // Missing options fall back to defaults. Each window below is clamped to at least one
        // second, so a configured 0 or negative value becomes 1 s.
        _scannerOptions = scannerOptions?.Value ?? new ScannerOptions();
        var pairingWindow = TimeSpan.FromSeconds(Math.Max(1, _scannerOptions.NorvevoPairingWindowSeconds));
        var imagesOnlyPairingWindow = TimeSpan.FromSeconds(Math.Max(1, _scannerOptions.NorvevoImagesOnlyPairingWindowSeconds));
        _settingsInitTimeout = TimeSpan.FromSeconds(Math.Max(1, _scannerOptions.NorvevoSettingsInitTimeoutSeconds));
        // The assembly receives both pairing windows; the short one is reached through a command's
        // PairingWindowOverride in HandleAssemblyCommand.
        _assembly = new NorvevoDocumentAssembly(normalizer, orientationDetector, pipelineEvents, pairingWindow, imagesOnlyPairingWindow, logger);
        _usbMonitor = usbMonitor;
        if (_usbMonitor is not null)
        {
            // Presence is read from the monitor before subscribing, so IsConnected reflects USB
            // state before the first presence event arrives.
            _usbPresent = _usbMonitor.IsNorvevoPresent;
            _usbPresenceHandler = OnUsbPresenceChanged;
            _usbMonitor.PresenceChanged += _usbPresenceHandler;
        }
    }

    private void OnUsbPresenceChanged(object? sender, ScannerUsbPresenceChangedEventArgs args)
    {
        // Presence changes for other scanner families are ignored.
        if (args.Family != ScannerFamily.Norvevo) return;
        // A disposed scanner projects no status, even if a USB event still
        // reaches it after Dispose.
        if (_disposed) return;
        // Status is raised with the combined IsConnected value, so a USB arrival while the SDK is
        // down still reports disconnected.
        _usbPresent = args.IsPresent;
        RaiseStatusChanged(IsConnected, args.IsPresent ? "USB present" : "USB removed");
    }

    public async Task<CapturedSession?> WaitForScanAsync(CancellationToken ct)
    {
        // A first call, or a call after a failed init or after Dispose, loads the SDK
        // synchronously on the SDK thread.
        if (!_sdkLibraryLoaded)
        {
            InitSdk();
            if (!_sdkLibraryLoaded)
            {
                // A failed load waits two seconds and returns null, so a caller looping on this
                // method retries init at most every two seconds. A cancellation during the delay
                // throws instead.
                await Task.Delay(2000, ct);
                return null;
            }
        }

        // Reader settings are applied by the SETTINGS_INITIALISED event rather than by init, so
        // the scan waits for that event, bounded by _settingsInitTimeout.
        if (!_readerSettingsApplied)
        {
            var settingsOk = await WaitForSettingsAppliedAsync(ct).ConfigureAwait(false);
            if (!settingsOk)
            {
                _logger.LogError("Norvevo SETTINGS_INITIALISED did not arrive within {Timeout}; marking scanner disconnected so the loop can retry", _settingsInitTimeout);
                // _sdkLibraryLoaded stays true, so the next call skips init and only waits for
                // settings again.
                _sdkReady = false;
                RaiseStatusChanged(false, "SETTINGS_INITIALISED timeout");
                return null;
            }
        }

        TaskCompletionSource<CapturedSession?> scanTcs;
        // Four steps run under one lock hold, so no callback sees a mix of old and new scan state:
        // installing the new source, resetting the assembly, dropping any pairing timer and
        // re-arming the scan-started flag. RunContinuationsAsynchronously keeps this method's
        // continuation from running inline on the thread that completes the source, usually the
        // SDK thread.
        lock (_scanLock)
        {
            scanTcs = new TaskCompletionSource<CapturedSession?>(TaskCreationOptions.RunContinuationsAsynchronously);
            _scanTcs = scanTcs;
            _assembly.Reset();
            CancelPairingTimerLocked();
            Interlocked.Exchange(ref _scanStartedRaisedForCurrentScan, 0);
        }

        // Operator confirm and cancel gestures are heard only during this wait; the finally block
        // removes the handler.
        SubscribeOperatorGestures();

        // The callback runs on the thread that cancels ct. Because cancellationFallback is true,
        // an AbortScan answer cancels the source and the awaits below throw. An EmitSession answer
        // still returns whatever session the assembly built.
        using var cancellationRegistration = ct.Register(() =>
        {
            // Route user cancellation through the assembly so it decides whether
            // the data captured so far still becomes a session.
            AssemblyCommand cancelCommand;
            lock (_scanLock) { cancelCommand = _assembly.OnWaitCancelled(); }
            HandleAssemblyCommand(cancelCommand, cancellationFallback: true);
        });

        try
        {
            // This await returns when the scan completes or ct is cancelled. The second await then
            // yields the session or null, or rethrows the cancellation set by the registration
            // above.
            await AwaitWithHeartbeatAsync(scanTcs.Task, ct).ConfigureAwait(false);

            return await scanTcs.Task.ConfigureAwait(false);
        }
        finally
        {
            // Runs on every exit, cancellation included, so neither the gesture handler nor a
            // pairing timer outlives the wait.
            UnsubscribeOperatorGestures();
            CancelPairingTimer();
        }
    }

    /// <summary>
    /// Awaits until <see cref="_readerSettingsApplied"/> is true, or until
    /// the settings-init timeout elapses. Returns true if the
    /// SETTINGS_INITIALISED event fired in time; false on timeout.
    /// </summary>
    private Task<bool> WaitForSettingsAppliedAsync(CancellationToken ct)
    {
        TaskCompletionSource<bool> tcs;
        lock (_scanLock)
        {
            // The flag check and the waiter creation happen under the lock that
            // ApplyReaderSettings takes to clear the waiter. A caller therefore either gets true
            // at once or receives the very source ApplyReaderSettings will complete.
            if (_readerSettingsApplied) return Task.FromResult(true);
            // An incomplete source is reused, so concurrent waiters share one outcome. A completed
            // one, such as a timed-out false, is replaced so a new wait is not answered by a stale
            // result.
            if (_settingsAppliedTcs is null || _settingsAppliedTcs.Task.IsCompleted)
            {
                _settingsAppliedTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            tcs = _settingsAppliedTcs;
        }

        return AwaitWithTimeoutAsync(tcs, _settingsInitTimeout, ct);
    }

    /// <summary>
    /// Bounds <paramref name="tcs"/> by <paramref name="timeout"/>. Returns
    /// the TCS outcome on completion, or false if either the timer fires or
    /// <paramref name="ct"/> is cancelled.
    /// </summary>
    private static async Task<bool> AwaitWithTimeoutAsync(TaskCompletionSource<bool> tcs, TimeSpan timeout, CancellationToken ct)
    {
        // The linked source fires on either the caller's token or the CancelAfter timer, and its
        // registration completes the source with false. Both cases therefore become a plain false
        // return. Example: with a 10 s timeout and no event, after 10 s the registration sets
        // false and the await returns false; if true was set first, TrySetResult(false) changes
        // nothing.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var registration = linkedCts.Token.Register(() => tcs.TrySetResult(false));

        try
        {
            linkedCts.CancelAfter(timeout);
            return await tcs.Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs <paramref name="scanTask"/> alongside a periodic watchdog heartbeat that
    /// pulses until the scan completes or <paramref name="ct"/> cancels.
    /// Cancellation ends the heartbeat loop quietly.
    /// </summary>
    private async Task AwaitWithHeartbeatAsync(Task<CapturedSession?> scanTask, CancellationToken ct)
    {
        // Without a watchdog the scan is awaited directly; with one, the scan is raced against
        // each 30 s tick.
        if (_watchdog is null)
        {
            await scanTask.ConfigureAwait(false);
            return;
        }

        using var timer = new PeriodicTimer(HeartbeatInterval);
        // Pulsed once up front, so the watchdog is fed even when the scan finishes before the
        // first tick.
        _watchdog.PulseScannerHeartbeat();

        while (!scanTask.IsCompleted)
        {
            try
            {
                // A fresh tick task is taken each round. WhenAny returns the first finisher
                // without throwing, even when the finisher is a cancelled tick.
                var tickTask = timer.WaitForNextTickAsync(ct).AsTask();
                var winner = await Task.WhenAny(scanTask, tickTask).ConfigureAwait(false);
                // A cancelled tick does not throw here; left to loop, it would spin on the
                // cancelling thread before the scan's own cancellation completes it.
                if (ReferenceEquals(winner, scanTask) || ct.IsCancellationRequested)
                {
                    return;
                }

                // Only a tick that finished before the scan reaches here, giving one pulse per
                // interval.
                _watchdog.PulseScannerHeartbeat();
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    public void Dispose()
    {
        // Set first, so USB presence events arriving during teardown are ignored.
        _disposed = true;
        // Capture state is marked idle whether or not a document is on the window.
        _captureState?.MarkIdle();
        if (_usbMonitor is not null && _usbPresenceHandler is not null)
        {
            _usbMonitor.PresenceChanged -= _usbPresenceHandler;
        }
        // Shutdown is attempted only after a successful init, and only through the SDK thread
        // while that thread still runs. A throw is logged at debug level so teardown continues.
        if (_sdkLibraryLoaded)
        {
            try
            {
                if (_sdkThread.IsRunning)
                {
                    // Marshal Reader.Shutdown to the SDK STA thread.
                    _sdkThread.Invoke(ShutdownReaderOnThread);
                }
                else
                {
                    _logger.LogDebug("Norvevo SDK STA dispatcher already stopped; skipping Reader.Shutdown");
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Reader.Shutdown threw during dispose");
            }
        }

        // Clearing these makes IsConnected false, and a later WaitForScanAsync on this instance
        // would run init again from scratch.
        _sdkLibraryLoaded = false;
        _readerSettingsApplied = false;
        _sdkReady = false;
        UnsubscribeOperatorGestures();
        // Pending waiters are released under the lock: a scan wait gets null and a settings wait
        // gets false, so neither stays blocked after Dispose.
        lock (_scanLock)
        {
            CancelPairingTimerLocked();
            _scanTcs?.TrySetResult(null);
            _settingsAppliedTcs?.TrySetResult(false);
            _assembly.Reset();
        }
        // The delegates are dropped only after the shutdown attempt above, so they stay referenced
        // throughout the shutdown call.
        _dataCallback = null;
        _eventCallback = null;
        _errorCallback = null;
        _certCallback = null;
    }

    /// <summary>
    /// Reader.Shutdown touches native wdapi/COM state — marshal onto the SDK STA thread.
    /// </summary>
    private void ShutdownReaderOnThread()
    {
        // Called directly, without Invoke, from the pre-init and recovery paths, which already run
        // on the SDK thread inside InitSdkOnThread; Dispose reaches it through _sdkThread.Invoke.
        FullPage.Reader.Shutdown();
    }

    private void TryPreInitShutdownIfDirtyBoot()
    {
        // The policy decides from the attempted flag, the option, the presence of a dirty-shutdown
        // signal and that signal's value. It also returns the updated attempted flag, which is
        // stored straight back into the field.
        var decisionActive = PreInitShutdownPolicy.ShouldInvoke(
            alreadyAttempted: _preInitShutdownAttempted,
            optionEnabled: _scannerOptions.NorvevoPreInitShutdownOnDirtyBoot,
            hasSignal: _dirtyShutdownSignal is not null,
            isDirtyShutdown: _dirtyShutdownSignal?.IsDirtyShutdown ?? false,
            nextAttempted: out _preInitShutdownAttempted);
        if (!decisionActive) return;

        try
        {
            _logger.LogInformation("SC-05: issuing pre-Initialise Reader.Shutdown to clear stale wdapi state (warm boot after dirty shutdown)");
            // This already runs on the SDK thread, inside InitializeFullPageReader, so the
            // shutdown is called directly. A throw is only logged, and Initialise with its own
            // recovery path still runs.
            ShutdownReaderOnThread();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SC-05: pre-Initialise Reader.Shutdown threw; continuing to Initialise anyway");
        }
    }

    private void InitSdk()
    {
        // Returns only after the SDK thread has finished the attempt, so WaitForScanAsync can read
        // _sdkLibraryLoaded right afterwards.
        _sdkThread.Invoke(InitSdkOnThread);
    }

    private void InitSdkOnThread()
    {
        try
        {
            // Puts the SDK folder on the native DLL search path, so native dependencies are looked
            // up there.
            SetDllDirectory(_sdkPath);

            var dllPath = Path.Combine(_sdkPath, "MMMReaderDotNet50.dll");
            // A missing managed wrapper ends init early with the flags still false, so
            // WaitForScanAsync falls into its two-second retry.
            if (!File.Exists(dllPath))
            {
                _logger.LogError("MMMReaderDotNet50.dll not found in {Path}", _sdkPath);
                return;
            }

            // A root ini failure is only logged; Initialise is still attempted with whatever
            // configuration the SDK resolves.
            var rootIniResult = MMM.Readers.Modules.Reader.SetRootIniFile(_sdkPath);
            if (rootIniResult != ErrorCode.NoError)
            {
                _logger.LogWarning("SetRootIniFile({Path}) returned {Err}", _sdkPath, rootIniResult);
            }

            // Order matters: Initialise registers the callbacks before a scanner is enumerated and
            // selected. Either step throws on failure and lands in the catch, leaving
            // _sdkLibraryLoaded false.
            InitializeFullPageReader();
            EnumerateAndSelectScanner();

            // Loaded and ready are set only after both steps succeed. Settings stay pending until
            // the SETTINGS_INITIALISED event calls ApplyReaderSettings.
            _sdkLibraryLoaded = true;
            _sdkReady = true;
            RaiseStatusChanged(IsConnected, "SDK initialized; awaiting SETTINGS_INITIALISED");
            _logger.LogInformation("Norvevo SDK initialized from {Path}; DataSendSet will apply on SETTINGS_INITIALISED", dllPath);
        }
        catch (Exception ex)
        {
            // Any failure leaves _sdkLibraryLoaded false, so the next WaitForScanAsync retries the
            // whole init.
            _logger.LogError(ex, "Norvevo SDK initialization failed");
            _sdkReady = false;
        }
    }

    private void ApplyReaderSettings()
    {
        // Runs on the SDK thread from the SETTINGS_INITIALISED event, as a read-modify-write:
        // current settings are fetched, selected bits are changed and the whole structure is
        // written back. Bits the .ini set that are not touched here are kept. Any early return or
        // throw leaves _readerSettingsApplied false, and the scan wait then times out.
        var settings = default(ReaderSettings);
        try
        {
            var getResult = FullPage.Reader.GetSettings(ref settings);
            if (getResult != ErrorCode.NoError)
            {
                _logger.LogError("Reader.GetSettings returned {Err} -- settings struct mismatch? Verify libs\\Norvevo\\MMMReaderDotNet50.dll matches the installed Norvevo SDK version.", getResult);
                return;
            }

            // Capture the SDK-loaded PhotoImage bit (0x20 in special) BEFORE
            // our own bits are applied below, so the value the .ini armed is
            // still visible. When the vendor photo-crop path is enabled a
            // missing bit is logged as an Error.
            var photoImageSourceBit = (settings.puDataToSend.special & 0x20) != 0;
            if (_scannerOptions.NorvevoVendorPhotoCropEnabled && !photoImageSourceBit)
            {
                _logger.LogError(
                    "Norvevo vendor photo-crop path is enabled (NorvevoVendorPhotoCropEnabled=true) but PHOTOIMAGE bit is NOT armed on puDataToSend.special after Reader.GetSettings (special=0x{Special:X}). The SDK will NOT emit CD_IMAGEPHOTO on any scan and every profile picture will fall back to DnnFaceDetector. Verify [DataToSend] PhotoImage=2 is present in libs\\Norvevo\\Application.ini and that SetRootIniFile resolved to the correct folder.",
                    (uint)settings.puDataToSend.special);
            }
            else
            {
                _logger.LogInformation(
                    "Norvevo PhotoImage bit post-GetSettings: armed={Armed} vendorCropFlag={Flag} special=0x{Special:X}",
                    photoImageSourceBit,
                    _scannerOptions.NorvevoVendorPhotoCropEnabled,
                    (uint)settings.puDataToSend.special);
            }

            // CD_IMAGECODELINE (bit 14) is forced on.
            settings.puDataToSend.send |= 0x4000;
            // Additional special-data bits (0x2 | 0x4) ride on top of what the .ini armed.
            settings.puDataToSend.special |= 0x6;
            // Bit 3 is masked OFF on send, sendRear and special so the in-code
            // disposition is authoritative regardless of .ini state.
            settings.puDataToSend.send     &= ~0x8;
            // Worked example for special: an .ini value of 0x2D becomes 0x2F after OR-ing 0x6,
            // then 0x27 after clearing 0x8. The 0x20 photo bit read above survives both steps.
            settings.puDataToSend.sendRear &= ~0x8;
            settings.puDataToSend.special  &= ~0x8;

            // Operator-tunable PDF417 decoder options.
            settings.puDocProcessingSettings.puPDF417DecoderOptions = _scannerOptions.NorvevoPdf417DecoderOptions;

            // Logging setup, the diagnostics below and the applied flag run only after the update
            // succeeds. A failed update returns with the flag still false.
            var updateResult = FullPage.Reader.UpdateSettings(settings);
            if (updateResult != ErrorCode.NoError)
            {
                _logger.LogError("Reader.UpdateSettings returned {Err}", updateResult);
                return;
            }

            // Native log level and mask come from the settings just written, so from the .ini
            // unless changed above.
            EnableNativeLogging(settings);

            _logger.LogInformation(
                "Norvevo settings applied via HL GetSettings/UpdateSettings: send=0x{Send:X} sendRear=0x{Rear:X} special=0x{Special:X} imageFormat={Fmt}",
                settings.puDataToSend.send,
                settings.puDataToSend.sendRear,
                settings.puDataToSend.special,
                settings.puDataToSend.imageFormat);

            // Log the actual post-UpdateSettings value of the
            // doc-processing settings we depend on for CD_BARCODE_PDF417.
            var verifiedProcessing = settings.puDocProcessingSettings;
            _logger.LogInformation(
                "Norvevo DocProcessingSettings post-load: EnableBarcodeScan={EnBS} EnableBarcodeScanPaper={EnBSP} BarcodeScanTimeout={BSTimeout}ms BarcodeDecodingOptions=0x{BDO:X} PDF417DecoderOptions=0x{P417:X} PluginsRequireCodeline={Req}",
                verifiedProcessing.puEnableBarcodeScan,
                verifiedProcessing.puEnableBarcodeScanPaper,
                verifiedProcessing.puBarcodeScanTimeout,
                verifiedProcessing.puBarcodeDecodingOptions,
                verifiedProcessing.puPDF417DecoderOptions,
                verifiedProcessing.puPluginsRequireCodeline);

            // The native plugin loader probes puPluginDir directly; report where
            // the PDF417 plugin actually sits.
            var pluginDir = settings.puPluginDir;
            // There are three outcomes for a non-empty directory: the decoder DLL at the directory
            // root (info), only in a Plugins subfolder (warning), or absent (warning). An empty
            // directory gets a warning of its own.
            if (!string.IsNullOrWhiteSpace(pluginDir))
            {
                // GetFullPath resolves a relative plugin directory against the process working
                // directory, so the checks and logs use the absolute location.
                var fullDir = Path.GetFullPath(pluginDir);
                var rootPdf417 = Path.Combine(fullDir, "RTDECODE_PDF417.dll");
                var subfolderPdf417 = Path.Combine(fullDir, "Plugins", "RTDECODE_PDF417.dll");
                var rootFound = File.Exists(rootPdf417);
                var subfolderFound = File.Exists(subfolderPdf417);
                if (rootFound)
                {
                    _logger.LogInformation(
                        "Norvevo PDF417 plugin located at canonical root: root={FoundAtRoot} subfolder={FoundAtSubfolder} puPluginDir={PluginDir}",
                        rootFound, subfolderFound, fullDir);
                }
                else if (subfolderFound)
                {
                    _logger.LogWarning(
                        "Norvevo PDF417 plugin found in Plugins subfolder but NOT at puPluginDir root. On SDK 3.9.2.49 the native plugin loader probes puPluginDir directly and does not descend into Plugins\\ -- barcode decoding will NOT run and every AAMVA scan will terminate at source=\"None\" / DobUnresolvable. Move RTDECODE_PDF417.dll and its 6 siblings (bc_Module.dll, RTDecodeHelper.dll, RTDECODE_1DBarcodes.dll, RTDECODE_AztecCode.dll, RTDECODE_DataMatrix.dll, RTDECODE_QRCode.dll) from {PluginDir}\\Plugins\\ up into {PluginDir} itself.",
                        fullDir, fullDir);
                }
                else
                {
                    _logger.LogWarning(
                        "Norvevo PDF417 plugin (RTDECODE_PDF417.dll) not found under puPluginDir={PluginDir}. Barcode decoding will NOT run -- every AAMVA scan will terminate at source=\"None\" / DobUnresolvable. Copy RTDECODE_PDF417.dll (and siblings bc_Module.dll, RTDecodeHelper.dll, RTDECODE_1DBarcodes.dll, RTDECODE_AztecCode.dll, RTDECODE_DataMatrix.dll, RTDECODE_QRCode.dll) from the installed SDK's Plugins folder (typically C:\\Program Files\\Norvevo\\Norvevo Document Reader SDK x64\\<version>\\Plugins) directly into {PluginDir} (NOT a Plugins subfolder). The Bridge.Edge installer is supposed to ship these; if you are seeing this on a deployed kiosk, the installer payload is incomplete.",
                        fullDir, fullDir);
                }
            }
            else
            {
                _logger.LogWarning("Norvevo puPluginDir is empty after SETTINGS_INITIALISED -- the SDK could not resolve a plugin directory. Barcode decoding will NOT run. Verify SetRootIniFile was called with a valid libs\\Norvevo path before Reader.Initialise.");
            }

            // The three haar cascades face-find consumes sit at the SDK path
            // root. Missing ones are surfaced at startup, as an Error when the
            // vendor photo-crop path is enabled.
            var haarCascadeFileNames = new[]
            {
                "haarcascade_face.xml",
                "haarcascade_face2.xml",
                "haarcascade_eyes.xml",
            };
            // The cascades are probed at the SDK path itself, not under the plugin directory.
            var missingCascades = new List<string>(haarCascadeFileNames.Length);
            foreach (var name in haarCascadeFileNames)
            {
                if (!File.Exists(Path.Combine(_sdkPath, name))) missingCascades.Add(name);
            }

            if (missingCascades.Count == 0)
            {
                _logger.LogInformation(
                    "Norvevo face-find prerequisites satisfied: all three haar cascades present at puBinDir (_sdkPath={SdkPath}). CD_IMAGEPHOTO, FaceFindPassport, and face-find-based AutoOrientation paths can initialise without entering NOT_INITIALISED.",
                    _sdkPath);
            }
            else
            {
                // Missing cascades escalate from Warning to Error only when the vendor photo-crop
                // option is on.
                var missingLogLevel = _scannerOptions.NorvevoVendorPhotoCropEnabled
                    ? LogLevel.Error
                    : LogLevel.Warning;
                _logger.Log(
                    missingLogLevel,
                    "Norvevo face-find data file(s) missing at puBinDir ({SdkPath}): {Missing}. Every scan that invokes face-find (PhotoImage=1/2, FaceFindPassport=1, AutoOrientation PHOTO bit 16) will enter READER_ERRORED ~500ms after START_OF_DOCUMENT_DATA and SUPPRESS CD_AAMVA_DATA / CD_BARCODE_PDF417 / populated CD_CODELINE_DATA for the rest of the scan -- the \"scanner fires but program gets nothing\" defect class. NorvevoVendorPhotoCropEnabled={VendorCropEnabled} -- the vendor photo-crop path is the default profile-picture source, so missing cascades block the scan hot path when the flag is on. Copy the missing file(s) from the installed SDK's Bin folder (typically C:\\Program Files\\Norvevo\\Norvevo Document Reader SDK x64\\<version>\\Bin) directly into {SdkPath} (NOT a Bin\\ subfolder -- SetRootIniFile collapses the layout). The Bridge.Edge installer ships these by default; if you are seeing this on a deployed kiosk, the installer payload is incomplete.",
                    _sdkPath,
                    string.Join(", ", missingCascades),
                    _scannerOptions.NorvevoVendorPhotoCropEnabled,
                    _sdkPath);
            }

            // Set before taking the lock, so a waiter that locks afterwards returns true at once.
            // The shared waiter is taken and cleared under the lock and completed after the lock
            // is released.
            _readerSettingsApplied = true;
            TaskCompletionSource<bool>? tcsToResolve;
            lock (_scanLock)
            {
                tcsToResolve = _settingsAppliedTcs;
                _settingsAppliedTcs = null;
            }
            tcsToResolve?.TrySetResult(true);
        }
        catch (Exception ex)
        {
            // Any exception is logged, file probing and logging setup included. If it occurs
            // before the flag is set, the pending settings wait runs into its timeout.
            _logger.LogError(ex, "ApplyReaderSettings failed");
        }
    }

    private void EnumerateAndSelectScanner()
    {
        // Only the first reported scanner is selected. Every failure throws, and InitSdkOnThread
        // turns that into a failed init; a blank first entry also fails init.
        var scanners = Array.Empty<string>();
        var getResult = FullPage.Reader.GetConnectedScanners(ref scanners);
        if (getResult != ErrorCode.NoError)
        {
            throw new InvalidOperationException($"GetConnectedScanners failed: {getResult}");
        }

        if (scanners is null || scanners.Length == 0)
        {
            throw new InvalidOperationException("No Norvevo scanners found");
        }

        var serialNumber = scanners[0];
        if (string.IsNullOrWhiteSpace(serialNumber))
        {
            throw new InvalidOperationException("No Norvevo scanners found");
        }

        var selectResult = FullPage.Reader.SelectScanner(serialNumber);
        if (selectResult != ErrorCode.NoError)
        {
            throw new InvalidOperationException($"SelectScanner('{serialNumber}') failed: {selectResult}");
        }

        _logger.LogInformation("Selected Norvevo scanner: {Serial}", serialNumber);
    }

    private void InitializeFullPageReader()
    {
        _dataCallback = DataCallbackThreadHelper;
        _eventCallback = EventCallbackThreadHelper;
        _errorCallback = ErrorCallbackThreadHelper;
        _certCallback = CertificateCallbackThreadHelper;

        var acquired = false;
        try
        {
            // The wait is bounded to 30 000 ms, and initialisation proceeds whether or not it
            // succeeded. The finally releases only when Wait returned true, so a timed-out wait
            // releases nothing.
            acquired = _wdapiSem.Wait(30000);

            // The optional pre-init shutdown runs while the semaphore is held, right before the
            // first Initialise.
            TryPreInitShutdownIfDirtyBoot();
            var result = FullPage.Reader.Initialise(
                _dataCallback,
                _eventCallback,
                _errorCallback,
                _certCallback,
                useHighLevel: true,
                setErrorMessageCallback: false);
            // There is exactly one recovery attempt: when the policy classes the error as
            // recoverable, the reader is shut down and Initialise is retried once. Success returns
            // early, with the finally still releasing the semaphore; a second failure throws with
            // the retry's code. A non-recoverable error skips this block and throws below.
            if (result != ErrorCode.NoError && InitialiseRecoveryPolicy.ShouldRecover(result))
            {
                _logger.LogWarning(
                    "Norvevo Reader.Initialise returned {InitialError}; recovering stale wdapi state via Shutdown + one-shot retry. Likely cause: previous process exited via a path that bypassed Reader.Shutdown (force-exit / native crash / OS termination).",
                    result);
                ShutdownReaderOnThread();
                result = FullPage.Reader.Initialise(
                    _dataCallback,
                    _eventCallback,
                    _errorCallback,
                    _certCallback,
                    useHighLevel: true,
                    setErrorMessageCallback: false);
                if (result == ErrorCode.NoError)
                {
                    _logger.LogInformation("Norvevo Reader.Initialise recovery succeeded on retry");
                    return;
                }

                throw new InvalidOperationException($"Reader.Initialise failed after recovery shutdown: {result}");
            }

            if (result != ErrorCode.NoError)
            {
                throw new InvalidOperationException($"Reader.Initialise failed: {result}");
            }
        }
        finally
        {
            if (acquired) _wdapiSem.Release();
        }
    }

    // SDK callbacks are marshalled onto the SDK STA thread with a synchronous
    // Invoke — the SDK call does not return until the handler has completed.

    private void DataCallbackThreadHelper(DataType aDataType, object aData)
    {
        // When already on the SDK thread (InvokeRequired false), the handler runs inline;
        // otherwise the SDK's call blocks until the marshalled handler returns.
        if (_sdkThread.InvokeRequired)
        {
            _sdkThread.Invoke(() => OnSdkData(aDataType, aData));
            return;
        }
        OnSdkData(aDataType, aData);
    }

    /// <summary>
    /// File name of the SDK's native log.
    /// </summary>
    internal const string NativeLogFileName = "MMMReader.log";

    /// <summary>
    /// Directory the SDK's native log is written to, under the common
    /// application data folder rather than the process working directory.
    /// </summary>
    internal static string ResolveNativeLogDirectory()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaroTro", "Edge", "logs", "norvevo");

    private void EnableNativeLogging(ReaderSettings settings)
    {
        // Level and mask come from the reader's own logging settings; only the file location is
        // chosen here.
        var level = settings.puLoggingSettings.logLevel;
        var mask = (int)settings.puLoggingSettings.logMask;

        string? absoluteNativeLogFile = null;
        try
        {
            // Directory creation and rotation form one unit: a failure in either falls back to the
            // bare file name.
            var logDirectory = ResolveNativeLogDirectory();
            Directory.CreateDirectory(logDirectory);
            absoluteNativeLogFile = Path.Combine(logDirectory, NativeLogFileName);
            // Rotation runs before logging is enabled, with NativeLogMaxBytes as the size limit,
            // so the SDK opens the file only after an oversized predecessor has been dealt with.
            NativeLogRotation.RotateIfOversized(absoluteNativeLogFile, _scannerOptions.NativeLogMaxBytes, _logger);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not prepare the Norvevo native log directory; falling back to the SDK-relative filename");
            absoluteNativeLogFile = null;
        }

        if (absoluteNativeLogFile is not null)
        {
            var enableResult = FullPage.Reader.EnableLogging(true, level, mask, absoluteNativeLogFile);
            if (enableResult == ErrorCode.NoError)
            {
                _logger.LogInformation(
                    "Norvevo native logging enabled at level {Level} into {Directory}",
                    level, ResolveNativeLogDirectory());
                return;
            }

            // An absolute path that the SDK rejects falls back to the bare name,
            // which keeps the native log flowing into the working directory.
            _logger.LogWarning(
                "Reader.EnableLogging rejected an absolute path ({Err}); retrying with the SDK-relative filename",
                enableResult);
        }

        // Reached when directory preparation failed or the absolute path was rejected. A failure
        // here leaves native logging off but does not stop the settings from counting as applied.
        var fallbackResult = FullPage.Reader.EnableLogging(true, level, mask, NativeLogFileName);
        if (fallbackResult != ErrorCode.NoError)
        {
            _logger.LogWarning(
                "Reader.EnableLogging returned {Err}; the SDK will run without native logging",
                fallbackResult);
        }
    }

    private void EventCallbackThreadHelper(EventCode aEventType)
    {
        if (_sdkThread.InvokeRequired)
        {
            _sdkThread.Invoke(() => OnSdkEvent(aEventType));
            return;
        }
        OnSdkEvent(aEventType);
    }

    private void ErrorCallbackThreadHelper(ErrorCode aErrorCode, string aErrorMessage)
    {
        if (_sdkThread.InvokeRequired)
        {
            _sdkThread.Invoke(() => OnSdkError(aErrorCode, aErrorMessage));
            return;
        }
        OnSdkError(aErrorCode, aErrorMessage);
    }

    private bool CertificateCallbackThreadHelper(byte[] aCertIdentifier, MMM.Readers.Modules.RF.CertType aCertType, out byte[] aCertBuffer)
    {
        if (_sdkThread.InvokeRequired)
        {
            var capturedBuffer = Array.Empty<byte>();
            var capturedAnswer = false;
            // Lambdas cannot capture out parameters, so the answer and buffer go into locals
            // inside the marshalled call and are copied out after Invoke returns.
            _sdkThread.Invoke(() => capturedAnswer = OnSdkCertificate(aCertIdentifier, aCertType, out capturedBuffer));
            aCertBuffer = capturedBuffer;
            return capturedAnswer;
        }
        return OnSdkCertificate(aCertIdentifier, aCertType, out aCertBuffer);
    }

    private void OnSdkData(DataType aDataType, object aData)
    {
        // Each data type goes to one handler, and a payload of an unexpected runtime type is
        // skipped by the type patterns. Exceptions are logged here and never propagate back into
        // the SDK's callback.
        try
        {
            switch (aDataType)
            {
                case DataType.TextCodelineStr:
                    if (aData is string codelineText) HandleCodelineText(codelineText);
                    break;

                case DataType.StructCodeline:
                    if (aData is CodelineData codelineData) HandleCodelineStruct(codelineData);
                    break;

                case DataType.AAMVADataStruct:
                case DataType.AAMVAAndOTaxDataStruct:
                    if (aData is AAMVAData aamvaData) HandleAamvaStruct(aamvaData);
                    break;

                // CD_VIS_IMAGE_FRONT (6) / _REAR (7)
                case DataType.VisImageFront:
                    // Front and rear images of each light source feed separate assembly slots; the
                    // channel names the light source.
                    RouteFrontSlot(aData, ScanChannel.Vis);
                    break;
                case DataType.VisImageRear:
                    RouteRearSlot(aData, ScanChannel.Vis);
                    break;

                // CD_IR_IMAGE_FRONT (4) / _REAR (5)
                case DataType.IrImageFront:
                    RouteFrontSlot(aData, ScanChannel.Ir);
                    break;
                case DataType.IrImageRear:
                    RouteRearSlot(aData, ScanChannel.Ir);
                    break;

                // CD_UV_IMAGE_FRONT (11) / _REAR (12)
                case DataType.UvImageFront:
                    RouteFrontSlot(aData, ScanChannel.Uv);
                    break;
                case DataType.UvImageRear:
                    RouteRearSlot(aData, ScanChannel.Uv);
                    break;

                // CD_BARCODE_CROP_IMAGEFRONT (15) / _REAR (16) — barcode-area crops
                // the SDK produces alongside the page images.
                case DataType.BarcodeCropImageFront:
                case DataType.BarcodeCropImageRear:
                    HandleBarcodeCropImage(aData);
                    break;

                // PDF417 payload from the vendor RTDECODE_PDF417 plugin.
                case DataType.AAMVAPluginData:
                    HandlePdf417Plugin(aData);
                    break;

                case DataType.TextCodeline:       // legacy text-only codeline; superseded by TextCodelineStr
                case DataType.AAMVADataStr:       // legacy text-based AAMVA; superseded by AAMVADataStruct
                    _logger.LogTrace("Norvevo: {DataType} acknowledged", aDataType);
                    break;

                case DataType.SecurityCheckData:
                    HandleSecurityCheck(aData);
                    break;

                case DataType.PhotoImage:
                    HandlePhotoImage(aData);
                    break;

                case DataType.ReadProgress:
                    _logger.LogTrace("Norvevo: CD_READ_PROGRESS {Value}", aData);
                    break;

                default:
                    _logger.LogDebug("Norvevo: unhandled data type {DataType}", aDataType);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Norvevo data callback error (dataType={DataType})", aDataType);
        }
    }

    private void OnSdkEvent(EventCode aEventType)
    {
        try
        {
            switch (aEventType)
            {
                // Both on-window codes can fire for one scan. The assembly is told each time,
                // while ScanStarted is raised only once.
                case EventCode.StartOfDocumentOnWindow:
                case EventCode.DocumentOnWindow:
                    _docOnWindow = true;
                    // Capture state turns active here; it returns to idle on off-window or
                    // Dispose.
                    _captureState?.MarkActive();
                    AssemblyCommand onWindowCommand;
                    lock (_scanLock) { onWindowCommand = _assembly.OnDocumentOnWindow(); }
                    HandleAssemblyCommand(onWindowCommand);

                    // One-shot per scan attempt — both on-window events fire on the
                    // same scan; only the first is surfaced.
                    RaiseScanStartedOnce();

                    _logger.LogDebug("Norvevo: document on window ({Event})", aEventType);
                    break;

                case EventCode.EndOfDocumentOffWindow:
                case EventCode.DocumentOffWindow:
                    _docOnWindow = false;
                    AssemblyCommand offWindowCommand;
                    lock (_scanLock) { offWindowCommand = _assembly.OnDocumentOffWindow(); }
                    // The assembly's answer is acted on before capture state returns to idle.
                    HandleAssemblyCommand(offWindowCommand);
                    _captureState?.MarkIdle();
                    _logger.LogDebug("Norvevo: document off window ({Event})", aEventType);
                    break;

                case EventCode.Connected:
                case EventCode.PreConnect:
                    // PreConnect counts as connected and PreDisconnect as disconnected. A
                    // disconnect reports false outright, while a connect reports the combined
                    // IsConnected, which stays false if USB presence is missing.
                    _sdkReady = true;
                    RaiseStatusChanged(IsConnected, "Reader connected");
                    break;

                case EventCode.Disconnected:
                case EventCode.PreDisconnect:
                    _sdkReady = false;
                    RaiseStatusChanged(false, "Reader disconnected");
                    break;

                case EventCode.SettingsInitialised:
                    _logger.LogDebug("Norvevo: SETTINGS_INITIALISED -- applying reader settings");
                    // Settings are applied on the SDK thread inside this event, and that is what
                    // completes a pending WaitForSettingsAppliedAsync.
                    ApplyReaderSettings();
                    break;

                case EventCode.CleanupFinished:
                case EventCode.Warming:
                case EventCode.Ready:
                case EventCode.DemoTimer:
                case EventCode.ActiveModeChanged:
                case EventCode.PluginsInitialised:
                case EventCode.Initialising:
                case EventCode.Idle:
                    _logger.LogTrace("Norvevo: lifecycle event {Event}", aEventType);
                    break;

                default:
                    _logger.LogDebug("Norvevo: unrecognized event {Event} ({Numeric})", aEventType, (int)aEventType);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Norvevo event callback error (event={Event})", aEventType);
        }
    }

    private void OnSdkError(ErrorCode aErrorCode, string aErrorMessage)
    {
        // A warning-level code is logged as a warning so Error-severity lines
        // keep their meaning.
        if (aErrorCode == ErrorCode.Warning)
        {
            _logger.LogWarning("Norvevo SDK error {Code}: {Message}", aErrorCode, aErrorMessage);
            return;
        }

        _logger.LogError("Norvevo SDK error {Code}: {Message}", aErrorCode, aErrorMessage);
    }

    private bool OnSdkCertificate(byte[] aCertIdentifier, MMM.Readers.Modules.RF.CertType aCertType, out byte[] aCertBuffer)
    {
        // Bridge-Edge keeps the SDK's bundled certificates as-is.
        aCertBuffer = Array.Empty<byte>();
        return false;
    }

    private void HandleCodelineText(string text)
    {
        // Blank text is dropped. Other text is classified in order: MRZ-shaped, then AAMVA-tagged,
        // then generic codeline.
        if (string.IsNullOrWhiteSpace(text)) return;

        // MRZ shape means a P<, I< or V< pair anywhere in the text, or more than 20 characters
        // made only of letters, digits, '<' and line breaks. Example: a 44-character line of
        // letters, digits and '<' qualifies without a prefix, while 'ANSI 636...' fails because of
        // the space. The MRZ test runs first.
        var looksLikeMrz = text.Contains("P<") || text.Contains("I<") || text.Contains("V<")
            || (text.Length > 20 && text.All(c => char.IsLetterOrDigit(c) || c == '<' || c == '\n' || c == '\r'));

        lock (_scanLock)
        {
            if (looksLikeMrz)
            {
                _assembly.OnRawMrzData(text);
                return;
            }

            // Fallback barcode text decode (Norvevo plain string for PDF417 AAMVA). Same DCS/DAC/ANSI
            // guard as the struct path so photo-only barcodes don't claim the codeline slot.
            if (text.Contains("DCS", StringComparison.OrdinalIgnoreCase)
                || text.Contains("DAC", StringComparison.OrdinalIgnoreCase)
                || text.Contains("ANSI", StringComparison.OrdinalIgnoreCase)
                || text.Contains("DAQ", StringComparison.OrdinalIgnoreCase))
            {
                // Tag matching is case-insensitive and works on substrings; DAQ is accepted
                // alongside DCS, DAC and ANSI.
                _assembly.OnRawBarcodeData(text);
                return;
            }

            // Neither MRZ-shaped nor an AAMVA barcode: decode it as a codeline
            // and log the DOB candidate the decoder selected.
            var result = CodlineDecoder.Decode(text);
            var selected = result.SelectedDob;
            if (selected is not null)
            {
                _logger.LogDebug(
                    "Norvevo codeline decoded: transform={Transform} confidence={Confidence:F2} fields={FieldCount}",
                    selected.TransformName, selected.Confidence, result.Fields.Length);
            }
        }
    }

    private void HandleCodelineStruct(CodelineData codelineData)
    {
        // Assemble the MRZ lines into a single canonical string joined with \n;
        // the rest of the bridge consumes the canonical MRZ string verbatim.
        var lines = new List<string>(3);
        // Blank lines are skipped, so an MRZ with an empty third line joins as line1, '\n', line2,
        // with no trailing separator.
        if (!string.IsNullOrWhiteSpace(codelineData.Line1)) lines.Add(codelineData.Line1);
        if (!string.IsNullOrWhiteSpace(codelineData.Line2)) lines.Add(codelineData.Line2);
        if (!string.IsNullOrWhiteSpace(codelineData.Line3)) lines.Add(codelineData.Line3);

        if (lines.Count == 0) return;

        var rawMrz = string.Join('\n', lines);
        // Mapping runs outside the lock; only the two assembly calls, raw first and then vendor,
        // are made under it.
        var vendorMrz = MapCodelineDataToVendorMrz(codelineData, rawMrz);
        lock (_scanLock)
        {
            _assembly.OnRawMrzData(rawMrz);
            _assembly.OnVendorMrz(vendorMrz);
        }
    }

    /// <summary>
    /// Maps the SDK's structured codeline output to the managed <see cref="VendorMrzFields"/>
    /// contract consumed by <see cref="NorvevoDocumentAssembly.OnVendorMrz"/>.
    /// </summary>
    /// <remarks>
    /// Dates are converted with two-digit-year expansion and yield null when
    /// invalid or absent; the expiry is normalised against the date of birth.
    /// The SDK's own check-digit verdict is carried over via
    /// <see cref="MapCheckDigitResult"/>.
    /// </remarks>
    internal static VendorMrzFields MapCodelineDataToVendorMrz(CodelineData codeline, string rawMrz)
    {
        // The given name falls back from Forenames to Forename to SecondName and is only trimmed,
        // not passed through Sanitize.
        var firstName = !string.IsNullOrWhiteSpace(codeline.Forenames) ? codeline.Forenames.Trim() :
                        !string.IsNullOrWhiteSpace(codeline.Forename) ? codeline.Forename.Trim() :
                        !string.IsNullOrWhiteSpace(codeline.SecondName) ? codeline.SecondName.Trim() : null;
        // The birth date is expanded with isExpiry false and the expiry with isExpiry true, and
        // the expiry is then normalised against the parsed birth date.
        var sdkDob = SdkDateToDateOnly(codeline.DateOfBirth, isExpiry: false);
        var normalizedExpiry = IdentityDateNormalizer.NormalizeExpiry(
            sdkDob,
            SdkDateToDateOnly(codeline.ExpiryDate, isExpiry: true));
        // A document number that is blank or classed as a placeholder falls back to DocId. For
        // sex, a ShortSex of 0 means absent; any other value is used as a one-character code, so
        // 70 gives "F".
        return new VendorMrzFields(
            Surname: Sanitize(codeline.Surname),
            GivenNames: firstName,
            DocType: Sanitize(codeline.DocType),
            DocNumber: SanitizeIdentifier(codeline.DocNumber) ?? SanitizeIdentifier(codeline.DocId),
            DateOfBirth: sdkDob,
            ExpiryDate: normalizedExpiry,
            IssuingState: Sanitize(codeline.IssuingState),
            Nationality: Sanitize(codeline.Nationality),
            Sex: Sanitize(codeline.Sex) ?? (codeline.ShortSex == 0 ? null : ((char)codeline.ShortSex).ToString()),
            Raw: rawMrz,
            ChecksumStatus: MapCheckDigitResult(codeline.CodelineValidationResult)
        );
    }

    /// <summary>
    /// Maps the SDK CheckDigitResult enum onto the bridge's
    /// <see cref="MrzChecksumStatus"/>. CHECK_PASSED = Valid, PARTIAL_CHECK_PERFORMED = Warning,
    /// NO_CHECK_PERFORMED = <see cref="MrzChecksumStatus.NotValidated"/>,
    /// CHECK_FAILED = Invalid; anything else is Unknown.
    /// </summary>
    internal static MrzChecksumStatus MapCheckDigitResult(CheckDigitResult result)
    {
        return result switch
        {
            CheckDigitResult.CheckPassed => MrzChecksumStatus.Valid,
            CheckDigitResult.PartialCheckPerformed => MrzChecksumStatus.Warning,
            CheckDigitResult.NoCheckPerformed => MrzChecksumStatus.NotValidated,
            CheckDigitResult.CheckFailed => MrzChecksumStatus.Invalid,
            _ => MrzChecksumStatus.Unknown,
        };
    }

    private void HandleAamvaStruct(AAMVAData aamva)
    {
        // Nothing is forwarded when the reported count is zero or negative, or when the item array
        // is null or empty.
        if (aamva.DataItemCount <= 0 || aamva.DataItems is null || aamva.DataItems.Length == 0) return;

        // Reconstruct an AAMVA-tagged string from the SDK's per-DataItem ID+Value
        // pairs so the bridge's downstream AamvaParser keeps working:
        //   @\n\x1E\rANSI <ID><Value>\n...
        var sb = new System.Text.StringBuilder();
        sb.Append("@\n\u001E\rANSI ");

        // The count is capped at the array length, so a reported 12 with 10 items reads 10. Items
        // without an ID are skipped and a null value becomes empty; an item with ID DCS and value
        // DOE adds "DCSDOE" and a newline.
        var count = Math.Min(aamva.DataItemCount, aamva.DataItems.Length);
        for (var i = 0; i < count; i++)
        {
            var item = aamva.DataItems[i];
            if (string.IsNullOrEmpty(item.ID)) continue;
            sb.Append(item.ID);
            sb.Append(item.Value ?? string.Empty);
            sb.Append('\n');
        }

        var rawBarcode = sb.ToString();
        // Vendor fields come from the SDK's parsed record, with the rebuilt string as a fallback
        // source. Both go to the assembly under one lock hold, raw first.
        var vendorBarcode = MapAamvaParsedToVendorBarcode(aamva.Parsed, rawBarcode);
        lock (_scanLock)
        {
            _assembly.OnRawBarcodeData(rawBarcode);
            _assembly.OnVendorAamva(vendorBarcode);
        }
    }

    /// <summary>
    /// Maps the SDK's structured AAMVA parse to the managed
    /// <see cref="QuaroTro.Bridge.Edge.Core.Identity.ExtractedBarcodeData"/> contract consumed by
    /// <see cref="NorvevoDocumentAssembly.OnVendorAamva"/>. The rawBarcode argument carries the
    /// reconstructed AAMVA string, used as the licence-number fallback.
    /// </summary>
    internal static ExtractedBarcodeData MapAamvaParsedToVendorBarcode(AAMVAParsedData parsed, string rawBarcode)
    {
        // Fallback chains: jurisdiction takes address state, then country; first name takes
        // Forename, then GivenNames; the id takes the SDK licence number, else a value extracted
        // from the rebuilt raw string.
        var province = Sanitize(parsed.AddressState) ?? Sanitize(parsed.AddressCountry);
        var firstName = Sanitize(parsed.Forename) ?? Sanitize(parsed.GivenNames);
        var sdkLicenceNumber = Sanitize(parsed.LicenceNumber);
        var rawJurisdictionLicenceNumber = sdkLicenceNumber ?? AamvaIdNumberExtractor.ExtractFromRawAamva(rawBarcode);
        var sdkDob = SdkDateToDateOnly(parsed.DateOfBirth, isExpiry: false);
        var normalizedExpiry = IdentityDateNormalizer.NormalizeExpiry(
            sdkDob,
            SdkDateToDateOnly(parsed.ExpiryDate, isExpiry: true));

        return new ExtractedBarcodeData(
            FirstName: firstName,
            LastName: Sanitize(parsed.Surname),
            MiddleName: Sanitize(parsed.MiddleName),
            DateOfBirth: sdkDob,
            ExpirationDate: normalizedExpiry,
            IdNumber: rawJurisdictionLicenceNumber,
            JurisdictionCode: province,
            Address: Sanitize(parsed.AddressStreet),
            City: Sanitize(parsed.AddressCity),
            State: Sanitize(parsed.AddressState),
            PostalCode: Sanitize(parsed.AddressPostalCode),
            RawData: rawBarcode,
            // The full sex field wins; the single-character form is the fallback.
            Sex: QuaroTro.Bridge.Edge.Core.Identity.Pdf417BarcodeDecoder.NormalizeSex(
                     Sanitize(parsed.Sex))
                 ?? QuaroTro.Bridge.Edge.Core.Identity.Pdf417BarcodeDecoder.NormalizeSex(
                     parsed.ShortSex == 0 ? null : ((char)parsed.ShortSex).ToString()),
            // This reader path is driver's-licence only, so the document type
            // is fixed to "DL".
            DocumentType: "DL",
            Nationality: Sanitize(parsed.AddressCountry),
            null,
            null,
            null,
            default(DateOnly?)
        );
    }

    /// <summary>
    /// Converts an SDK <see cref="MMM.Readers.Date"/> into a calendar date
    /// with two-digit-year expansion. Returns null if year/month/day
    /// are out of the Gregorian range.
    /// </summary>
    internal static DateOnly? SdkDateToDateOnly(Date date, bool isExpiry)
        => SdkDateToDateOnly(date, isExpiry, DateTime.UtcNow);

    /// <summary>
    /// Overload that takes an explicit reference clock. Used by the bridge-level tests
    /// to pin a clock so fixtures don't drift across pivot years.
    /// </summary>
    internal static DateOnly? SdkDateToDateOnly(Date date, bool isExpiry, DateTime referenceUtc)
    {
        // A negative year, a month outside 1–12, or a day below 1 rejects the date up front.
        // Day overflow is checked after expansion, so leap years follow the expanded year; for
        // example 29 Feb is kept only in a leap year.
        if (date.Year < 0 || date.Month is < 1 or > 12 || date.Day < 1) return null;

        var expandedYear = TwoDigitYearExpander.Expand(date.Year, referenceUtc.Year, isExpiry);
        try
        {
            // DaysInMonth throws when the expanded year falls outside 1 to 9999; that case is
            // caught and returned as null instead of propagating.
            var daysInMonth = DateTime.DaysInMonth(expandedYear, date.Month);
            if (date.Day > daysInMonth) return null;
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }

        return new DateOnly(expandedYear, date.Month, date.Day);
    }

    private static string? Sanitize(string? value)
    {
        // Example: "  SMITH<< " becomes "SMITH", while "<<<" trims to empty and yields null. Only
        // trailing '<' is removed, so a '<' inside a value is kept.
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim().TrimEnd('<').Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    private static string? SanitizeIdentifier(string? value)
    {
        var sanitized = Sanitize(value);
        // A value that IdentityValueNormalizer classes as a placeholder counts as absent, which
        // lets callers fall through to their next source.
        return IdentityValueNormalizer.IsPlaceholderIdentifier(sanitized) ? null : sanitized;
    }

    /// <summary>
    /// Captures the vendor RTDECODE_PDF417 plugin output. When the plugin yields
    /// non-empty text it is handed to the assembly as raw barcode data, unless a
    /// vendor AAMVA record has already been captured for this scan.
    /// </summary>
    private void HandlePdf417Plugin(object payload)
    {
        // The suppression check and the hand-off take the lock separately, and payload decoding
        // runs between them without it.
        lock (_scanLock)
        {
            if (_assembly.HasVendorAamva)
            {
                _logger.LogTrace("Norvevo: CD_BARCODE_PDF417 suppressed — vendor AAMVA already captured");
                return;
            }
        }

        // Accepted shapes are a PluginData wrapper holding a string or bytes, or a bare string or
        // byte array. Bytes are decoded as ASCII, where a non-ASCII byte becomes '?'. Empty byte
        // arrays and other types give null and are dropped below.
        string? rawText = payload switch
        {
            PluginData pluginData => pluginData.puData switch
            {
                string s => s,
                byte[] bytes => bytes.Length > 0 ? System.Text.Encoding.ASCII.GetString(bytes) : null,
                _ => null,
            },
            string flat => flat,
            byte[] flatBytes => flatBytes.Length > 0 ? System.Text.Encoding.ASCII.GetString(flatBytes) : null,
            _ => null,
        };

        if (string.IsNullOrWhiteSpace(rawText)) return;

        lock (_scanLock)
        {
            _assembly.OnRawBarcodeData(rawText);
        }
    }

    /// <summary>
    /// Routes CD_SECURITYCHECK (int32 bitmask) into the document assembly.
    /// The boxed payload may arrive as int, uint or long depending on the SDK
    /// build, so it is normalised to int here.
    /// </summary>
    private void HandleSecurityCheck(object payload)
    {
        // Unchecked casts keep the low 32 bits, so flag positions are preserved: uint 0x80000001
        // becomes a negative int with the same bits, and a long is cut to its low 32 bits.
        int raw;
        switch (payload)
        {
            case int asInt32:
                raw = asInt32;
                break;
            case uint asUInt32:
                raw = unchecked((int)asUInt32);
                break;
            case long asInt64:
                raw = unchecked((int)asInt64);
                break;
            default:
                _logger.LogDebug(
                    "Norvevo: CD_SECURITYCHECK unexpected payload type {Type}",
                    payload?.GetType().FullName ?? "null");
                // Any other payload type, null included, is logged and dropped without reaching
                // the assembly.
                return;
        }

        // Bit meanings belong to VendorSecuritySignals.FromRaw. The result here only picks the log
        // level and is forwarded either way.
        VendorSecuritySignals signals = VendorSecuritySignals.FromRaw(raw);
        if (signals.AnyCheckFailed)
        {
            _logger.LogInformation(
                "Norvevo: CD_SECURITYCHECK tamper flag set (raw=0x{Raw:X} ir={Ir} uv={Uv})",
                raw, signals.IrCheckFailed, signals.UvCheckFailed);
        }
        else
        {
            _logger.LogTrace(
                "Norvevo: CD_SECURITYCHECK clean (raw=0x{Raw:X})",
                raw);
        }

        lock (_scanLock)
        {
            _assembly.OnVendorSecuritySignals(signals);
        }
    }

    /// <summary>
    /// Vendor photo crop. Only used when NorvevoVendorPhotoCropEnabled=true. The SDK
    /// delivers CD_IMAGEPHOTO as a <see cref="Bitmap"/>; it is converted to JPEG bytes and
    /// handed to the assembly. An empty or non-bitmap payload is silently ignored.
    /// </summary>
    private void HandlePhotoImage(object payload)
    {
        // The option is checked on each delivery, so photos are discarded while it is off even if
        // the SDK emits them.
        if (!_scannerOptions.NorvevoVendorPhotoCropEnabled) return;

        if (payload is not Bitmap bitmap) return;

        // Encoded at quality 90 outside the lock; a null or empty result is dropped.
        var jpegBytes = ImageConversion.BitmapToJpegBytes(bitmap, 90L);
        if (jpegBytes is null || jpegBytes.Length == 0) return;

        lock (_scanLock)
        {
            _assembly.OnVendorPhotoImage(jpegBytes);
        }
    }

    /// <summary>
    /// Barcode-area crop produced by the SDK, converted to JPEG and handed to the assembly.
    /// </summary>
    private void HandleBarcodeCropImage(object payload)
    {
        // Front and rear crops arrive here alike; the side is not passed on to the assembly.
        if (payload is not Bitmap bitmap) return;

        var jpegBytes = ImageConversion.BitmapToJpegBytes(bitmap, 90L);
        if (jpegBytes is null || jpegBytes.Length == 0) return;

        lock (_scanLock)
        {
            _assembly.OnVendorBarcodeCropImage(jpegBytes);
        }
    }

    /// <summary>
    /// Bridges front-side image callback payloads into
    /// <see cref="NorvevoDocumentAssembly.OnFrontSlotImage"/>. The payload arrives as a
    /// <see cref="Bitmap"/> and is encoded to JPEG via <see cref="ImageConversion"/>.
    /// </summary>
    private void RouteFrontSlot(object payload, ScanChannel channel)
    {
        // The side is chosen by which assembly method is called, and the light source by channel.
        if (payload is not Bitmap bitmap) return;
        var jpegBytes = ImageConversion.BitmapToJpegBytes(bitmap, 90L);
        if (jpegBytes is null) return;
        lock (_scanLock)
        {
            _assembly.OnFrontSlotImage(channel, jpegBytes);
        }
    }

    /// <summary>Bridges rear-side image callback payloads into OnRearSlotImage.</summary>
    private void RouteRearSlot(object payload, ScanChannel channel)
    {
        if (payload is not Bitmap bitmap) return;
        var jpegBytes = ImageConversion.BitmapToJpegBytes(bitmap, 90L);
        if (jpegBytes is null) return;
        lock (_scanLock)
        {
            _assembly.OnRearSlotImage(channel, jpegBytes);
        }
    }

    private void HandleAssemblyCommand(AssemblyCommand command, bool cancellationFallback = false)
    {
        // Commands come from the assembly after each input. Apart from Dispose, this is the only
        // place that completes the scan source.
        switch (command.Action)
        {
            case AssemblyAction.None:
                return;

            case AssemblyAction.ArmPairingTimer:
                // A per-command override takes precedence over the assembly's default pairing
                // window.
                ArmPairingTimer(command.PairingWindowOverride ?? _assembly.PairingWindow);
                return;

            case AssemblyAction.CancelPairingTimer:
                CancelPairingTimer();
                return;

            case AssemblyAction.EmitSession:
                // The timer is dropped first. The source is then taken and cleared under the lock
                // and completed outside it, so a second emit or abort finds null.
                CancelPairingTimer();
                TaskCompletionSource<CapturedSession?>? emitTcs;
                lock (_scanLock)
                {
                    emitTcs = _scanTcs;
                    _scanTcs = null;
                }
                emitTcs?.TrySetResult(command.EmittedSession);
                return;

            case AssemblyAction.AbortScan:
                CancelPairingTimer();
                TaskCompletionSource<CapturedSession?>? abortTcs;
                lock (_scanLock)
                {
                    abortTcs = _scanTcs;
                    _scanTcs = null;
                }
                // During caller cancellation an abort cancels the source, so WaitForScanAsync
                // throws; otherwise the wait returns null.
                if (cancellationFallback)
                {
                    if (abortTcs is not null)
                    {
                        abortTcs.TrySetCanceled();
                    }
                }
                else
                {
                    abortTcs?.TrySetResult(null);
                }
                return;
        }
    }

    private void ArmPairingTimer(TimeSpan dueTime)
    {
        // Re-arming disposes the current timer before creating the next, so the window restarts
        // from the latest command. The logged isShortWindow is true when the due time is below the
        // assembly's default window.
        CancelPairingTimer();
        _logger.LogDebug(
            "Norvevo pairing timer armed for {Seconds:0.#}s (isShortWindow={IsShort})",
            dueTime.TotalSeconds, dueTime < _assembly.PairingWindow);
        lock (_scanLock)
        {
            // The timer fires once, since its period is infinite, on a thread-pool thread. The
            // tick is marshalled onto the SDK thread, so expiry handling runs on the same thread
            // as the callback handlers.
            _pairingTimer = new Timer(_ =>
                _sdkThread.Invoke(OnPairingTimerTick), null,
                dueTime, Timeout.InfiniteTimeSpan);
        }
    }

    private void OnPairingTimerTick()
    {
        AssemblyCommand command;
        lock (_scanLock)
        {
            // The assembly decides what expiry means and returns the command, which is executed
            // after the lock is released.
            command = _assembly.OnPairingTimerExpired();
        }
        HandleAssemblyCommand(command);
    }

    private void CancelPairingTimer()
    {
        lock (_scanLock)
        {
            CancelPairingTimerLocked();
        }
    }

    private void CancelPairingTimerLocked()
    {
        // Caller must hold _scanLock. With no timer armed, the null-conditional makes this a plain
        // reset of the field.
        _pairingTimer?.Dispose();
        _pairingTimer = null;
    }

    private void SubscribeOperatorGestures()
    {
        if (_pipelineEvents is null) return;

        // Unsubscribing first means a repeated subscribe never attaches the handler twice.
        UnsubscribeOperatorGestures();
        _operatorGestureHandler = OnOperatorGesture;
        _pipelineEvents.OperatorGestured += _operatorGestureHandler;
    }

    private void UnsubscribeOperatorGestures()
    {
        // Without a stored handler there is nothing to remove, so the repeated calls from the
        // wait's finally and from Dispose do nothing.
        if (_pipelineEvents is null || _operatorGestureHandler is null) return;
        _pipelineEvents.OperatorGestured -= _operatorGestureHandler;
        _operatorGestureHandler = null;
    }

    private void OnOperatorGesture(object? sender, ScanOperatorGestureEventArgs args)
    {
        AssemblyCommand command;
        lock (_scanLock)
        {
            // Only confirm-single-sided and cancel reach the assembly; any other gesture yields a
            // None command.
            command = args.Gesture switch
            {
                ScanOperatorGesture.ConfirmSingleSided => _assembly.OnOperatorConfirmedSingleSided(),
                ScanOperatorGesture.Cancel => _assembly.OnOperatorCancelled(),
                _ => new AssemblyCommand(AssemblyAction.None, null),
            };
        }
        HandleAssemblyCommand(command);
    }

    private void RaiseStatusChanged(bool connected, string message)
    {
        // Handlers run synchronously on whichever thread raised the change: the SDK thread, the
        // USB monitor's thread or the scan loop.
        StatusChanged?.Invoke(this, new ScannerStatusChangedEventArgs
        {
            Family = ScannerFamily.Norvevo,
            IsConnected = connected,
            StatusMessage = message
        });
    }

    /// <summary>
    /// One-shot raise per scan attempt — duplicate on-window callbacks are coalesced
    /// via Interlocked.CompareExchange so subscribers see one started marker per scan.
    /// </summary>
    private void RaiseScanStartedOnce()
    {
        // Only the caller that swaps 0 to 1 raises the event; the rest return. WaitForScanAsync
        // resets the flag to 0 for each new wait, so the next scan can raise it again.
        if (Interlocked.CompareExchange(ref _scanStartedRaisedForCurrentScan, 1, 0) != 0)
        {
            return;
        }

        try
        {
            // A subscriber exception is logged and swallowed, so the debug log and the rest of the
            // on-window handling in OnSdkEvent still run.
            ScanStarted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Norvevo: ScanStarted subscriber threw");
        }
    }
}
