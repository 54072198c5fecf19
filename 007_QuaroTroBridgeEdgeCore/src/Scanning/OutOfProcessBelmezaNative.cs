using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// <see cref="IBelmezaNative"/> implementation that talks to a Belmeza worker sub-process over a
/// simple line-delimited JSON protocol on stdin/stdout. A native SDK crash terminates only the
/// worker child, not the host process.
///
/// One worker is spawned on demand and kept alive across scans (so per-call cost is one IPC
/// round-trip, not a relaunch); any IPC failure or unexpected worker exit tears it down so the next
/// call relaunches a fresh one. Disposing this instance kills the worker.
/// </summary>
internal sealed class OutOfProcessBelmezaNative : IBelmezaNative, IDisposable
{
    // UTF-8 WITHOUT a BOM for both the child's stdin and stdout. Encoding.UTF8 would emit a
    // U+FEFF BOM on flush, which corrupts the first JSON line of the protocol.
    private static readonly System.Text.UTF8Encoding Utf8NoBom = new(false);

    private readonly ILogger _logger;
    /// <summary>
    /// Substitutable so tests can supply a fake worker instead of spawning a real process.
    /// </summary>
    private readonly Func<IBelmezaWorkerProcess> _processFactory;
    /// <summary>
    /// Serialises all traffic, so exactly one request and its reply line are in flight on the pipe
    /// at a time.
    /// </summary>
    private readonly object _gate = new();
    private IBelmezaWorkerProcess? _worker;
    private bool _disposed;

    public OutOfProcessBelmezaNative(ILogger logger, Func<IBelmezaWorkerProcess>? processFactory = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _processFactory = processFactory ?? SpawnWorkerProcess;
    }

    public bool SetDllDirectory(string path)
        => Send(new BelmezaWorkerRequest
        {
            Method = BelmezaWorkerMethod.SetDllDirectory,
            Path = path
        }).Bool;

    public bool PreloadLibrary(string fullPath)
        => Send(new BelmezaWorkerRequest
        {
            Method = BelmezaWorkerMethod.PreloadLibrary,
            Path = fullPath
        }).Bool;

    public LibWfxErrCode InitEx(LibWfxInitMode mode)
        => (LibWfxErrCode) Send(new BelmezaWorkerRequest
        {
            Method = BelmezaWorkerMethod.InitEx,
            Mode = (int) mode
        }).Rc;

    // The event callback delegate cannot cross the process boundary, so it is not forwarded;
    // scan results are returned synchronously via SynchronizeScan.
    public LibWfxErrCode SetProperty(string jsonCmd, LibWfxEventCallback callback, nint userDef)
        => (LibWfxErrCode) Send(new BelmezaWorkerRequest
        {
            Method = BelmezaWorkerMethod.SetProperty,
            JsonCmd = jsonCmd
        }).Rc;

    public BelmezaSyncScanResult SynchronizeScan(string jsonCmd)
    {
        var response = Send(new BelmezaWorkerRequest
        {
            Method = BelmezaWorkerMethod.SynchronizeScan,
            JsonCmd = jsonCmd
        });

        return new BelmezaSyncScanResult(
            (LibWfxErrCode) response.Rc,
            response.ScanImageList,
            response.OcrResultList,
            response.ExceptionRet,
            response.EventRet);
    }

    public LibWfxErrCode Calibrate()
        => (LibWfxErrCode) Send(new BelmezaWorkerRequest
        {
            Method = BelmezaWorkerMethod.Calibrate
        }).Rc;

    public void Release()
    {
        lock (_gate)
        {
            // Release on a disposed instance, or with no live worker, does nothing and does not
            // spawn a worker just to release it.
            if (_disposed || _worker is null)
                return;
            try
            {
                SendLocked(new BelmezaWorkerRequest { Method = BelmezaWorkerMethod.Release });
            }
            catch (BelmezaWorkerException ex)
            {
                // Worker may already be gone; shutdown still reaps it, so this is best-effort.
                _logger.LogDebug(ex, "Belmeza worker Release send failed (worker likely already gone)");
            }

            ShutdownWorkerLocked();
        }
    }

    private BelmezaWorkerResponse Send(BelmezaWorkerRequest request)
    {
        lock (_gate)
            return SendLocked(request);
    }

    private BelmezaWorkerResponse SendLocked(BelmezaWorkerRequest request)
    {
        // Checked under the lock, so no call can restart the worker after Dispose has run.
        ObjectDisposedException.ThrowIf(_disposed, this);

        EnsureWorkerLocked();
        // Non-null here because EnsureWorkerLocked either assigns a worker or throws.
        var process = _worker!;

        try
        {
            var json = JsonSerializer.Serialize(request, BelmezaWorkerJsonContext.Default.BelmezaWorkerRequest);
            process.Input.WriteLine(json);
            // Flushing is required; without it the request may sit in the buffer while ReadLine
            // blocks forever.
            process.Input.Flush();

            // The protocol is strictly one response line per request line; a missing reply means
            // the child has died.
            var line = process.Output.ReadLine();
            if (line is null)
            {
                throw new BelmezaWorkerException(
                    $"Belmeza SDK worker closed its output stream before responding to {request.Method} (native crash or unexpected exit)");
            }

            var response = JsonSerializer.Deserialize(line, BelmezaWorkerJsonContext.Default.BelmezaWorkerResponse);
            if (response is null)
            {
                throw new BelmezaWorkerException(
                    $"Belmeza SDK worker returned an unparsable response frame for {request.Method}");
            }

            // A worker that answers but reports failure is torn down too, so any fault always
            // leads to a fresh worker.
            if (!response.Ok)
            {
                throw new BelmezaWorkerException(
                    $"Belmeza SDK worker reported a managed fault for {request.Method}: {response.Error}");
            }

            return response;
        }
        catch (BelmezaWorkerException)
        {
            _logger.LogWarning(
                "Belmeza SDK worker fault on {Method}; tearing down worker so it relaunches on the next attempt",
                request.Method);
            // The worker is discarded before rethrowing, because after a fault its stream may be
            // out of step with requests.
            ShutdownWorkerLocked();
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Belmeza SDK worker IPC failed on {Method}; treating as worker crash", request.Method);
            ShutdownWorkerLocked();
            // Other exceptions such as I/O or JSON errors are wrapped, so callers only need to
            // handle BelmezaWorkerException.
            throw new BelmezaWorkerException($"Belmeza SDK worker IPC failed for {request.Method}", ex);
        }
    }

    private void EnsureWorkerLocked()
    {
        var worker = _worker;
        // A live worker is reused; one that has exited is reaped before a replacement is created.
        if (worker is not null && !worker.HasExited)
            return;

        if (_worker is not null)
            ShutdownWorkerLocked();

        _worker = _processFactory() ?? throw new BelmezaWorkerException("Belmeza worker factory returned null");
        _logger.LogInformation("Belmeza SDK worker process started (out-of-process isolation: a native SDK crash terminates only this worker)");
    }

    private void ShutdownWorkerLocked()
    {
        var worker = _worker;
        // The field is cleared first, so even if Kill or Dispose throws, the next call still
        // launches a new worker.
        _worker = null;
        if (worker is null)
            return;
        // The worker process must never outlive its controlling host, so it is killed
        // unconditionally before being disposed.
        try
        {
            worker.Kill();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Belmeza worker kill threw during teardown (best-effort)");
        }

        try
        {
            worker.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Belmeza worker dispose threw during teardown (best-effort)");
        }
    }

    /// <summary>
    /// Spawns the worker as a child sub-process of THIS process (same executable, worker mode)
    /// with redirected stdin/stdout.
    /// </summary>
    private static IBelmezaWorkerProcess SpawnWorkerProcess()
    {
        var exe = Environment.ProcessPath ?? throw new BelmezaWorkerException("Environment.ProcessPath is null; cannot spawn Belmeza worker");

        var startInfo = new ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Utf8NoBom,
            WorkingDirectory = AppContext.BaseDirectory
        };
        // This flag makes the same executable start in worker mode rather than as the service.
        startInfo.ArgumentList.Add("--belmeza-worker");

        var process = Process.Start(startInfo);
        if (process is null)
            throw new BelmezaWorkerException("Process.Start returned null for the Belmeza worker");

        return new RealBelmezaWorkerProcess(process);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Idempotent, so a second Dispose does not attempt teardown again.
            if (_disposed)
                return;
            _disposed = true;
            ShutdownWorkerLocked();
        }
    }

    private sealed class RealBelmezaWorkerProcess : IBelmezaWorkerProcess
    {
        private readonly Process _process;

        public RealBelmezaWorkerProcess(Process process)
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
                    // A process whose state can no longer be queried is treated as exited, so it
                    // gets replaced.
                    return true;
                }
            }
        }

        public void Kill()
        {
            try
            {
                // The entire tree is killed, so any process the worker started is stopped along
                // with it.
                if (!_process.HasExited)
                    _process.Kill(entireProcessTree: true);
            }
            catch (Exception)
            {
                // best-effort
            }
        }

        public void Dispose()
        {
            try
            {
                _process.Dispose();
            }
            catch (Exception)
            {
                // best-effort
            }
        }
    }
}
