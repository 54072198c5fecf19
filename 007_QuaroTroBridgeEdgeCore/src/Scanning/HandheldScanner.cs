/*
 * Turns keyboard-wedge input from a handheld barcode scanner into captured sessions. The
 * controller's EnabledChanged event drives wiring: once a host window handle is bound, enabling
 * subscribes to the keystroke source and starts it, and disabling stops it. Each keystroke goes
 * through HandheldBurstClassifier under _stateLock, and a one-shot timer closes bursts after
 * silence. A finished barcode becomes a CapturedSession that completes the pending
 * WaitForScanAsync task under _scanLock, which guards only that waiter.
 */
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

public sealed class HandheldScanner : IScanner, IDisposable
{
    private readonly IKeystrokeSource _keystrokeSource;
    private readonly IHandheldScannerController _controller;
    private readonly HandheldClassifierSettings _classifierSettings;
    private readonly ILogger<HandheldScanner> _logger;
    private readonly object _scanLock = new();
    private readonly object _stateLock = new();
    private readonly Timer _flushTimer;

    private TaskCompletionSource<CapturedSession>? _scanTcs;
    private HandheldClassifierState _classifierState = HandheldBurstClassifier.Empty;
    private IntPtr _ownerHwnd = IntPtr.Zero;
    private bool _wired;
    private bool _disposed;

    public HandheldScanner(
        IKeystrokeSource keystrokeSource,
        IHandheldScannerController controller,
        IOptions<ScannerOptions> scannerOptions,
        ILogger<HandheldScanner> logger)
    {
        _keystrokeSource = keystrokeSource;
        _controller = controller;
        _logger = logger;

        var opts = scannerOptions.Value;
        // Options are clamped so a zero or negative setting cannot disable the gap test, accept
        // empty barcodes or spin the timer. The floors are 1 ms, 1 character and 10 ms.
        _classifierSettings = new HandheldClassifierSettings(
            MaxInterKeyMs: Math.Max(1, opts.HandheldMaxInterKeyMs),
            MinBarcodeLength: Math.Max(1, opts.HandheldMinBarcodeLength),
            SilenceTimeoutMs: Math.Max(10, opts.HandheldSilenceTimeoutMs));

        // The timer is created disarmed. Keystroke handling arms it, and OnFlushTick rearms it
        // itself.
        _flushTimer = new Timer(_ => OnFlushTick(), state: null,
                                dueTime: Timeout.Infinite, period: Timeout.Infinite);

        // Subscribing does not wire anything when the controller is already enabled; BindHostAsync
        // handles that case.
        _controller.EnabledChanged += OnControllerEnabledChanged;
    }

    public ScannerFamily Family => ScannerFamily.Handheld;
    public Task<ScanWaitOutcome> WaitForScanWithStatusAsync(CancellationToken ct) => ScannerDefaults.WaitForScanWithStatusAsync(this, ct);
    public Task<bool> ResetAsync(CancellationToken ct) => Task.FromResult(false);
    public void CancelPendingWait() { }
    /// <summary>
    /// Handlers are discarded, so this scanner never raises ScanAbandoned.
    /// </summary>
    public event EventHandler? ScanAbandoned { add { } remove { } }
    public string DisplayName => "Handheld Barcode Wedge";
    public bool IsConnected => _keystrokeSource.IsActive;
    public bool CountsTowardConnectivityHealth => _controller.IsEnabled;

    public event EventHandler<ScannerStatusChangedEventArgs>? StatusChanged;
    public event EventHandler? ScanStarted;

    /// <summary>
    /// Bind the host main HWND used by the keystroke source. Must be called once at
    /// startup AFTER the main window has been created and its handle is available.
    /// Safe to call when the controller is already enabled (e.g. boot-time auto-start).
    /// </summary>
    public async Task BindHostAsync(IntPtr ownerHwnd, CancellationToken ct)
    {
        if (ownerHwnd == IntPtr.Zero)
        {
            throw new ArgumentException("Owner HWND must be non-zero", nameof(ownerHwnd));
        }

        lock (_stateLock)
        {
            _ownerHwnd = ownerHwnd;
        }

        // If the controller is disabled at this point, wiring happens later when EnabledChanged
        // reports true.
        if (_controller.IsEnabled)
        {
            await WireAsync(ct).ConfigureAwait(false);
        }
    }

    public Task<CapturedSession?> WaitForScanAsync(CancellationToken ct)
    {
        TaskCompletionSource<CapturedSession> tcs;
        lock (_scanLock)
        {
            // Each call replaces the stored waiter, so only the latest call can receive a barcode.
            // RunContinuationsAsynchronously keeps awaiting code from running inline while
            // CommitBarcode holds _scanLock.
            tcs = new TaskCompletionSource<CapturedSession>(TaskCreationOptions.RunContinuationsAsynchronously);
            _scanTcs = tcs;
        }

        // Cancellation completes the task with null instead of cancelling it, so callers see no
        // scan rather than an exception.
        ct.Register(() => tcs.TrySetResult(null!));
        return tcs.Task!;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // This flag is set first so that a later WireAsync call sees it and returns.
        _disposed = true;
        _controller.EnabledChanged -= OnControllerEnabledChanged;
        try
        {
            _flushTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }
        catch (ObjectDisposedException)
        {
            // Timer already disposed via another path; safe to ignore.
        }
        _flushTimer.Dispose();

        try
        {
            // Dispose cannot await, so it blocks on UnwireAsync. A failure is only logged, so the
            // pending waiter below is still released with null.
            UnwireAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HandheldScanner unwire on dispose failed");
        }

        lock (_scanLock)
        {
            _scanTcs?.TrySetResult(null!);
            _scanTcs = null;
        }
    }

    private void OnControllerEnabledChanged(object? sender, bool enabled)
    {
        try
        {
            if (enabled)
            {
                // These tasks are not awaited, so the controller's event call returns without
                // waiting for the keystroke source to start or stop.
                _ = WireAsync(CancellationToken.None);
            }
            else
            {
                _ = UnwireAsync(CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "HandheldScanner failed to react to controller state change");
        }
    }

    private async Task WireAsync(CancellationToken ct)
    {
        IntPtr hwnd;
        lock (_stateLock)
        {
            if (_wired || _disposed)
            {
                return;
            }
            if (_ownerHwnd == IntPtr.Zero)
            {
                // Will retry from BindHostAsync.
                _logger.LogInformation("Handheld enable requested before host window bound; will wire on BindHostAsync");
                return;
            }
            hwnd = _ownerHwnd;
        }

        // The handler is attached before StartAsync so that keys arriving during startup are not
        // lost. _wired and the classifier reset follow only after the start completes.
        _keystrokeSource.KeystrokeObserved += OnKeystrokeObserved;
        await _keystrokeSource.StartAsync(hwnd, ct).ConfigureAwait(false);

        lock (_stateLock)
        {
            _wired = true;
            _classifierState = HandheldBurstClassifier.Empty;
        }

        _logger.LogInformation("Handheld scanner wired (RawInput active)");
        RaiseStatusChanged(connected: true, message: "Active");
    }

    private async Task UnwireAsync(CancellationToken ct)
    {
        lock (_stateLock)
        {
            // _wired is cleared inside the lock before any await, so a second concurrent unwire
            // returns at once instead of stopping the source twice.
            if (!_wired)
            {
                return;
            }
            _wired = false;
            _classifierState = HandheldBurstClassifier.Empty;
        }

        _keystrokeSource.KeystrokeObserved -= OnKeystrokeObserved;
        try
        {
            _flushTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }
        catch (ObjectDisposedException)
        {
            // Already disposed; ignore.
        }

        await _keystrokeSource.StopAsync(ct).ConfigureAwait(false);
        _logger.LogInformation("Handheld scanner unwired");
        RaiseStatusChanged(connected: false, message: "Disabled");
    }

    private void OnKeystrokeObserved(object? sender, HandheldKeystroke keystroke)
    {
        string? committedBarcode;
        bool wasIdle;

        lock (_stateLock)
        {
            int preCount = _classifierState.PendingCount;
            var result = HandheldBurstClassifier.Step(_classifierState, keystroke, _classifierSettings);
            _classifierState = result.NewState;
            committedBarcode = result.CompletedBarcode;
            // wasIdle marks only the first key of a burst that starts from an empty state. A key
            // that opens a new burst right after a gap leaves keys pending both before and after,
            // so ScanStarted is not raised for it.
            wasIdle = preCount == 0 && result.NewState.PendingCount > 0;

            // If we have pending chars, schedule the silence-flush.
            if (result.NewState.PendingCount > 0)
            {
                try
                {
                    // Each key moves the flush deadline to SilenceTimeoutMs after the latest key,
                    // so the timer fires only once typing stops.
                    _flushTimer.Change(dueTime: _classifierSettings.SilenceTimeoutMs, period: Timeout.Infinite);
                }
                catch (ObjectDisposedException)
                {
                    // Disposed concurrently; flush timer no longer needed.
                }
            }
        }

        // ScanStarted and CommitBarcode run after the lock is released, so neither subscriber code
        // nor waiter completion runs while _stateLock is held.
        if (wasIdle)
        {
            try { ScanStarted?.Invoke(this, EventArgs.Empty); }
            catch (Exception ex) { _logger.LogWarning(ex, "Handheld: ScanStarted subscriber threw"); }
        }

        if (committedBarcode is not null)
        {
            CommitBarcode(committedBarcode);
        }
    }

    private void OnFlushTick()
    {
        string? committedBarcode;
        lock (_stateLock)
        {
            // The timer callback runs on a thread-pool thread, so it reads and replaces the
            // classifier state under the same lock as OnKeystrokeObserved.
            var result = HandheldBurstClassifier.Flush(_classifierState,
                                                       Environment.TickCount64,
                                                       _classifierSettings);
            _classifierState = result.NewState;
            committedBarcode = result.CompletedBarcode;

            // The classifier may still have pending chars if the silence threshold hasn't elapsed yet.
            if (committedBarcode is null && _classifierState.PendingCount > 0)
            {
                try
                {
                    // A tick can arrive before the silence threshold by the tick clock. In that
                    // case Flush returns the state unchanged and the burst is polled again in 20
                    // ms. A rejected burst leaves an empty state, which stops the polling.
                    _flushTimer.Change(dueTime: 20, period: Timeout.Infinite);
                }
                catch (ObjectDisposedException)
                {
                    // Disposed.
                }
            }
        }

        if (committedBarcode is not null)
        {
            CommitBarcode(committedBarcode);
        }
    }

    private void CommitBarcode(string barcode)
    {
        _logger.LogInformation("Handheld scan committed: {Length} chars", barcode.Length);

        // The session id combines the UTC time to the millisecond with the first six hex digits of
        // a new GUID. Only RawBarcodeData is filled; every image and MRZ field is null.
        var session = new CapturedSession(
            SessionId: $"handheld-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid().ToString("N")[..6]}",
            ScannerFamily: ScannerFamily.Handheld,
            CapturedAtUtc: DateTime.UtcNow,
            IrFrontImage: null,
            IrBackImage: null,
            VisFrontImage: null,
            VisBackImage: null,
            UvFrontImage: null,
            UvBackImage: null,
            RawBarcodeData: barcode,
            RawMrzData: null);

        lock (_scanLock)
        {
            // The waiter is taken and cleared in one step, so one waiter receives at most one
            // session. With no waiter, the barcode is dropped after the log line, which records
            // only its length.
            var tcs = _scanTcs;
            _scanTcs = null;
            if (tcs is null)
            {
                return;
            }
            tcs.TrySetResult(session);
        }
    }

    private void RaiseStatusChanged(bool connected, string message)
    {
        StatusChanged?.Invoke(this, new ScannerStatusChangedEventArgs
        {
            Family = ScannerFamily.Handheld,
            IsConnected = connected,
            StatusMessage = message
        });
    }
}
