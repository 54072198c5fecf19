/*
 * Loads the AviScanApi and CameraApi native libraries from a resolved runtime directory, opens the
 * first discovered device whose record matches a fixed vendor/product pair, and captures a VIS
 * JPEG and an optional IR JPEG from it. Initialize binds the exports, creates a hidden window,
 * opens the device and runs the capture prologue, and it must succeed before any capture.
 * CaptureVisIr can wait on the paper sensor before CaptureOnceUnlocked starts the capture and
 * polls frame buffers that it reads straight out of the CameraApi module's memory. The mutable
 * fields are guarded by _gate, and _spent lets a capture or a probe run only once per process.
 * RunCapturePathProbe drives other call sequences and reports each step through a callback, and
 * every teardown goes through ReleaseNativeUnlocked.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Lifecycle is constructed, then ready after Initialize, then spent after the first capture or
/// probe, then disposed; Shutdown returns to not ready but never clears _spent, so a second capture
/// stays refused even after a fresh Initialize.
/// </summary>
internal sealed class DefaultAviScanCaptureEngine : IBelmezaCaptureEngine, IDisposable, ConfigurableAviScanDirectory
{
    private readonly ILogger _logger;
    /// <summary>
    /// Guards every field below and serializes the native calls; it is held across native calls and
    /// message pumping, so a caller taking it may block for several seconds while a capture polls.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Empty means no directory was configured, and EnumerateRuntimeCandidates then probes its
    /// default locations.
    /// </summary>
    private string _configuredAviScanDirectory;
    /// <summary>
    /// When false, CaptureVisIr skips the paper sensor and captures at once.
    /// </summary>
    private bool _autoScan = true;
    /// <summary>
    /// Default 500 ms already lies inside the 200 to 5000 range that SetCaptureWaitOptions clamps
    /// to.
    /// </summary>
    private int _paperPollIntervalMs = 500;
    /// <summary>
    /// When true, a document already on the platen must be removed before the presence wait starts.
    /// </summary>
    private bool _requireClearFirst = true;
    private bool _beepOnCapture;
    /// <summary>
    /// Once set, Initialize returns false and Dispose does nothing more.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Set only at the very end of a successful Initialize and cleared first thing in
    /// ReleaseNativeUnlocked, so it is never true while a handle is missing.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True after the first CameraApi_StartCapture this process. A second StartCapture in the
    /// same process access-violates in the native runtime, so CaptureVisIr runs at most once
    /// per process.
    /// </summary>
    private bool _spent;
    /// <summary>
    /// Assigned before any library is loaded and never cleared, so RuntimeDirectory keeps reporting
    /// the last resolved directory even after a failed Initialize or a release.
    /// </summary>
    private string _runtimeDirectory;
    /// <summary>
    /// Module handles from LoadLibrary; _camModule is also the base address from which
    /// GetCameraObject finds the camera object.
    /// </summary>
    private IntPtr _aviModule;
    private IntPtr _camModule;
    /// <summary>
    /// Handle returned by OpenDevice; zero means no open device, and every native device call
    /// checks it first.
    /// </summary>
    private IntPtr _deviceHandle;
    /// <summary>
    /// Hidden window passed to Init and, in the register probe, to CamRegister.
    /// </summary>
    private IntPtr _hwnd;
    /// <summary>
    /// Null whenever the exports are not bound; ReleaseNativeUnlocked sets it back to null before
    /// freeing the modules.
    /// </summary>
    private NativeMethods _native;
    /// <summary>
    /// Counts paper status samples for the whole lifetime of the engine and is never reset.
    /// </summary>
    private int _statusLogCounter;
    /// <summary>
    /// Byte size of one record in the DiscoverDevices buffer; with MaxDevices the buffer is 1828 *
    /// 16 = 29248 bytes.
    /// </summary>
    private const int DeviceStride = 1828;
    private const int MaxDevices = 16;
    /// <summary>
    /// Compared against the 16-bit values at offsets 4 and 6 of each discovery record.
    /// </summary>
    private const ushort VidXMini = 0x07B3;
    private const ushort PidXMini = 0x1A00;
    /// <summary>
    /// Added to the CameraApi module base; the pointer stored at that address is taken as the
    /// camera object.
    /// </summary>
    private const int RvaSingleton = 0x52698;
    /// <summary>
    /// Byte offsets inside the camera object: two frame buffer pointers, their two int sizes, a
    /// stream flag and a 16-bit channel mask.
    /// </summary>
    private const int OffBuf0 = 0x36B8;
    private const int OffBuf1 = 0x36C0;
    private const int OffSize0 = 0xEE8;
    private const int OffSize1 = 0xEEC;
    private const int OffStreamFlag = 0x2B28;
    private const int OffMask = 0x3682;
    // Expected channel mask after the SetParam(1) prologue: VIS (bit0) + IR surrogate (bit1).
    private const int ExpectedChannelMask = 0x03;
    /// <summary>
    /// Length of the zero-filled attribute buffer handed to SetScanAttribute.
    /// </summary>
    private const int ScanAttributeSize = 0xC0;
    private const int PaperStatusBufferSize = 64;
    /// <summary>
    /// Number of consecutive samples that must agree before WaitForPlaten accepts a platen state.
    /// </summary>
    private const int PresenceDebounceSamples = 2;
    /// <summary>
    /// 60 polls of about 100 ms each give the capture roughly six seconds to deliver its frames.
    /// </summary>
    private const int CaptureBufferPollAttempts = 60;
    private const int CaptureBufferPollIntervalMs = 100;
    private const int BuzzerDurationMs = 120;
    private const int SurvivalWatchMs = 5000;
    private const int DeviceCapabilityBufferSize = 256;
    /// <summary>
    /// Only the first 32 capability bytes are dumped, which gives 64 hex characters in the probe
    /// report.
    /// </summary>
    private const int CapabilityHexPrefixBytes = 32;

    /// <summary>
    /// Only stores settings; no library is loaded and no device is touched until Initialize runs.
    /// </summary>
    public DefaultAviScanCaptureEngine(ILogger logger, string? aviScanDirectory = null)
    {
        _logger = logger;
        // A null directory becomes empty, which means the default locations are searched.
        _configuredAviScanDirectory = aviScanDirectory ?? string.Empty;
    }

    /// <summary>
    /// Switches the runtime directory to probe. Must run before <see cref="Initialize"/>.
    /// </summary>
    public void SetAviScanDirectory(string directory)
    {
        // Only the directory change needs the ready check, because after a failed or released
        // Initialize _ready is false again and the directory may change.
        lock (_gate)
        {
            if (_ready)
            {
                throw new InvalidOperationException("Cannot change AviScan directory after Initialize");
            }

            _configuredAviScanDirectory = directory ?? string.Empty;
        }
    }

    public void SetCaptureWaitOptions(bool autoScan, int paperPollIntervalMs, bool requireClearFirst, bool beepOnCapture)
    {
        lock (_gate)
        {
            _autoScan = autoScan;
            // Out-of-range intervals are pulled to the nearest bound: 50 becomes 200 and 10000
            // becomes 5000.
            _paperPollIntervalMs = Math.Clamp(paperPollIntervalMs, 200, 5000);
            _requireClearFirst = requireClearFirst;
            _beepOnCapture = beepOnCapture;
        }
    }

    /// <summary>
    /// Only reported here; nothing in CaptureVisIr reads this flag or sounds the buzzer.
    /// </summary>
    public bool BeepOnCapture
    {
        get
        {
            lock (_gate)
            {
                return _beepOnCapture;
            }
        }
    }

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

    /// <summary>
    /// Null until an Initialize call has resolved a directory.
    /// </summary>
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
    /// Returns the first candidate that holds both DLLs, so the candidate order decides which
    /// installation wins when several exist.
    /// </summary>
    internal static string? ResolveRuntimeDirectory(string? configured)
    {
        foreach (var candidate in EnumerateRuntimeCandidates(configured))
        {
            // Only the presence of the files is checked; whether they load is found out later in
            // Initialize.
            if (File.Exists(Path.Combine(candidate, "AviScanApi.dll"))
                && File.Exists(Path.Combine(candidate, "CameraApi.dll")))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Checks the files only and loads nothing, so it can be called without an engine instance.
    /// </summary>
    public static bool IsRuntimeInstalled(string? configured) => ResolveRuntimeDirectory(configured) is not null;

    private static IEnumerable<string> EnumerateRuntimeCandidates(string? configured)
    {
        // A configured value is the only candidate: a rooted path is used as is, and a relative
        // one such as rt/avi becomes BaseDirectory/rt/avi.
        if (!string.IsNullOrWhiteSpace(configured))
        {
            if (Path.IsPathRooted(configured))
            {
                yield return configured;
            }
            else
            {
                yield return Path.Combine(AppContext.BaseDirectory, configured);
            }

            // Stops here, so a configured directory that lacks the DLLs never falls back to the
            // defaults.
            yield break;
        }

        // Default order: a folder next to the application, then Program Files, then Program Files
        // (x86); environment variables that are unset or blank are skipped.
        yield return Path.Combine(AppContext.BaseDirectory, "libs", "Belmeza", "AviScan");

        var programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
        if (!string.IsNullOrWhiteSpace(programFiles))
        {
            yield return Path.Combine(programFiles, "Belmeza", "AviScanProcess");
        }

        var programFilesX86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
        if (!string.IsNullOrWhiteSpace(programFilesX86))
        {
            yield return Path.Combine(programFilesX86, "Belmeza", "AviScanProcess");
        }
    }

    /// <summary>
    /// Idempotent once it has succeeded; each failure path releases whatever was acquired, so
    /// _ready is false again and a retry starts clean.
    /// </summary>
    public bool Initialize()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return false;
            }

            if (_ready)
            {
                return true;
            }

            // Resolved on every attempt, so a directory changed through SetAviScanDirectory after
            // a failure takes effect on the next call.
            var dir = ResolveRuntimeDirectory(_configuredAviScanDirectory);
            if (dir is null)
            {
                _logger.LogWarning("Belmeza AviScan runtime not found (need AviScanApi.dll + CameraApi.dll under libs/Belmeza/AviScan or Program Files\\Belmeza\\AviScanProcess)");
                return false;
            }

            _runtimeDirectory = dir;
            try
            {
                // Adds dir to the DLL search path and makes it the current directory; the current
                // directory is process-wide and stays changed even when a later step fails.
                NativeMethods.SetDllDirectory(dir);
                Directory.SetCurrentDirectory(dir);

                _aviModule = NativeMethods.LoadLibrary(Path.Combine(dir, "AviScanApi.dll"));
                _camModule = NativeMethods.LoadLibrary(Path.Combine(dir, "CameraApi.dll"));
                // Either module missing aborts; ReleaseNativeUnlocked frees the one that did load.
                if (_aviModule == IntPtr.Zero || _camModule == IntPtr.Zero)
                {
                    _logger.LogError(
                        "Belmeza LoadLibrary failed: AviScanApi={AviOk} CameraApi={CamOk} err={Err}",
                        _aviModule != IntPtr.Zero,
                        _camModule != IntPtr.Zero,
                        Marshal.GetLastWin32Error());
                    ReleaseNativeUnlocked();
                    return false;
                }

                // Bind returns null when any required export is absent; optional exports may still
                // be null on success.
                _native = NativeMethods.Bind(_aviModule, _camModule);
                if (_native is null)
                {
                    _logger.LogError("Belmeza AviScan/CameraApi export bind failed");
                    ReleaseNativeUnlocked();
                    return false;
                }

                // The window is created on the thread that runs Initialize, which is the thread
                // whose queue receives its messages.
                _hwnd = NativeMethods.CreateHiddenWindow();
                if (_hwnd == IntPtr.Zero)
                {
                    _logger.LogError("Belmeza HWND create failed");
                    ReleaseNativeUnlocked();
                    return false;
                }

                // A nonzero Init result is only logged; device discovery decides whether
                // initialization goes on.
                var rc = _native.Init(0, _hwnd);
                if (rc != 0)
                {
                    _logger.LogWarning("AviScanApi_Init returned {Rc}", rc);
                }

                // Returns a private copy of the matching record, which is pinned below while its
                // addresses are passed to OpenDevice.
                var deviceRecord = DiscoverXMiniUnlocked();
                if (deviceRecord is null)
                {
                    _logger.LogWarning("Belmeza X-Mini (07B3:1A00) not discovered");
                    ReleaseNativeUnlocked();
                    return false;
                }

                unsafe
                {
                    fixed (byte* pRec = deviceRecord)
                    {
                        // Three addresses inside the one record: offset 0, offset 8 and offset
                        // 1568; they stay pinned only until the fixed block ends.
                        var info = (IntPtr)pRec;
                        var name = (IntPtr)(pRec + 8);
                        var serial = (IntPtr)(pRec + 1568);
                        _deviceHandle = _native.OpenDevice(info, name, serial);
                    }
                }

                if (_deviceHandle == IntPtr.Zero)
                {
                    _logger.LogError("AviScanApi_OpenDevice returned null handle");
                    ReleaseNativeUnlocked();
                    return false;
                }

                // The prologue checks the channel mask, so a device that opened but reports the
                // wrong mask still fails Initialize.
                if (!ApplyCapturePrologueUnlocked())
                {
                    ReleaseNativeUnlocked();
                    return false;
                }

                // Reached only after every step above succeeded.
                _ready = true;
                _logger.LogInformation("Belmeza AviScan capture engine ready (runtime={Runtime})", Path.GetFileName(dir));
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by a native call wrapper, leaves the engine
                // released and not ready.
                _logger.LogError(ex, "Belmeza AviScan Initialize failed");
                ReleaseNativeUnlocked();
                return false;
            }
        }
    }

    /// <summary>
    /// Releases the native state but leaves _disposed false, so Initialize may run again.
    /// </summary>
    public void Shutdown()
    {
        lock (_gate)
        {
            ReleaseNativeUnlocked();
        }
    }

    /// <summary>
    /// Options are copied under the lock and the lock is released for the platen waits, so
    /// SoundBuzzer and the paper-status reads can take it between samples; CaptureOnceUnlocked
    /// takes it again for the capture itself.
    /// </summary>
    public BelmezaCaptureResult CaptureVisIr(TimeSpan timeout, CancellationToken ct, BelmezaCaptureMode mode = BelmezaCaptureMode.NewDocument, Action? onArmed = null)
    {
        bool autoScan;
        int pollMs;
        bool requireClear;

        lock (_gate)
        {
            // Any missing piece of native state reports Failed without touching the device.
            if (_disposed || !_ready || _native is null || _deviceHandle == IntPtr.Zero)
            {
                return new BelmezaCaptureResult(BelmezaCaptureStatus.Failed, null, null);
            }

            // A second CameraApi_StartCapture in the same process access-violates in the native
            // runtime, so capture runs at most once per process. Returning Failed lets the worker
            // answer cleanly instead of dying.
            if (_spent)
            {
                _logger.LogError("Belmeza capture already ran in this process; a second CameraApi_StartCapture access-violates. The worker must be replaced instead.");
                return new BelmezaCaptureResult(BelmezaCaptureStatus.Failed, null, null);
            }

            // Copied so that a SetCaptureWaitOptions call during the wait does not change this
            // capture.
            autoScan = _autoScan;
            pollMs = _paperPollIntervalMs;
            requireClear = _requireClearFirst;
        }

        try
        {
            // The armed callback runs before any waiting, in single-shot mode too.
            RaiseArmed(onArmed);
            if (!autoScan)
            {
                // Single shot: capture right away without waiting on the paper sensor.
                return CaptureOnceUnlocked(ct);
            }

            // Both waits share one deadline: with a 30 s timeout and a clear wait that takes 12 s,
            // the presence wait has about 18 s left.
            var deadline = DateTime.UtcNow + timeout;
            // If a document is already loaded, wait until the platen clears first, otherwise the
            // first detect is the paper already lying there. A flipped document always needs the
            // empty wait.
            if ((requireClear || mode == BelmezaCaptureMode.FlippedDocument) && !WaitForPlaten(present: false, deadline, pollMs, ct))
            {
                // WaitForPlaten also returns false when a paper-status read fails; that case is
                // reported as Timeout unless cancellation was requested.
                return WaitExhausted(ct);
            }

            // Needs PresenceDebounceSamples consecutive document samples before the capture
            // starts.
            if (!WaitForPlaten(present: true, deadline, pollMs, ct))
            {
                return WaitExhausted(ct);
            }

            // Reaching this line in flip mode means the empty wait and the document wait both
            // succeeded.
            if (mode == BelmezaCaptureMode.FlippedDocument)
            {
                // The wait above saw the platen empty (clear) and loaded again (document).
                _logger.LogInformation("Belmeza flip observed: platen cleared then reloaded");
            }

            // Capture once the document has been detected.
            return CaptureOnceUnlocked(ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation that surfaces as an exception, from ThrowIfCancellationRequested in
            // CaptureOnceUnlocked, is reported as Failed, while cancellation seen during the waits
            // becomes Cancelled through WaitExhausted.
            return new BelmezaCaptureResult(BelmezaCaptureStatus.Failed, null, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Belmeza CaptureVisIr threw");
            return new BelmezaCaptureResult(BelmezaCaptureStatus.Failed, null, null);
        }
    }

    /// <summary>
    /// Chooses Cancelled when the token fired and Timeout otherwise; both results carry no images.
    /// </summary>
    private static BelmezaCaptureResult WaitExhausted(CancellationToken ct) =>
        new(ct.IsCancellationRequested ? BelmezaCaptureStatus.Cancelled : BelmezaCaptureStatus.Timeout, null, null);

    /// <summary>
    /// Runs the callback on the capturing thread and swallows its exceptions so the capture
    /// sequence goes on.
    /// </summary>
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
            // A throw here must not abort the wait.
            _logger.LogWarning(ex, "Belmeza capture armed callback threw");
        }
    }

    /// <summary>
    /// Needs only a bound ControlBuzzer export and an open handle; _ready is not checked.
    /// </summary>
    public void SoundBuzzer()
    {
        NativeMethods? native;
        IntPtr handle;
        // The binding and handle are read and the buzzer call runs under the lock, so the device
        // cannot be released during the call. It waits for a capture that is in progress.
        lock (_gate)
        {
            // Reading both values under the same lock as the call keeps ReleaseNativeUnlocked from
            // closing the handle while the buzzer runs.
            native = _native;
            handle = _deviceHandle;

            if (native?.ControlBuzzer is null || handle == IntPtr.Zero)
            {
                _logger.LogDebug("Belmeza buzzer unavailable (export missing or device closed)");
                return;
            }

            try
            {
                // Arguments are on = 1 and a duration of 120 ms; the return code is only logged.
                var rc = native.ControlBuzzer(handle, 1, BuzzerDurationMs);
                _logger.LogInformation("AviScanApi_ControlBuzzer => {Rc}", rc);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "AviScanApi_ControlBuzzer threw");
            }
        }
    }

    /// <summary>
    /// The whole probe runs under _gate, so step callbacks run while the lock is held; _spent is
    /// set before any sequence runs, even ExportSurvey, which captures nothing, so after any probe
    /// CaptureVisIr returns Failed.
    /// </summary>
    public bool RunCapturePathProbe(BelmezaCapturePathProbeSequence sequence, Action<string, string> step)
    {
        ArgumentNullException.ThrowIfNull(step);
        lock (_gate)
        {
            // Abort happens before _spent is set, so a probe on an engine that is not ready leaves
            // capture available.
            if (_disposed || !_ready || _native is null || _deviceHandle == IntPtr.Zero)
            {
                step("abort", "engine not ready");
                return false;
            }

            // Probe sequences invoke capture (see _spent), so the whole probe is one shot like
            // CaptureVisIr.
            _spent = true;
            step("begin", sequence.ToString());

            // Each sequence returns its own verdict; an unknown enum value runs nothing on the
            // hardware.
            return sequence switch
            {
                BelmezaCapturePathProbeSequence.ExportSurvey => ProbeExportSurvey(step),
                BelmezaCapturePathProbeSequence.BaselineNoStop => ProbeBaseline(step, stopBetween: false),
                BelmezaCapturePathProbeSequence.BaselineWithStop => ProbeBaseline(step, stopBetween: true),
                BelmezaCapturePathProbeSequence.CameraStream => ProbeCameraStream(step),
                BelmezaCapturePathProbeSequence.AviScanStartScan => ProbeAviScanScan(step, false),
                BelmezaCapturePathProbeSequence.AviScanPauseResume => ProbeAviScanScan(step, true),
                BelmezaCapturePathProbeSequence.CameraRegister => ProbeCameraRegister(step),
                _ => ProbeUnknown(step, sequence),
            };
        }
    }

    /// <summary>
    /// Unknown probe sequence: bail out with a diagnostic instead of running anything on hardware.
    /// </summary>
    private static bool ProbeUnknown(Action<string, string> step, BelmezaCapturePathProbeSequence sequence)
    {
        // Reports the raw numeric value so that an out-of-range enum value can still be told
        // apart.
        step("abort", FormattableString.Invariant($"unknown sequence {(int)sequence}"));
        return false;
    }

    /// <summary>
    /// Turns an optional delegate into the text reported for the export survey.
    /// </summary>
    private static string BoundState(System.Delegate? candidate) => candidate is null ? "not bound" : "bound";

    /// <summary>
    /// Read-only export survey: reports which optional symbols this runtime exports, then calls
    /// <c>AviScanApi_GetDeviceCapability</c> when it is bound. No capture, no StartScan.
    /// </summary>
    private unsafe bool ProbeExportSurvey(Action<string, string> step)
    {
        // Every optional export is listed whether or not it is bound; the required exports are not
        // listed because Bind would have failed without them.
        var native = _native!;
        step("export.AviScanApi_StartScan", BoundState(native.StartScan));
        step("export.AviScanApi_StopScan", BoundState(native.StopScan));
        step("export.AviScanApi_PauseScan", BoundState(native.PauseScan));
        step("export.AviScanApi_ResumeScan", BoundState(native.ResumeScan));
        step("export.AviScanApi_StartStream", BoundState(native.StartStream));
        step("export.AviScanApi_StartWaitRead", BoundState(native.StartWaitRead));
        step("export.AviScanApi_ControlBuzzer", BoundState(native.ControlBuzzer));
        step("export.AviScanApi_GetDeviceCapability", BoundState(native.GetDeviceCapability));
        step("export.CameraApi_StopCapture", BoundState(native.CamStopCapture));
        step("export.CameraApi_Start_Stream", BoundState(native.CamStartStream));
        step("export.CameraApi_Register", BoundState(native.CamRegister));
        step("export.CameraApi_Unregister", BoundState(native.CamUnregister));

        // Without the capability export the survey is still a success.
        if (native.GetDeviceCapability is null)
        {
            return true;
        }

        try
        {
            // The 256-byte buffer is pinned only during the call; only its first 32 bytes are
            // reported, as hex.
            var buffer = new byte[DeviceCapabilityBufferSize];
            step("capability.attempt", string.Empty);
            int rc;
            fixed (byte* pBuf = buffer)
            {
                rc = native.GetDeviceCapability(_deviceHandle, (IntPtr)pBuf);
            }

            step("capability", FormattableString.Invariant($"rc={rc} head={Convert.ToHexString(buffer, 0, CapabilityHexPrefixBytes)}"));
        }
        catch (Exception ex)
        {
            // A throwing capability call is reported and logged but does not change the true
            // result.
            step("capability", $"threw {ex.GetType().Name}: {ex.Message}");
            _logger.LogWarning(ex, "AviScanApi_GetDeviceCapability threw during probe");
        }

        return true;
    }

    /// <summary>
    /// The bridge's current capture path, run twice. <paramref name="stopBetween"/> adds
    /// CameraApi_StopCapture and a second prologue before the SECOND capture.
    /// </summary>
    private bool ProbeBaseline(Action<string, string> step, bool stopBetween)
    {
        // A failed first prologue ends the sequence before any capture is attempted.
        if (!ProbePrologue(step, "prologue1"))
        {
            return false;
        }

        // The second capture runs even when the first delivered nothing; the verdict is true only
        // when both delivered VIS.
        var first = ProbeCapture(step, "capture1");
        if (stopBetween)
        {
            // Runs only in the stop variant, and a missing export is reported instead of aborting.
            ProbeOptional(step, "stopCapture", _native!.CamStopCapture);
        }

        // Pumps for 5000 ms between the captures, still under the lock, before the second capture.
        ProbeSurvivalWatch(step);

        // In the no-stop variant the second capture reuses the first prologue.
        if (stopBetween && !ProbePrologue(step, "prologue2"))
        {
            return false;
        }

        var second = ProbeCapture(step, "capture2");
        return ProbeVerdict(step, first, second);
    }

    /// <summary>
    /// Streaming path: CameraApi_Start_Stream instead of CameraApi_StartCapture for frame delivery.
    /// </summary>
    private bool ProbeCameraStream(Action<string, string> step)
    {
        // Requires the camera stream export; the prologue and capture are skipped when it is
        // missing.
        var native = _native!;
        if (native.CamStartStream is null)
        {
            step("abort", "CameraApi_Start_Stream not bound");
            return false;
        }

        if (!ProbePrologue(step, "prologue"))
        {
            return false;
        }

        // Sizes are zeroed before each read, so frame2 only counts buffers written after frame1
        // was taken.
        ClearBufferSizes();
        // Its return code is only reported; the frames decide the verdict.
        ProbeCall(step, "startStream", () => native.CamStartStream());
        var first = ProbeFrames(step, "frame1");
        ClearBufferSizes();
        var second = ProbeFrames(step, "frame2");
        // The stop call reports its own outcome and does not affect the verdict.
        ProbeOptional(step, "stopCapture", native.CamStopCapture);
        return ProbeVerdict(step, first, second);
    }

    /// <summary>
    /// AviScanApi_StartScan path: one StartScan followed by two StartWaitRead reads.
    /// <paramref name="pauseResume"/> additionally pauses and resumes the scan between the reads.
    /// </summary>
    private bool ProbeAviScanScan(Action<string, string> step, bool pauseResume)
    {
        // The handle is copied into a local so the probe lambdas capture that value.
        var native = _native!;
        var handle = _deviceHandle;
        // Both exports are needed, since StartScan alone yields no read for ProbeFrames.
        if (native.StartScan is null || native.StartWaitRead is null)
        {
            step("abort", "AviScanApi_StartScan / StartWaitRead not bound");
            return false;
        }

        if (!ProbePrologue(step, "prologue"))
        {
            return false;
        }

        ClearBufferSizes();
        // One StartScan serves both reads; each read is preceded by a size reset so the frames can
        // be attributed to it.
        ProbeCall(step, "startScan", () => native.StartScan(handle));
        ProbeCall(step, "startWaitRead1", () => native.StartWaitRead(handle));
        var first = ProbeFrames(step, "frame1");

        if (pauseResume)
        {
            // Pause and resume are optional and reported as facts when missing; the 5000 ms watch
            // runs between them.
            ProbeOptionalDevice(step, "pauseScan", native.PauseScan, handle);
            ProbeSurvivalWatch(step);
            ProbeOptionalDevice(step, "resumeScan", native.ResumeScan, handle);
        }

        ClearBufferSizes();
        ProbeCall(step, "startWaitRead2", () => native.StartWaitRead(handle));
        var second = ProbeFrames(step, "frame2");

        // StopScan is reported as a fact when missing, like the other optional calls.
        ProbeOptionalDevice(step, "stopScan", native.StopScan, handle);
        return ProbeVerdict(step, first, second);
    }

    /// <summary>
    /// CameraApi_Register path: registers the hidden window, runs two captures, then unregisters
    /// when the export is bound.
    /// </summary>
    private bool ProbeCameraRegister(Action<string, string> step)
    {
        // The window handle is copied so register and unregister use the same value.
        var native = _native!;
        var hwnd = _hwnd;
        if (native.CamRegister is null)
        {
            step("abort", "CameraApi_Register not bound");
            return false;
        }

        // Registration happens before the prologue; if the prologue then fails, the method returns
        // without unregistering.
        ProbeCall(step, "register", () => native.CamRegister(hwnd));
        if (!ProbePrologue(step, "prologue"))
        {
            return false;
        }

        var first = ProbeCapture(step, "capture1");
        ProbeSurvivalWatch(step);
        var second = ProbeCapture(step, "capture2");

        // Unregister is skipped silently when it is not exported, unlike ProbeOptional, which
        // reports it.
        if (native.CamUnregister is not null)
        {
            ProbeCall(step, "unregister", () => native.CamUnregister(hwnd));
        }

        return ProbeVerdict(step, first, second);
    }

    /// <summary>
    /// Keeps pumping messages after the last capture call returns and reports that the
    /// process is still alive.
    /// </summary>
    private static void ProbeSurvivalWatch(Action<string, string> step)
    {
        // The calling thread blocks for the whole 5000 ms while its messages are dispatched.
        step("survive.begin", FormattableString.Invariant($"pumping {SurvivalWatchMs}ms"));
        PumpMessages(SurvivalWatchMs);
        step("survive.end", "process still alive");
    }

    /// <summary>
    /// Reports both outcomes; true only when both attempts delivered VIS.
    /// </summary>
    private static bool ProbeVerdict(Action<string, string> step, bool first, bool second)
    {
        step("verdict", FormattableString.Invariant($"first={first} second={second}"));
        return first && second;
    }

    /// <summary>
    /// One SetParam(1) + StartCapture; the deliverables are classified after a bounded pump,
    /// matching ProbeFrames semantics.
    /// </summary>
    private bool ProbeCapture(Action<string, string> step, string label)
    {
        // Follows the order of CaptureOnceUnlocked (sizes, stream flag, SetParam(1), StartCapture)
        // but checks no cancellation and does not read the SetParam result beyond reporting it.
        var native = _native!;
        ClearBufferSizes();
        ClearStreamFlagIfNeeded();
        ProbeCall(step, label + ".setParam", () => native.CamSetParam(1));
        ProbeCall(step, label + ".startCapture", () => native.CamStartCapture());
        return ProbeFrames(step, label + ".frames");
    }

    /// <summary>
    /// Reads the camera object's frame fields across a short pump and reports what arrived,
    /// without surfacing a failure.
    /// </summary>
    private bool ProbeFrames(Action<string, string> step, string label)
    {
        // vis and ir are replaced on every poll because TryReadBuffers resets them, so the report
        // and the result reflect the last poll only.
        var started = Environment.TickCount64;
        byte[]? vis = null;
        byte[]? ir = null;
        for (var attempt = 0; attempt < CaptureBufferPollAttempts; attempt++)
        {
            PumpMessages(CaptureBufferPollIntervalMs);
            if (!TryReadBuffers(out vis, out ir))
            {
                continue;
            }

            // Stops early only once IR arrives; a VIS-only delivery keeps polling for all 60
            // attempts.
            if (ir is not null && ir.Length > 1000)
            {
                break;
            }
        }

        step(label, FormattableString.Invariant($"vis={vis?.Length ?? 0} ir={ir?.Length ?? 0} ms={Environment.TickCount64 - started}"));
        // Success means VIS only, so a missing IR frame still counts as a pass here.
        return vis is not null && vis.Length > 1000;
    }

    /// <summary>
    /// Applies the capture prologue for this probe sequence, classified and logged by
    /// the same rule as <see cref="Initialize"/>.
    /// </summary>
    private bool ProbePrologue(Action<string, string> step, string label)
    {
        // Exceptions are turned into a reported failure, so a throwing prologue ends the sequence
        // like a failed one.
        try
        {
            step(label + ".attempt", string.Empty);
            var applied = ApplyCapturePrologueUnlocked();
            step(label, applied ? "applied" : "failed");
            return applied;
        }
        catch (Exception ex)
        {
            step(label, $"threw {ex.GetType().Name}: {ex.Message}");
            _logger.LogWarning(ex, "Belmeza probe prologue threw");
            return false;
        }
    }

    /// <summary>
    /// Probe variant of an optional lifecycle call: a missing export is a probe fact, not an
    /// abort.
    /// </summary>
    private void ProbeOptional(Action<string, string> step, string label, NativeMethods.CamIntFn? call)
    {
        // Reports a missing export and returns, leaving the sequence to go on.
        if (call is null)
        {
            step(label, "export not bound");
            return;
        }

        ProbeCall(step, label, () => call());
    }

    /// <summary>
    /// <see cref="ProbeOptional"/> for the exports that take the device handle.
    /// </summary>
    private void ProbeOptionalDevice(Action<string, string> step, string label, NativeMethods.DeviceIntFn? call, IntPtr handle)
    {
        // Same rule as ProbeOptional, with the handle forwarded to the export.
        if (call is null)
        {
            step(label, "export not bound");
            return;
        }

        ProbeCall(step, label, () => call(handle));
    }

    /// <summary>
    /// Reports an attempt line before the call, then either the return code or the exception, so a
    /// call that kills the process leaves its attempt line as the last step.
    /// </summary>
    private void ProbeCall(Action<string, string> step, string label, Func<int> call)
    {
        try
        {
            step(label + ".attempt", string.Empty);
            var rc = call();
            step(label, FormattableString.Invariant($"rc={rc}"));
        }
        catch (Exception ex)
        {
            step(label, $"threw {ex.GetType().Name}: {ex.Message}");
            _logger.LogWarning(ex, "Belmeza probe call {Label} threw", label);
        }
    }

    /// <summary>
    /// Polls the paper sensor until the requested state is seen on consecutive samples or
    /// the deadline/cancellation fires. Pumps messages between samples so the native runtime's
    /// notifications keep flowing.
    /// </summary>
    private bool WaitForPlaten(bool present, DateTime deadlineUtc, int pollMs, CancellationToken ct)
    {
        // Counts consecutive matching samples; with present true, samples empty, document,
        // document give streaks 0, 1, 2, returning true on the third sample.
        var streak = 0;
        // The deadline is checked only at the top of the loop, so one more pump interval may pass
        // after it.
        while (DateTime.UtcNow < deadlineUtc)
        {
            if (ct.IsCancellationRequested)
            {
                return false;
            }

            // A failed status read ends the wait at once instead of retrying.
            if (!TryReadPaperStatus(out var status))
            {
                return false;
            }

            var documentPresent = BelmezaPaperDetect.StatusIndicatesDocument(status);
            if (documentPresent == present)
            {
                streak = streak + 1;
                if (streak >= PresenceDebounceSamples)
                {
                    return true;
                }
            }
            else
            {
                // Any mismatching sample restarts the count, so flicker between states never
                // passes the debounce.
                streak = 0;
            }

            // Runs outside the lock, which lets other callers use the device between samples.
            PumpMessages(pollMs);
        }

        _logger.LogDebug("Belmeza platen wait expired while waiting for {State}", present ? "document" : "empty platen");
        return false;
    }

    /// <summary>
    /// Takes _gate itself and holds it through up to about six seconds of polling; _spent is
    /// checked again because the platen waits ran without the lock.
    /// </summary>
    private BelmezaCaptureResult CaptureOnceUnlocked(CancellationToken ct)
    {
        lock (_gate)
        {
            if (!_ready || _spent || _native is null || _deviceHandle == IntPtr.Zero || _camModule == IntPtr.Zero)
            {
                return new BelmezaCaptureResult(BelmezaCaptureStatus.Failed, null, null);
            }

            // Last point where cancellation throws; after StartCapture, cancellation only stops
            // the polling and the result is judged on what had arrived.
            ct.ThrowIfCancellationRequested();
            // Zeroing the sizes first keeps buffers from an earlier capture from passing the size
            // check.
            ClearBufferSizes();
            ClearStreamFlagIfNeeded();
            // A zero from SetParam is only logged; the capture still goes ahead.
            if (_native.CamSetParam(1) == 0)
            {
                _logger.LogWarning("CameraApi_SetParam(1) returned 0");
            }

            var rc = _native.CamStartCapture();
            // Marked spent right after StartCapture whatever its return code, so even a failed
            // capture uses up the process.
            _spent = true;
            _logger.LogInformation("CameraApi_StartCapture => {Rc}", rc);

            byte[]? vis = null;
            byte[]? ir = null;
            for (var attempt = 0; attempt < CaptureBufferPollAttempts; attempt++)
            {
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                PumpMessages(CaptureBufferPollIntervalMs);
                if (!TryReadBuffers(out vis, out ir))
                {
                    continue;
                }

                // IR arriving ends the polling early; with VIS alone the loop runs all 60 attempts
                // before VIS is returned.
                if (ir is not null && ir.Length > 1000)
                {
                    break;
                }
            }

            // vis is null when the last poll found no buffer passing the size and JPEG checks in
            // TryReadBuffers.
            if (vis is null || vis.Length < 1000)
            {
                _logger.LogError("Belmeza capture delivered no VIS JPEG after StartCapture => {Rc}", rc);
                return new BelmezaCaptureResult(BelmezaCaptureStatus.Failed, null, null);
            }

            // A VIS-only capture still counts as Captured, with a null IR image.
            if (ir is null || ir.Length < 1000)
            {
                _logger.LogWarning("Belmeza capture produced VIS but no IR JPEG");
                return new BelmezaCaptureResult(BelmezaCaptureStatus.Captured, vis, null);
            }

            return new BelmezaCaptureResult(BelmezaCaptureStatus.Captured, vis, ir);
        }
    }

    /// <summary>
    /// Runs from Initialize and from the probes, both with _gate held; the three return codes are
    /// only logged, and the channel mask read afterwards is the sole pass or fail test.
    /// </summary>
    private unsafe bool ApplyCapturePrologueUnlocked()
    {
        if (_native is null || _deviceHandle == IntPtr.Zero)
        {
            return false;
        }

        // Capture prologue, in order: CameraApi_GetInfoFromIni, AviScanApi_SetScanAttribute,
        // then CameraApi_SetParam(1); afterwards the camera object's channel mask is checked.
        var ini = _native.CamGetInfoFromIni();
        // The attribute is a zero-filled 192-byte buffer, pinned only for the call, with a null
        // third argument.
        int setScan;
        fixed (byte* attribute = new byte[ScanAttributeSize])
        {
            setScan = _native.SetScanAttribute(_deviceHandle, (IntPtr)attribute, IntPtr.Zero);
        }

        var setParam = _native.CamSetParam(1);
        // -1 when there is no camera object, which can never equal the expected mask.
        var mask = ReadChannelMask();

        // Hard gate: a mask that is not exactly VIS + IR surrogate aborts here instead of
        // firing StartCapture.
        if (mask != ExpectedChannelMask)
        {
            // For example a mask of 0x01 fails here and is logged together with the three return
            // codes.
            _logger.LogError(
                "Belmeza capture prologue failed: channel mask {Mask} (expected {Expected}) after GetInfoFromIni={Ini} SetScanAttribute={Attribute} SetParam={SetParam}",
                mask,
                ExpectedChannelMask,
                ini,
                setScan,
                setParam);
            return false;
        }

        _logger.LogInformation("Belmeza capture prologue applied (mask={Mask} ini={Ini} attribute={Attribute})", mask, ini, setScan);
        return true;
    }

    private int ReadChannelMask()
    {
        // The 16-bit read is cast to ushort, so real masks fall in 0 to 65535 and -1 stays free
        // for a missing object.
        var cam = GetCameraObject();
        return cam == IntPtr.Zero ? -1 : (ushort)Marshal.ReadInt16(cam, OffMask);
    }

    /// <summary>
    /// Returns false when nothing is bound, when the call returns nonzero or when it throws; status
    /// is 0 in all of those cases.
    /// </summary>
    private unsafe bool TryReadPaperStatus(out int status)
    {
        status = 0;
        NativeMethods? native;
        IntPtr handle;
        // The native binding and handle are read and the paper-status call runs under the lock,
        // so the device cannot be released during the call.
        lock (_gate)
        {
            // Reading the binding and handle under the lock keeps the device open for the duration
            // of the call.
            native = _native;
            handle = _deviceHandle;

            if (native is null || handle == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                // A 64-byte buffer is pinned only during the call; only its first four bytes are
                // used.
                var buffer = new byte[PaperStatusBufferSize];
                int rc;
                fixed (byte* ptr = buffer)
                {
                    rc = native.GetPaperStatus(handle, (IntPtr)ptr);
                }

                if (rc != 0)
                {
                    _logger.LogWarning("AviScanApi_GetPaperStatus rc={Rc}", rc);
                    return false;
                }

                // Reads the first four bytes as an int in machine byte order.
                status = BitConverter.ToInt32(buffer, 0);
                LogPlatenSample(status, native, handle);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "AviScanApi_GetPaperStatus threw");
                return false;
            }
        }
    }

    private void LogPlatenSample(int status, NativeMethods native, IntPtr handle)
    {
        // Incremented under _gate because its only caller holds the lock.
        var sample = ++_statusLogCounter;

        // Raw GetPaperStatus sample, logged on the first and every 100th sample only.
        if (sample != 1 && (sample % CaptureBufferPollIntervalMs) != 0)
        {
            // Samples 1, 100, 200 and so on pass on to the extra PaperReady call and the log line.
            return;
        }

        // int.MinValue marks a PaperReady call that threw, so it can be told apart from a real
        // return code.
        var readyRc = int.MinValue;
        try
        {
            readyRc = native.PaperReady(handle);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AviScanApi_PaperReady threw");
        }

        _logger.LogInformation(
            "Belmeza platen status={Status} document={Document} paperReadyRc={ReadyRc} paperReadyDocument={ReadyDocument} (sample #{Sample})",
            status,
            BelmezaPaperDetect.StatusIndicatesDocument(status),
            readyRc,
            BelmezaPaperDetect.PaperReadyIndicatesDocument(readyRc),
            sample);
    }

    /// <summary>
    /// DiscoverDevices receives the record capacity in count and returns the count found; its
    /// return code is only logged, and the count decides how many records are examined.
    /// </summary>
    private unsafe byte[]? DiscoverXMiniUnlocked()
    {
        if (_native is null)
        {
            return null;
        }

        const int total = DeviceStride * MaxDevices;
        var buffer = new byte[total];
        // Passed by reference, so the native call may overwrite it with the number of records
        // written.
        int count = MaxDevices;
        fixed (byte* p = buffer)
        {
            var rc = _native.DiscoverDevices((IntPtr)p, ref count);
            _logger.LogDebug("AviScanApi_DiscoverDevices => {Rc} count={Count}", rc, count);
        }

        // Clamped so that a count above 16 cannot index past the buffer; a count of zero or below
        // skips the loop.
        var records = Math.Min(count, MaxDevices);
        for (var index = 0; index < records; index++)
        {
            var offset = index * DeviceStride;
            // Both ids are read in machine byte order from offsets 4 and 6 of the record; the
            // first record that matches both wins.
            var vid = BitConverter.ToUInt16(buffer, offset + 4);
            var pid = BitConverter.ToUInt16(buffer, offset + 6);
            if (vid != VidXMini || pid != PidXMini)
            {
                continue;
            }

            // The copy outlives the discovery buffer and is exactly one record long, which is what
            // Initialize pins.
            var copy = new byte[DeviceStride];
            Buffer.BlockCopy(buffer, offset, copy, 0, DeviceStride);
            return copy;
        }

        return null;
    }

    /// <summary>
    /// Writes straight into the camera object in CameraApi's memory, and only when the flag is
    /// nonzero, logging the previous value.
    /// </summary>
    private void ClearStreamFlagIfNeeded()
    {
        var cam = GetCameraObject();
        if (cam == IntPtr.Zero)
        {
            return;
        }

        var flag = Marshal.ReadInt32(cam, OffStreamFlag);
        if (flag != 0)
        {
            Marshal.WriteInt32(cam, OffStreamFlag, 0);
            _logger.LogDebug("Cleared CameraApi stream flag 2B28 (was {Was})", flag);
        }
    }

    /// <summary>
    /// Does nothing when the camera object pointer is still zero.
    /// </summary>
    private void ClearBufferSizes()
    {
        var cam = GetCameraObject();
        if (cam == IntPtr.Zero)
        {
            return;
        }

        Marshal.WriteInt32(cam, OffSize0, 0);
        Marshal.WriteInt32(cam, OffSize1, 0);
    }

    /// <summary>
    /// Returns true only when VIS was copied; ir may still hold an image when the result is false.
    /// </summary>
    private bool TryReadBuffers(out byte[]? vis, out byte[]? ir)
    {
        vis = null;
        ir = null;
        var cam = GetCameraObject();
        if (cam == IntPtr.Zero)
        {
            return false;
        }

        var size0 = Marshal.ReadInt32(cam, OffSize0);
        var size1 = Marshal.ReadInt32(cam, OffSize1);
        var buf0 = Marshal.ReadIntPtr(cam, OffBuf0);
        var buf1 = Marshal.ReadIntPtr(cam, OffBuf1);

        // Sizes of 1000 or less, and zero pointers, are treated as not yet delivered.
        if (size0 > 1000 && buf0 != IntPtr.Zero)
        {
            vis = CopyJpeg(buf0, size0);
        }

        if (size1 > 1000 && buf1 != IntPtr.Zero)
        {
            ir = CopyJpeg(buf1, size1);
        }

        return vis is not null;
    }

    /// <summary>
    /// Rejects sizes below 4 or above 32 MiB (33554432 bytes) and any buffer that does not start
    /// with the JPEG start-of-image bytes FF D8; a 5000-byte buffer starting FF D8 is copied whole.
    /// </summary>
    private static byte[]? CopyJpeg(IntPtr ptr, int size)
    {
        if (ptr == IntPtr.Zero || size < 4 || size > 32 * 1024 * 1024)
        {
            return null;
        }

        var header = new byte[2];
        // Only two bytes are read first, so a rejected buffer is never copied in full.
        Marshal.Copy(ptr, header, 0, 2);
        if (header[0] != 0xFF || header[1] != 0xD8)
        {
            return null;
        }

        var data = new byte[size];
        Marshal.Copy(ptr, data, 0, size);
        return data;
    }

    /// <summary>
    /// Returns zero while the module is not loaded; otherwise it returns whatever pointer is stored
    /// at module base plus RvaSingleton, which may itself be zero.
    /// </summary>
    private IntPtr GetCameraObject()
    {
        if (_camModule == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        var pointerAddress = IntPtr.Add(_camModule, RvaSingleton);
        return Marshal.ReadIntPtr(pointerAddress);
    }

    /// <summary>
    /// Tolerates partial initialization: each step runs only for what exists, so it can be called
    /// repeatedly and from any failure point; _spent and _runtimeDirectory are left as they are.
    /// </summary>
    private void ReleaseNativeUnlocked()
    {
        _ready = false;

        // The device is closed before Deinit, while the binding is still valid.
        if (_native is not null && _deviceHandle != IntPtr.Zero)
        {
            try
            {
                _native.CloseDevice(_deviceHandle);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "AviScanApi_CloseDevice threw");
            }
        }

        // Cleared even when CloseDevice threw, so the handle is never reused.
        _deviceHandle = IntPtr.Zero;

        if (_native is not null)
        {
            try
            {
                _native.Deinit();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "AviScanApi_Deinit threw");
            }
        }

        // Nulled before the modules are freed, so callers that check _native never call a delegate
        // into an unloaded module.
        _native = null;

        if (_hwnd != IntPtr.Zero)
        {
            // The window is destroyed before the libraries that were given its handle are freed.
            NativeMethods.DestroyWindow(_hwnd);
            _hwnd = IntPtr.Zero;
        }

        if (_aviModule != IntPtr.Zero)
        {
            NativeMethods.FreeLibrary(_aviModule);
            _aviModule = IntPtr.Zero;
        }

        if (_camModule != IntPtr.Zero)
        {
            // CameraApi is freed last; after this GetCameraObject returns zero.
            NativeMethods.FreeLibrary(_camModule);
            _camModule = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Drains every queued message of the calling thread, then sleeps 20 ms until the time is up,
    /// so 100 ms gives about five rounds; a value of zero or below pumps nothing.
    /// </summary>
    private static void PumpMessages(int ms)
    {
        var end = Environment.TickCount64 + ms;
        while (Environment.TickCount64 < end)
        {
            // A null window filter retrieves messages for any window of this thread and thread
            // messages alike.
            while (NativeMethods.PeekMessage(out var msg, IntPtr.Zero, 0, 0, NativeMethods.PmRemove))
            {
                NativeMethods.TranslateMessage(ref msg);
                NativeMethods.DispatchMessage(ref msg);
            }

            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Marks the engine disposed before releasing, so a later Initialize returns false instead of
    /// reloading.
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
            ReleaseNativeUnlocked();
        }
    }

    /// <summary>
    /// Holds the bound exports as cdecl delegates: required ones are set by Bind, and optional ones
    /// stay null when the runtime does not export them.
    /// </summary>
    private sealed class NativeMethods
    {
        /// <summary>
        /// Tells PeekMessage to remove each message it returns.
        /// </summary>
        public const uint PmRemove = 1;
        private const int WsOverlappedWindow = 0x00CF0000;
        private const int SwHide = 0;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int InitFn(int mode, IntPtr hwnd);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int IntFn();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr OpenFn(IntPtr info, IntPtr name, IntPtr serial);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int CloseFn(IntPtr handle);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int DiscoverFn(IntPtr buf, ref int count);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int PaperReadyFn(IntPtr handle);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int PaperStatusFn(IntPtr handle, IntPtr status);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int SetScanAttributeFn(IntPtr handle, IntPtr attribute, IntPtr extra);

        /// <summary>
        /// The camera parameter mode is passed as a 16-bit value; the engine only ever passes 1.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int CamSetParamFn(ushort mode);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int CamIntFn();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int CamRegisterFn(IntPtr hwnd);

        // Optional scan lifecycle exports (buzzer and probe paths).
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int ControlBuzzerFn(IntPtr handle, int on, int durationMs);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int DeviceIntFn(IntPtr handle);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int DeviceCapabilityFn(IntPtr handle, IntPtr buffer);

        /// <summary>
        /// Required members have to be set in the object initializer, which Bind does after its
        /// null check.
        /// </summary>
        public required InitFn Init { get; init; }
        public required IntFn Deinit { get; init; }
        public required OpenFn OpenDevice { get; init; }
        public required CloseFn CloseDevice { get; init; }
        public required DiscoverFn DiscoverDevices { get; init; }
        public required PaperReadyFn PaperReady { get; init; }
        public required PaperStatusFn GetPaperStatus { get; init; }
        public required SetScanAttributeFn SetScanAttribute { get; init; }
        public required CamSetParamFn CamSetParam { get; init; }
        public required CamIntFn CamStartCapture { get; init; }
        public required CamIntFn CamGetInfoFromIni { get; init; }
        public ControlBuzzerFn? ControlBuzzer { get; init; }
        public DeviceIntFn? StartScan { get; init; }
        public DeviceIntFn? StopScan { get; init; }
        public DeviceIntFn? PauseScan { get; init; }
        public DeviceIntFn? ResumeScan { get; init; }
        public DeviceIntFn? StartStream { get; init; }
        public DeviceIntFn? StartWaitRead { get; init; }
        public DeviceCapabilityFn? GetDeviceCapability { get; init; }
        public CamIntFn? CamStopCapture { get; init; }
        public CamIntFn? CamStartStream { get; init; }
        public CamRegisterFn? CamRegister { get; init; }
        public CamRegisterFn? CamUnregister { get; init; }

        /// <summary>
        /// Resolves every export first, then returns null when any of the eleven required ones is
        /// missing; optional ones are stored as they are, null included.
        /// </summary>
        public static NativeMethods? Bind(IntPtr avi, IntPtr cam)
        {
            var init = GetDelegate<InitFn>(avi, "AviScanApi_Init");
            var deinit = GetDelegate<IntFn>(avi, "AviScanApi_Deinit");
            var open = GetDelegate<OpenFn>(avi, "AviScanApi_OpenDevice");
            var close = GetDelegate<CloseFn>(avi, "AviScanApi_CloseDevice");
            var discover = GetDelegate<DiscoverFn>(avi, "AviScanApi_DiscoverDevices");
            var readyRaw = GetDelegate<PaperReadyFn>(avi, "AviScanApi_PaperReady");
            var status = GetDelegate<PaperStatusFn>(avi, "AviScanApi_GetPaperStatus");
            var setAttr = GetDelegate<SetScanAttributeFn>(avi, "AviScanApi_SetScanAttribute");
            var setParam = GetDelegate<CamSetParamFn>(cam, "CameraApi_SetParam");
            var startCap = GetDelegate<CamIntFn>(cam, "CameraApi_StartCapture");
            var getInfo = GetDelegate<CamIntFn>(cam, "CameraApi_GetInfoFromIni");

            // Scan lifecycle exports are optional: bound when the runtime exports them, kept
            // null otherwise (the normal capture path needs none of them).
            var controlBuzzer = GetDelegate<ControlBuzzerFn>(avi, "AviScanApi_ControlBuzzer");
            var startScan = GetDelegate<DeviceIntFn>(avi, "AviScanApi_StartScan");
            var stopScan = GetDelegate<DeviceIntFn>(avi, "AviScanApi_StopScan");
            var pauseScan = GetDelegate<DeviceIntFn>(avi, "AviScanApi_PauseScan");
            var resumeScan = GetDelegate<DeviceIntFn>(avi, "AviScanApi_ResumeScan");
            var startStream = GetDelegate<DeviceIntFn>(avi, "AviScanApi_StartStream");
            var startWaitRead = GetDelegate<DeviceIntFn>(avi, "AviScanApi_StartWaitRead");
            var getDeviceCapability = GetDelegate<DeviceCapabilityFn>(avi, "AviScanApi_GetDeviceCapability");
            var camStopCapture = GetDelegate<CamIntFn>(cam, "CameraApi_StopCapture");
            var camStartStream = GetDelegate<CamIntFn>(cam, "CameraApi_Start_Stream");
            var camRegister = GetDelegate<CamRegisterFn>(cam, "CameraApi_Register");
            var camUnregister = GetDelegate<CamRegisterFn>(cam, "CameraApi_Unregister");

            if (init is null || deinit is null || open is null || close is null
                || discover is null || readyRaw is null || status is null || setAttr is null || setParam is null
                || startCap is null || getInfo is null)
            {
                return null;
            }

            return new NativeMethods
            {
                Init = init,
                Deinit = deinit,
                OpenDevice = open,
                CloseDevice = close,
                DiscoverDevices = discover,
                PaperReady = readyRaw,
                GetPaperStatus = status,
                SetScanAttribute = setAttr,
                CamSetParam = setParam,
                CamStartCapture = startCap,
                CamGetInfoFromIni = getInfo,
                ControlBuzzer = controlBuzzer,
                StartScan = startScan,
                StopScan = stopScan,
                PauseScan = pauseScan,
                ResumeScan = resumeScan,
                StartStream = startStream,
                StartWaitRead = startWaitRead,
                GetDeviceCapability = getDeviceCapability,
                CamStopCapture = camStopCapture,
                CamStartStream = camStartStream,
                CamRegister = camRegister,
                CamUnregister = camUnregister
            };
        }

        /// <summary>
        /// A missing export gives a null delegate instead of an exception.
        /// </summary>
        private static T? GetDelegate<T>(IntPtr module, string name) where T : Delegate
        {
            var addr = GetProcAddress(module, name);
            return addr == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(addr);
        }

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SetDllDirectory(string? lpPathName);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr LoadLibrary(string? lpFileName);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Ansi marshaling matches GetProcAddress, which takes a narrow export name.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [DllImport("user32", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowEx(
            int dwExStyle,
            string? lpClassName,
            string? lpWindowName,
            int dwStyle,
            int x,
            int y,
            int nWidth,
            int nHeight,
            IntPtr hWndParent,
            IntPtr hMenu,
            IntPtr hInstance,
            IntPtr lpParam);

        [DllImport("user32")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Uses the predefined STATIC window class, so no class registration or window procedure is
        /// needed; its messages go to the creating thread's queue.
        /// </summary>
        public static IntPtr CreateHiddenWindow()
        {
            // WS_OVERLAPPEDWINDOW so the hWnd is a real top-level window; it is hidden right away.
            var hwnd = CreateWindowEx(0, "STATIC", "BelmezaAviScanWorker",
                WsOverlappedWindow, 100, 100, 320, 240, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            // Hidden only when creation succeeded; a zero handle is returned so that Initialize
            // fails.
            if (hwnd != IntPtr.Zero)
            {
                ShowWindow(hwnd, SwHide);
            }

            return hwnd;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Msg
        {
            /// <summary>
            /// Sequential layout following the Win32 MSG structure, with the point split into two
            /// ints.
            /// </summary>
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int ptX;
            public int ptY;
        }

        [DllImport("user32")]
        public static extern bool PeekMessage(out Msg lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

        [DllImport("user32")]
        public static extern bool TranslateMessage(ref Msg lpMsg);

        [DllImport("user32")]
        public static extern IntPtr DispatchMessage(ref Msg lpMsg);

        /// <summary>
        /// Called only from ReleaseNativeUnlocked, and its result is ignored.
        /// </summary>
        [DllImport("user32")]
        public static extern bool DestroyWindow(IntPtr hWnd);
    }
}
