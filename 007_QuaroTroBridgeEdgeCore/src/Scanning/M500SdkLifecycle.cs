/*
 * Loads and initializes the M500 native SDK, and later closes, soft-disconnects or resets it.
 * Initialize, ResetAsync, Close and SoftDisconnect each take one gate semaphore, so these
 * transitions never interleave. Initialize runs the whole sequence before marking the state Ready:
 * it sets the DLL directory and loads the DLL, sets the native log path, runs Init and callback
 * registration under the shared WDAPI semaphore, then logs in and sets the scan mode and options.
 * ResetAsync closes the SDK and then replays that sequence with the path and callback saved by the
 * last successful initialization. SoftDisconnect logs out without closing, and Close closes the
 * native SDK. Both leave the state Disconnected, so a later Initialize runs the full sequence
 * again.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

internal sealed class M500SdkLifecycle : IDisposable
{
    /// <summary>
    /// Upper bound on the wait for the shared WDAPI semaphore during initialization; on timeout the
    /// init is abandoned with state InitFailed instead of holding the lifecycle gate indefinitely.
    /// </summary>
    private const int WdapiInitTimeoutMs = 20000; // 20 seconds for WDAPI (vendor SDK) lock wait

    private readonly ILogger _logger;
    private readonly M500Options _options;
    private readonly IM500Native _native;
    /// <summary>
    /// Optional; when null, Init and RegisterCallback run without waiting on any shared semaphore.
    /// </summary>
    private readonly WdapiSemaphore? _wdapiSem;
    /// <summary>
    /// Current lifecycle state, written only inside gated operations and read without the gate
    /// through State and IsInitialized.
    /// </summary>
    private M500SdkResult _state;
    private bool _disposed;

    public M500SdkLifecycle(ILogger logger)
        : this(logger, options: null, native: null, wdapiSem: null)
    {
    }

    public M500SdkLifecycle(ILogger logger, IOptions<M500Options>? options, IM500Native? native)
        : this(logger, options, native, wdapiSem: null)
    {
    }

    public M500SdkLifecycle(ILogger logger, IOptions<M500Options>? options, IM500Native? native, WdapiSemaphore? wdapiSem)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
        // A null options wrapper falls back to a default M500Options and a null native falls back
        // to DefaultM500Native, so the shorter constructors still give a working instance.
        _options = options?.Value ?? new M500Options();
        _native = native ?? new DefaultM500Native();
        _wdapiSem = wdapiSem;
    }

    /// <summary>
    /// Capacity one makes this a mutex over the lifecycle operations; being a SemaphoreSlim lets
    /// ResetAsync wait on it asynchronously.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// Handle from LoadLibrary; it stays IntPtr.Zero when the explicit load failed, and
    /// initialization continues anyway.
    /// </summary>
    private IntPtr _loadedModule = IntPtr.Zero;

    public M500SdkResult State => _state;

    public bool IsInitialized => _state == M500SdkResult.Ready;

    /// <summary>
    /// Returns true when the SDK is Ready after the call, including when it already was, and false
    /// on a WDAPI timeout or a rejected Init; blocks synchronously on the lifecycle gate.
    /// </summary>
    public bool Initialize(string dllPath, M500Scanner.M500Dll.AppDel callback)
    {
        ArgumentNullException.ThrowIfNull(dllPath);
        ArgumentNullException.ThrowIfNull(callback);

        _lifecycleGate.Wait();
        try
        {
            return InitializeCore(dllPath, callback);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Set only at the end of a fully successful InitializeCore so ResetAsync can replay the same
    /// initialization; both stay null until then.
    /// </summary>
    private string? _lastDllPath;
    private M500Scanner.M500Dll.AppDel? _lastCallback;

    /// <summary>
    /// Runs as two separately gated phases: close and mark Disconnected, then reinitialize. The
    /// gate is released between them, so other waiting lifecycle calls may run in between; that is
    /// why the disposed check is repeated. Returns the resulting state, for example InitFailed if
    /// the WDAPI wait times out during reinit.
    /// </summary>
    public async Task<M500SdkResult> ResetAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
        string dllPath;
        M500Scanner.M500Dll.AppDel callback;
        try
        {
            if (_disposed)
            {
                return M500SdkResult.Uninitialized;
            }

            dllPath = _lastDllPath!;
            callback = _lastCallback!;
            // Guards the null-forgiving reads above: without a prior successful Initialize there
            // is nothing to replay, and the state is returned unchanged.
            if (dllPath is null || callback is null)
            {
                _logger.LogWarning(
                    "M500SdkLifecycle.ResetAsync called before any successful Initialize; nothing to reset");
                return _state;
            }

            CloseCore();
            _state = M500SdkResult.Disconnected;
        }
        finally
        {
            _lifecycleGate.Release();
        }

        // Forces the rest to continue asynchronously, and cancellation is checked between the
        // phases; cancelling here leaves the SDK closed and Disconnected.
        await Task.Yield();
        ct.ThrowIfCancellationRequested();

        await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                return M500SdkResult.Uninitialized;
            }

            // The bool result is ignored; the outcome is reported through _state.
            InitializeCore(dllPath, callback);
            return _state;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public void Close()
    {
        _lifecycleGate.Wait();
        try
        {
            CloseCore();
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Acts only when Ready. A failed or throwing logout is logged, not propagated, and the state
    /// becomes Disconnected regardless, so the next Initialize repeats the full init sequence.
    /// </summary>
    public void SoftDisconnect()
    {
        _lifecycleGate.Wait();
        try
        {
            if (_disposed || _state != M500SdkResult.Ready)
            {
                return;
            }

            try
            {
                int logoutResult = _native.LogIn(false);
                if (logoutResult < 0)
                {
                    _logger.LogDebug(
                        "M500_LogIn(false) returned {Result} (non-fatal)",
                        logoutResult);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "M500_LogIn(false) threw during soft disconnect (best effort)");
            }

            _state = M500SdkResult.Disconnected;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// _disposed is set before Close so a lifecycle call that gets the gate afterwards sees it;
    /// Close still runs because CloseCore does not check the flag. A second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Close();
        _lifecycleGate.Dispose();
    }

    private bool InitializeCore(string dllPath, M500Scanner.M500Dll.AppDel callback)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(M500SdkLifecycle));
        }

        // Already Ready: nothing is reloaded and the supplied callback is not registered again.
        if (_state == M500SdkResult.Ready)
        {
            return true;
        }

        // The M500 DLL relies on its DLL search directory being set so that
        // hardware drivers (WDAPI) can be located.
        _native.SetDllDirectory(dllPath);

        string dllFullPath = Path.Combine(dllPath, "M500dll.dll");
        _loadedModule = _native.LoadLibrary(dllFullPath);
        // A failed explicit load is only logged; the native calls below are still attempted.
        if (_loadedModule == IntPtr.Zero)
        {
            int win32Error = Marshal.GetLastWin32Error();
            _logger.LogWarning(
                "LoadLibrary(M500dll.dll) returned 0 for {Path} (win32 error {Err}); continuing with DllImport fallback",
                dllFullPath, win32Error);
        }

        // Point the SDK's native log at the Edge logs directory.
        // Best-effort: the native side may be missing or throw; log and continue.
        TrySetNativeLogPath();

        // Acquire the WDAPI semaphore to serialize vendor SDK calls.
        // Hold the lock through both Init() and RegisterCallback().
        // A timeout is logged and reported through the return value.
        bool wdapiAcquired = false;
        try
        {
            if (_wdapiSem != null)
            {
                wdapiAcquired = _wdapiSem.Wait(WdapiInitTimeoutMs);
                if (!wdapiAcquired)
                {
                    _logger.LogWarning(
                        "WDAPI semaphore timeout ({TimeoutMs}ms) — aborting M500 init (Init+RegisterCallback)",
                        WdapiInitTimeoutMs);
                    _state = M500SdkResult.InitFailed;
                    return false;
                }
            }

            int initResult = _native.Init(0);
            // Negative results fail initialization except -1, which is let through: -1 continues
            // to RegisterCallback, while -2 sets InitFailed and returns false. The finally block
            // still releases the semaphore on this early return.
            if (initResult < 0 && initResult != -1)
            {
                _logger.LogError("M500_Init returned {Result}", initResult);
                _state = M500SdkResult.InitFailed;
                return false;
            }

            _native.RegisterCallback(callback);
        }
        finally
        {
            // Release only what was acquired; after a timeout or with no semaphore supplied
            // nothing is released.
            if (wdapiAcquired)
            {
                _wdapiSem!.Release();
            }
        }

        // The login result is logged but not checked, so a negative value does not stop the SDK
        // from becoming Ready.
        int loginResult = _native.LogIn(true);
        _logger.LogInformation("M500_LogIn(true) returned {Result}", loginResult);

        _native.ScanMode(3);
        try
        {
            // An exception part-way through ApplyOptions leaves the remaining settings at SDK
            // defaults but does not fail initialization.
            ApplyOptions();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "M500 ApplyOptions failed (non-fatal, running with SDK defaults)");
        }

        // Saved just before the state becomes Ready, so ResetAsync replays exactly this path and
        // callback.
        _lastDllPath = dllPath;
        _lastCallback = callback;

        _state = M500SdkResult.Ready;
        _logger.LogInformation(
            "M500 SDK initialized from {Path} (ScanMode=3, UseAssureID={UseAssureId}, Ir={Ir}, Uv={Uv}, Illum={Illum}, Bcd={Bcd})",
            dllPath,
            _options.UseAssureId,
            _options.IrEnhance,
            _options.UvEnhance,
            _options.IllumOption,
            _options.BarcodeDecoderEnabled);
        return true;
    }

    /// <summary>
    /// Any failure, including directory creation, is swallowed at Debug level, so log setup cannot
    /// stop initialization.
    /// </summary>
    private void TrySetNativeLogPath()
    {
        try
        {
            // Native SDK logs go to %ProgramData%/QuaroTro/Edge/logs/m500.
            string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string logDir = Path.Combine(commonAppData, "QuaroTro", "Edge", "logs", "m500");
            Directory.CreateDirectory(logDir);
            _native.SetLogPath(logDir);
            _logger.LogDebug("M500 native log path set to {LogDir}", logDir);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "M500 SetLogPath failed (non-fatal; diagnostic only)");
        }
    }

    /// <summary>
    /// Skipped only for Uninitialized; from any other state the native Close is attempted, its
    /// exceptions are logged, and the state ends Disconnected.
    /// </summary>
    private void CloseCore()
    {
        if (_state == M500SdkResult.Uninitialized)
        {
            return;
        }

        try
        {
            _native.Close();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "M500_Close threw (best effort)");
        }

        _state = M500SdkResult.Disconnected;
    }

    /// <summary>
    /// Settings are sent in turn; a negative result is logged and the next setting is still
    /// applied, while SetIllumOpt's result is not inspected. UseAssureId is sent as 1 for true and
    /// 0 for false.
    /// </summary>
    private void ApplyOptions()
    {
        int useAssureIdResult = _native.UseAssureId(_options.UseAssureId ? 1 : 0);
        if (useAssureIdResult < 0)
        {
            _logger.LogWarning("M500_UseAssureID returned {Result}", useAssureIdResult);
        }

        int irResult = _native.IrEnhance(_options.IrEnhance);
        if (irResult < 0)
        {
            _logger.LogWarning("M500_IrEnhance returned {Result}", irResult);
        }

        int uvResult = _native.UvEnhance(_options.UvEnhance);
        if (uvResult < 0)
        {
            _logger.LogWarning("M500_UvEnhance returned {Result}", uvResult);
        }

        _native.SetIllumOpt(_options.IllumOption);
        _logger.LogDebug(
            "M500 barcode decoder option={Enabled} (applied implicitly via ScanMode(3); no SetBcdOpt native call available)",
            _options.BarcodeDecoderEnabled);
    }
}
