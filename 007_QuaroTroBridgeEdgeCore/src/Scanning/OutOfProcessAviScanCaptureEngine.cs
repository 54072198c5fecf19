/*
 * Runs capture requests in a child process, which is this same executable relaunched in worker
 * mode, and sends one JSON line per request over stdio. Every public member takes one lock, so
 * only one request is ever in flight. EnsureWorkerReadyLocked starts a worker on demand and sends
 * it Initialize. A worker is killed and dropped after any fault, after Shutdown, or when a capture
 * response says it is exiting. Consecutive faults feed a circuit breaker that stops relaunches
 * during a cooldown. Image bytes come back as files in a per-capture handoff directory, and
 * leftovers under the handoff root are swept when the engine is constructed.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

internal sealed class OutOfProcessAviScanCaptureEngine : IBelmezaCaptureEngine, IDisposable,
    ConfigurableAviScanDirectory
{
    private readonly ILogger _logger;
    /// <summary>
    /// Guards every mutable field below and serializes all worker exchanges. Because ExchangeLocked
    /// has no read timeout, a hung worker also blocks callers of IsReady and RuntimeDirectory until
    /// it answers.
    /// </summary>
    private readonly object _gate = new();
    private readonly Func<IBelmezaAviScanWorkerProcess> _processFactory;
    private readonly string _handoffRoot;
    /// <summary>
    /// Number of faults in a row that opens the breaker; it is at least 1, so a configured 0 or a
    /// negative value trips on the first fault.
    /// </summary>
    private readonly int _maxConsecutiveFaults;
    private readonly TimeSpan _faultCooldown;
    /// <summary>
    /// Not readonly because SetAviScanDirectory can replace it; the value only reaches a worker
    /// through the Initialize request sent after a spawn.
    /// </summary>
    private string _aviScanDirectory;
    private readonly bool _autoScan;
    private readonly int _paperPollIntervalMs;
    private readonly bool _requireClearFirst;
    private readonly bool _beepOnCapture;
    private IBelmezaAviScanWorkerProcess? _worker;
    private bool _ready;
    private string? _runtimeDirectory;
    private bool _disposed;
    /// <summary>
    /// Faults since the last success. A successful Initialize or capture resets it, and so does an
    /// expired cooldown.
    /// </summary>
    private int _consecutiveFaults;
    /// <summary>
    /// default means the breaker has never tripped or has already been reset; any other value is
    /// the UTC time when relaunching may resume.
    /// </summary>
    private DateTime _breakerOpenUntilUtc;

    public OutOfProcessAviScanCaptureEngine(
        ILogger logger,
        string? aviScanDirectory = null,
        bool autoScan = true,
        int paperPollIntervalMs = 500,
        bool requireClearFirst = true,
        bool beepOnCapture = false,
        int maxConsecutiveWorkerFaults = 5,
        int workerFaultCooldownSeconds = 60,
        string? handoffRoot = null,
        Func<IBelmezaAviScanWorkerProcess>? processFactory = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _aviScanDirectory = aviScanDirectory ?? string.Empty;
        _autoScan = autoScan;
        // Out-of-range poll intervals are pulled into 200–5000 ms; for example 100 becomes 200 and
        // 10000 becomes 5000.
        _paperPollIntervalMs = Math.Clamp(paperPollIntervalMs, 200, 5000);
        _requireClearFirst = requireClearFirst;
        _beepOnCapture = beepOnCapture;
        _maxConsecutiveFaults = Math.Max(1, maxConsecutiveWorkerFaults);
        // The cooldown is clamped to 5–3600 seconds, so a configured 2 gives 5 seconds and the
        // default 60 is kept.
        _faultCooldown = TimeSpan.FromSeconds(Math.Clamp(workerFaultCooldownSeconds, 5, 3600));
        _handoffRoot = handoffRoot ?? DefaultHandoffRoot();
        // A supplied factory replaces SpawnWorkerProcess; whatever it returns is used through the
        // same Input/Output line protocol.
        _processFactory = processFactory ?? SpawnWorkerProcess;
        // Reap handoff directories left by a previous host that crashed mid-capture.
        SweepHandoffRoot(TimeSpan.Zero);
    }

    /// <summary>Where the worker writes capture frames for the host to read.</summary>
    public static string DefaultHandoffRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "QuaroTro", "Edge", "belmeza-handoff");

    /// <summary>
    /// Reports the last known state, not a live check of the process; a worker that died after its
    /// last exchange still reads as ready until the next Initialize or capture finds it gone.
    /// </summary>
    public bool IsReady
    {
        get
        {
            lock (_gate)
            {
                return _ready;
            }
        }
    }

    public string? RuntimeDirectory
    {
        get
        {
            lock (_gate)
            {
                return _runtimeDirectory;
            }
        }
    }

    /// <summary>
    /// Affects only the next Initialize request; a worker that is already running keeps the
    /// directory it was initialized with.
    /// </summary>
    public void SetAviScanDirectory(string? directory)
    {
        lock (_gate)
        {
            _aviScanDirectory = directory ?? string.Empty;
        }
    }

    public bool Initialize()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // When a worker is already ready and alive this returns true without any exchange;
            // otherwise it may spawn, or it may be refused by the breaker.
            return EnsureWorkerReadyLocked();
        }
    }

    /// <summary>
    /// Sends a polite Shutdown request and then kills the worker regardless. The engine is not
    /// disposed, so a later Initialize or capture launches a fresh worker.
    /// </summary>
    public void Shutdown()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Only a worker that has not exited is asked to shut down; a failed send is logged at
            // debug level because the kill that follows ends the process anyway.
            if (_worker is { HasExited: false })
            {
                try
                {
                    ExchangeLocked(new BelmezaAviScanWorkerRequest { Method = BelmezaAviScanWorkerMethod.Shutdown });
                }
                catch (BelmezaAviScanWorkerException ex)
                {
                    _logger.LogDebug(ex, "Belmeza AviScan worker Shutdown send failed (worker likely gone)");
                }
            }

            _ready = false;
            RetireWorkerLocked();
        }
    }

    /// <summary>
    /// The token is checked only once, before any work starts; it is not passed to the worker, so a
    /// capture already sent runs until the worker answers. onArmed fires after the worker is ready
    /// and before the request goes out, while the lock is still held.
    /// </summary>
    public BelmezaCaptureResult CaptureVisIr(
        TimeSpan timeout,
        CancellationToken ct,
        BelmezaCaptureMode mode = BelmezaCaptureMode.NewDocument,
        Action? onArmed = null)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (ct.IsCancellationRequested)
            {
                return new BelmezaCaptureResult(BelmezaCaptureStatus.Failed, null, null);
            }

            if (!EnsureWorkerReadyLocked())
            {
                return new BelmezaCaptureResult(BelmezaCaptureStatus.Failed, null, null);
            }

            RaiseArmed(onArmed);

            // Capture frames travel worker→host as files in a per-capture handoff directory, which keeps
            // the multi-megabyte images off the JSON line.
            var handoff = Path.Combine(_handoffRoot, Guid.NewGuid().ToString("N"));
            try
            {
                return CaptureWithHandoffLocked(timeout, mode, handoff);
            }
            finally
            {
                // Runs after the frames have been read into memory, or after a failure, so each
                // per-capture directory is removed whatever the outcome.
                DeleteHandoff(handoff);
            }
        }
    }

    /// <summary>
    /// Sends the capture request and turns the response into a result. A worker that sets Ok false,
    /// including after a handoff write failure, surfaces here as an exception, and the handoff
    /// directory is then checked for frames.
    /// </summary>
    private BelmezaCaptureResult CaptureWithHandoffLocked(TimeSpan timeout, BelmezaCaptureMode mode, string handoff)
    {
        BelmezaAviScanWorkerResponse response;
        try
        {
            // The timeout is clamped to 100–120000 ms, the same range the worker applies; 0
            // becomes 100 and 300000 becomes 120000.
            response = ExchangeLocked(new BelmezaAviScanWorkerRequest
            {
                Method = BelmezaAviScanWorkerMethod.CaptureVisIr,
                TimeoutMs = (int)Math.Clamp(timeout.TotalMilliseconds, 100, 120_000),
                AutoScan = _autoScan,
                PaperPollIntervalMs = _paperPollIntervalMs,
                RequireClearFirst = _requireClearFirst,
                Mode = (int)mode,
                BeepOnCapture = _beepOnCapture,
                HandoffDirectory = handoff
            });
        }
        catch (BelmezaAviScanWorkerException ex)
        {
            // Worker death after its handoff was already written is still a live capture: the host reads the
            // frames itself. Otherwise the fault counts toward the circuit breaker.
            if (TryReadHandoff(handoff, out var lateVis, out var lateIr))
            {
                _logger.LogWarning(ex, "Belmeza AviScan worker died after writing its capture; using the handed-off frames");
                // _ready is left as it was, but with _worker now null the fast path in
                // EnsureWorkerReadyLocked fails, so the next call spawns a new worker.
                RetireWorkerLocked();
                _consecutiveFaults = 0;
                return new BelmezaCaptureResult(BelmezaCaptureStatus.Captured, lateVis, lateIr);
            }

            _logger.LogWarning(ex, "Belmeza AviScan worker CaptureVisIr failed");
            RecordFaultLocked(ex.Message);
            RetireWorkerLocked();
            _ready = false;
            return new BelmezaCaptureResult(BelmezaCaptureStatus.Failed, null, null);
        }

        // The worker is retired before the status is looked at, so a successful capture always
        // leaves the next request to a newly spawned worker.
        if (response.WorkerExiting)
        {
            RetireWorkerLocked();
        }

        // The int from the worker is cast back unchecked, so any value the worker sends becomes a
        // status.
        var status = (BelmezaCaptureStatus)response.Status;
        if (status != BelmezaCaptureStatus.Captured)
        {
            // Non-captured statuses come from a healthy worker answering a real request; they don't
            // count toward the circuit breaker.
            return new BelmezaCaptureResult(status, null, null);
        }

        if (!TryReadHandoff(handoff, out var vis, out var ir))
        {
            // This counts as neither a fault nor a success: the breaker counter is left as it is
            // and the result is Failed.
            _logger.LogError("Belmeza AviScan worker reported a capture but its handoff was missing or incomplete");
            return new BelmezaCaptureResult(BelmezaCaptureStatus.Failed, null, null);
        }

        _consecutiveFaults = 0;
        return new BelmezaCaptureResult(BelmezaCaptureStatus.Captured, vis, ir);
    }

    private void RaiseArmed(Action? onArmed)
    {
        if (onArmed is null)
        {
            return;
        }

        try
        {
            onArmed();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Belmeza capture armed callback threw");
        }
    }

    /// <summary>
    /// Fast path: the worker is flagged ready and still running. Otherwise any stale worker is
    /// killed first, the breaker is consulted, and only then is a new process spawned and sent
    /// Initialize.
    /// </summary>
    private bool EnsureWorkerReadyLocked()
    {
        if (_ready && _worker is { HasExited: false })
        {
            return true;
        }

        if (_worker != null)
        {
            RetireWorkerLocked();
        }

        // While the breaker is open nothing is spawned, and callers get a Failed or not-ready
        // result immediately.
        if (IsBreakerOpenLocked(out var retryAtUtc))
        {
            _logger.LogDebug("Belmeza AviScan worker relaunch suppressed until {RetryAt:HH:mm:ss} UTC", retryAtUtc);
            _ready = false;
            return false;
        }

        try
        {
            // A null from the factory is turned into the worker exception type, so it is counted
            // as a fault like a crash.
            _worker = _processFactory() ?? throw new BelmezaAviScanWorkerException("Belmeza AviScan worker factory returned null");
            _logger.LogInformation("Belmeza AviScan worker process started (out-of-process isolation)");
            var initResponse = ExchangeLocked(new BelmezaAviScanWorkerRequest
            {
                Method = BelmezaAviScanWorkerMethod.Initialize,
                AviScanDirectory = _aviScanDirectory
            });
            _ready = initResponse.Ready;
            // The runtime directory is stored even when the worker reports not-ready, so
            // RuntimeDirectory reflects the last Initialize reply.
            _runtimeDirectory = initResponse.RuntimeDirectory;
            if (!_ready)
            {
                _logger.LogWarning("Belmeza AviScan worker Initialize returned not-ready");
                // A live worker that cannot get ready is still counted as a fault, so a missing
                // runtime eventually trips the breaker instead of respawning on every call.
                RecordFaultLocked("worker reported not-ready");
                RetireWorkerLocked();
                return false;
            }

            _consecutiveFaults = 0;
            _logger.LogInformation("Belmeza AviScan worker ready (runtime={Runtime})", Path.GetFileName(_runtimeDirectory ?? string.Empty));
            return true;
        }
        catch (BelmezaAviScanWorkerException ex)
        {
            // Worker crash or IPC error during Initialize: report not-ready and count the fault.
            _logger.LogWarning(ex, "Belmeza AviScan worker Initialize failed (worker crash or IPC)");
            RecordFaultLocked(ex.Message);
            RetireWorkerLocked();
            _ready = false;
            return false;
        }
    }

    /// <summary>
    /// Sends one request line and reads exactly one response line; there is no read timeout, so a
    /// silent worker blocks here while the gate is held. Every failure surfaces as
    /// BelmezaAviScanWorkerException so callers catch a single type.
    /// </summary>
    private BelmezaAviScanWorkerResponse ExchangeLocked(BelmezaAviScanWorkerRequest request)
    {
        var worker = _worker ?? throw new BelmezaAviScanWorkerException($"No Belmeza AviScan worker for {request.Method}");
        try
        {
            // Each request is serialized as one line and flushed at once; without the flush the
            // worker could wait on buffered input while this side waits on its reply.
            worker.Input.WriteLine(JsonSerializer.Serialize(request, BelmezaAviScanWorkerJsonContext.Default.BelmezaAviScanWorkerRequest));
            worker.Input.Flush();
            var line = worker.Output.ReadLine()
                ?? throw new BelmezaAviScanWorkerException($"Belmeza AviScan worker closed stdout before responding to {request.Method}");
            var response = JsonSerializer.Deserialize(line, BelmezaAviScanWorkerJsonContext.Default.BelmezaAviScanWorkerResponse)
                ?? throw new BelmezaAviScanWorkerException($"Belmeza AviScan worker returned an unparsable frame for {request.Method}");
            // Converting Ok=false into an exception gives every caller a single catch path for
            // worker errors and IPC errors.
            if (!response.Ok)
            {
                throw new BelmezaAviScanWorkerException($"Belmeza AviScan worker fault for {request.Method}: {response.Error}");
            }

            return response;
        }
        catch (BelmezaAviScanWorkerException)
        {
            // Already the right type, so it is rethrown unchanged and not wrapped a second time.
            throw;
        }
        catch (Exception ex)
        {
            throw new BelmezaAviScanWorkerException($"Belmeza AviScan worker IPC failed for {request.Method}", ex);
        }
    }

    /// <summary>
    /// With the default threshold of 5, the first four faults only increment the counter. The fifth
    /// sets the reopen time to now plus the cooldown and logs an error.
    /// </summary>
    private void RecordFaultLocked(string reason)
    {
        _consecutiveFaults++;
        if (_consecutiveFaults < _maxConsecutiveFaults)
        {
            return;
        }

        _breakerOpenUntilUtc = DateTime.UtcNow + _faultCooldown;
        _logger.LogError(
            "Belmeza AviScan worker failed {Count} times in a row ({Reason}); pausing relaunch until {RetryAt:HH:mm:ss} UTC",
            _consecutiveFaults,
            reason,
            _breakerOpenUntilUtc);
    }

    /// <summary>
    /// Once the cooldown has passed, the first check clears the reopen time and the counter
    /// together, so the relaunch that follows starts with a fresh fault budget.
    /// </summary>
    private bool IsBreakerOpenLocked(out DateTime retryAtUtc)
    {
        retryAtUtc = _breakerOpenUntilUtc;
        if (DateTime.UtcNow < _breakerOpenUntilUtc)
        {
            return true;
        }

        if (_breakerOpenUntilUtc != default)
        {
            _breakerOpenUntilUtc = default;
            _consecutiveFaults = 0;
            _logger.LogInformation("Belmeza AviScan worker relaunch cooldown elapsed; retrying");
        }

        return false;
    }

    /// <summary>
    /// The field is cleared before killing so that no path can reuse a worker that is being torn
    /// down. Kill and Dispose are each attempted even if the other throws. _ready is not changed
    /// here; callers handle it.
    /// </summary>
    private void RetireWorkerLocked()
    {
        var worker = _worker;
        _worker = null;
        if (worker == null)
        {
            return;
        }

        try
        {
            worker.Kill();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Belmeza AviScan worker kill threw (best-effort)");
        }

        try
        {
            worker.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Belmeza AviScan worker dispose threw (best-effort)");
        }
    }

    /// <summary>
    /// Reads a worker capture handoff. The handoff directory holds vis.jpg, optional ir.jpg, and a
    /// "complete" marker written last — a directory without the marker is a capture caught mid-write.
    /// </summary>
    private bool TryReadHandoff(string directory, out byte[]? vis, out byte[]? ir)
    {
        // Three rules apply: the completion marker must exist, and vis.jpg must exist and be
        // non-empty; ir.jpg is optional, and an empty IR file is treated as absent. Any I/O error
        // reports false with both outputs null.
        vis = null;
        ir = null;
        try
        {
            if (!File.Exists(Path.Combine(directory, BelmezaAviScanWorkerHost.HandoffCompleteMarker)))
            {
                return false;
            }

            var visPath = Path.Combine(directory, "vis.jpg");
            if (!File.Exists(visPath))
            {
                return false;
            }

            vis = File.ReadAllBytes(visPath);
            if (vis.Length == 0)
            {
                vis = null;
                return false;
            }

            var irPath = Path.Combine(directory, "ir.jpg");
            if (File.Exists(irPath))
            {
                var irBytes = File.ReadAllBytes(irPath);
                if (irBytes.Length > 0)
                {
                    ir = irBytes;
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Belmeza AviScan capture handoff could not be read");
            vis = null;
            ir = null;
            return false;
        }
    }

    /// <summary>
    /// A directory that cannot be deleted is only logged; the capture result is unaffected, and the
    /// next construction sweeps it.
    /// </summary>
    private void DeleteHandoff(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Belmeza AviScan capture handoff could not be deleted");
        }
    }

    /// <summary>
    /// Deletes handoff capture directories not written to within <paramref name="minimumAge"/> — the
    /// leavings of a host that died between writing a capture and reading it.
    /// </summary>
    internal void SweepHandoffRoot(TimeSpan minimumAge)
    {
        try
        {
            if (!Directory.Exists(_handoffRoot))
            {
                return;
            }

            // With TimeSpan.Zero the cutoff is now, so every directory not written to after this
            // moment is deleted; a positive age spares recent ones. Only subdirectories are
            // touched, and loose files in the root stay.
            var cutoffUtc = DateTime.UtcNow - minimumAge;
            foreach (var directory in Directory.EnumerateDirectories(_handoffRoot))
            {
                if (Directory.GetLastWriteTimeUtc(directory) > cutoffUtc)
                {
                    continue;
                }

                DeleteHandoff(directory);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Belmeza AviScan handoff sweep failed");
        }
    }

    /// <summary>
    /// The default process factory: launches this host executable again in worker mode, talking JSON lines
    /// over stdio.
    /// </summary>
    internal static IBelmezaAviScanWorkerProcess SpawnWorkerProcess()
    {
        // The worker is this same executable started with the worker switch. Stdout is decoded as
        // UTF-8 without a BOM, matching the worker's own writer, and the working directory is the
        // application base directory.
        var hostPath = Environment.ProcessPath
            ?? throw new BelmezaAviScanWorkerException("Environment.ProcessPath is null; cannot spawn Belmeza AviScan worker");
        var startInfo = new ProcessStartInfo
        {
            FileName = hostPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Utf8NoBom,
            WorkingDirectory = AppContext.BaseDirectory
        };
        startInfo.ArgumentList.Add(BelmezaAviScanWorkerHost.CommandLineSwitch);
        var process = Process.Start(startInfo)
            ?? throw new BelmezaAviScanWorkerException("Process.Start returned null for AviScan worker");
        return new RealBelmezaAviScanWorkerProcess(process);
    }

    /// <summary>
    /// Kills the worker without sending a Shutdown request. Afterwards Initialize and CaptureVisIr
    /// throw ObjectDisposedException, while Shutdown and a second Dispose return quietly.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _ready = false;
            RetireWorkerLocked();
        }
    }

    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Adapts a Process to the worker interface by exposing its redirected stdin and stdout as the
    /// request and response streams.
    /// </summary>
    private sealed class RealBelmezaAviScanWorkerProcess : IBelmezaAviScanWorkerProcess
    {
        private readonly Process _process;

        public RealBelmezaAviScanWorkerProcess(Process process)
        {
            _process = process;
        }

        public TextWriter Input => _process.StandardInput;
        public TextReader Output => _process.StandardOutput;
        public bool HasExited
        {
            get
            {
                try
                {
                    return _process.HasExited;
                }
                catch (Exception)
                {
                    // A process whose state can no longer be queried is treated as exited, so
                    // callers retire it instead of writing to it.
                    return true;
                }
            }
        }

        public void Kill()
        {
            try
            {
                if (!_process.HasExited)
                {
                    // The whole process tree is killed, so any child processes the worker started
                    // end with it.
                    _process.Kill(entireProcessTree: true);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning("Belmeza AviScan worker Kill: " + ex.GetType().Name);
            }
        }

        public void Dispose()
        {
            try
            {
                _process.Dispose();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning("Belmeza AviScan worker Dispose: " + ex.GetType().Name);
            }
        }
    }
}
