/*
 * Keeps at most one capture stream open on an IVideoCaptureSource and hands out the newest frames
 * through two single-slot buffers. The main slot is refilled on every frame, and the preview slot
 * only while preview is on. Every open and close runs through SyncStreamState, OpenStreamCore or
 * CloseStream under _lifecycleLock, so the host lifecycle, the capture toggle event, preview
 * changes, device selection and reset cannot interleave. StartAsync subscribes to the toggle and
 * opens the stream when capture is enabled, and StopAsync undoes both. Slots are swapped with
 * Interlocked.Exchange, so whoever takes a bitmap out of a slot owns it and must dispose it.
 */
using System.Drawing;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Webcam;

public sealed class PersistentWebcamService : IWebcamService, IDisposable, IHostedService
{
    private readonly IVideoCaptureSource _source;
    private readonly IUsbDeviceReseter _usbReseter;
    private readonly WebcamOptions _options;
    private readonly ILogger<PersistentWebcamService> _logger;
    private readonly IWebcamCaptureToggle? _captureToggle;

    // Latest frame slot — background thread writes, REST + snapshot threads read
    private Bitmap? _latestFrame;
    /// <summary>
    /// Filled only while _previewActive is true, and disposed as soon as preview is switched off.
    /// </summary>
    private Bitmap? _latestFramePreview;
    /// <summary>
    /// UTC ticks of the last frame, read and written only through Interlocked so the 64-bit value
    /// is accessed atomically; zero means no frame since the stream was last closed.
    /// </summary>
    private long _lastFrameTicks;

    // Whether browser preview needs frames (Clone cost is non-trivial)
    private volatile bool _previewActive;

    // Active device state
    private string? _activeDeviceName;
    private Size _activeResolution;
    private bool _disposed;
    /// <summary>
    /// Single-permit lock taken by every path that opens or closes the stream; both WaitAsync and
    /// blocking Wait are used on it, so none of those paths may call another that takes it again.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);
    private volatile bool _isStreaming;
    private IReadOnlyList<string> _availableDevices = Array.Empty<string>();

    public PersistentWebcamService(
        IVideoCaptureSource source,
        IUsbDeviceReseter usbReseter,
        IOptions<WebcamOptions> options,
        ILogger<PersistentWebcamService> logger,
        IWebcamCaptureToggle? captureToggle = null)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _usbReseter = usbReseter ?? throw new ArgumentNullException(nameof(usbReseter));
        _options = options.Value;
        _logger = logger;
        _captureToggle = captureToggle;
    }

    /// <summary>
    /// True only after OpenStreamCore succeeded, because a failed open leaves both the streaming
    /// flag and the device name unset.
    /// </summary>
    public bool IsAvailable => _isStreaming && _activeDeviceName is not null;
    public string? ActiveDeviceName => _activeDeviceName;
    public IReadOnlyList<string> AvailableDevices => _availableDevices;
    public Size? ActiveResolution => _activeResolution.IsEmpty ? null : _activeResolution;
    public DateTime LastFrameUtc
    {
        get
        {
            var ticks = Interlocked.Read(ref _lastFrameTicks);
            // A stored zero, written by CloseStream, maps to default(DateTime), which tells
            // callers that no frame has arrived yet.
            return ticks == 0 ? default : new DateTime(ticks, DateTimeKind.Utc);
        }
    }

    // IHostedService — opt-in start. Disabled = no-op.
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (!_options.Enabled)
        {
            _logger.LogInformation("Webcam disabled via WebcamOptions.Enabled=false — service idle");
            return;
        }

        await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_captureToggle is not null)
            {
                // Subscribed inside the lock and before the first sync, so a toggle change raised
                // now waits for the lock and then re-syncs against the current state.
                _captureToggle.EnabledChanged += OnCaptureToggleChanged;
            }

            SyncStreamState();
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_captureToggle is not null)
            {
                _captureToggle.EnabledChanged -= OnCaptureToggleChanged;
            }

            // Closes unconditionally, whatever the toggle or preview state says.
            CloseStream();
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    public Bitmap? GrabLatestFrame()
    {
        // Moves the bitmap out of the slot: the caller owns it, and the next call returns null
        // until OnNewFrame stores a newer frame.
        return Interlocked.Exchange(ref _latestFrame, null);
    }

    public Bitmap? GrabPreviewFrame()
    {
        // Same hand-off for the preview slot, which stays empty while preview is off.
        return Interlocked.Exchange(ref _latestFramePreview, null);
    }

    public void SetPreviewActive(bool active)
    {
        // Set before taking the lock so OnNewFrame stops cloning preview frames at once; the
        // pending preview is disposed because nothing will grab it now.
        _previewActive = active;
        if (!active)
        {
            var oldPreview = Interlocked.Exchange(ref _latestFramePreview, null);
            oldPreview?.Dispose();
        }
        // Re-evaluates the stream: turning preview on can open the camera while the capture toggle
        // is off, and turning it off closes the camera when the toggle is also off.
        _lifecycleLock.Wait();
        try
        {
            SyncStreamState();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Webcam preview stream sync failed active={Active}", active);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    public void SelectDevice(string deviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceName);

        _lifecycleLock.Wait();
        try
        {
            // Ordinal comparison, so a name differing only in case counts as a switch; reselecting
            // the active device returns without closing.
            if (string.Equals(deviceName, _activeDeviceName, StringComparison.Ordinal))
            {
                return;
            }

            _logger.LogInformation("Switching webcam device to {Device}", deviceName);
            CloseStream();
            // Written into the shared options instance, so PickDevice uses it now and on every
            // later reopen, including resets; the sync reopens only if ShouldRunStream allows it.
            _options.PreferredDevice = deviceName;
            SyncStreamState();
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    public async Task<WebcamResetResult> ResetAsync(IProgress<string>? progress, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        await _lifecycleLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            WebcamResetResult result;
            try
            {
                result = await ResetLockedAsync(progress, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A cancellation can leave the stream closed between tiers, so the state is
                // re-synced before rethrowing.
                SyncStreamState();
                throw;
            }
            SyncStreamState();

            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            return result;
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    private async Task<WebcamResetResult> ResetLockedAsync(IProgress<string>? progress, CancellationToken ct)
    {
        // Read before the first close, because CloseStream clears _activeDeviceName and the USB
        // step needs the name.
        var camName = _activeDeviceName;

        progress?.Report("Stopping camera...");
        SafeCloseStream();
        // Tier 1: close, pause 500 ms, reopen and wait up to 3 s for a frame.
        await Task.Delay(500, ct).ConfigureAwait(false);

        progress?.Report("Restarting camera...");
        SafeOpenStream();
        var snapped = await WaitForFrameAsync(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);

        if (snapped)
        {
            _logger.LogInformation("Webcam reset Tier 1 (DirectShow restart) succeeded");
            return new WebcamResetResult(true, 1, "Camera reset successful.");
        }

        progress?.Report("DirectShow restart failed. Attempting USB reset...");
        _logger.LogWarning("Webcam reset Tier 1 failed — escalating to USB re-enumeration");
        // Tier 2: close again, ask for USB re-enumeration, allow 3000 ms for the driver, then
        // reopen and wait 3 s again; a USB error is reported, but the reopen is still tried.
        SafeCloseStream();
        await Task.Delay(500, ct).ConfigureAwait(false);

        string? usbError;
        if (!string.IsNullOrEmpty(camName))
        {
            usbError = _usbReseter.TryReenumerate(camName);
        }
        else
        {
            usbError = "No camera name available for USB lookup.";
        }
        if (usbError is not null)
        {
            _logger.LogWarning("Webcam reset Tier 2 USB error: {Error}", usbError);
            progress?.Report($"USB reset issue: {usbError} - retrying camera...");
        }
        else
        {
            progress?.Report("USB device re-enumerated. Waiting for driver...");
        }

        await Task.Delay(3000, ct).ConfigureAwait(false);

        progress?.Report("Restarting camera after USB reset...");
        SafeOpenStream();
        var snappedAfterUsb = await WaitForFrameAsync(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);

        if (snappedAfterUsb)
        {
            _logger.LogInformation("Webcam reset Tier 2 (USB re-enumeration) succeeded");
            return new WebcamResetResult(true, 2, "Camera recovered after USB reset.");
        }

        _logger.LogWarning("Webcam reset both tiers failed — camera unresponsive");
        // Both tiers failing returns tier 0, with the USB error in the message when there was one.
        var failMessage = usbError is not null
            ? $"Reset failed. {usbError}"
            : "Reset failed. Camera is unresponsive after USB re-enumeration.";
        return new WebcamResetResult(false, 0, failMessage);
    }

    private async Task<bool> WaitForFrameAsync(TimeSpan window, CancellationToken ct)
    {
        // Forces preview capture so OnNewFrame fills the preview slot; the earlier flag comes back
        // in finally whatever happens. A frame found here is consumed and disposed, and a 3 s
        // window gives about 30 polls at 100 ms steps.
        var previousPreview = _previewActive;
        _previewActive = true;

        try
        {
            var deadline = DateTime.UtcNow + window;
            while (DateTime.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Delay(100, ct).ConfigureAwait(false);
                var preview = Interlocked.Exchange(ref _latestFramePreview, null);
                if (preview is not null)
                {
                    preview.Dispose();
                    return true;
                }
            }
            return false;
        }
        finally
        {
            _previewActive = previousPreview;
        }
    }

    private void SafeOpenStream()
    {
        // Exceptions are logged and swallowed so a failed open or close does not abort the reset;
        // the frame wait then decides the tier.
        try { OpenStreamCore(); }
        catch (Exception ex) { _logger.LogWarning(ex, "OpenStream threw during reset"); }
    }

    private void SafeCloseStream()
    {
        try { CloseStream(); }
        catch (Exception ex) { _logger.LogWarning(ex, "CloseStream threw during reset"); }
    }

    private bool ShouldStream() => _captureToggle is null || _captureToggle.IsEnabled;

    /// <summary>
    /// Preview alone can keep the camera running while the toggle is off; with no toggle
    /// registered, capture counts as enabled.
    /// </summary>
    private bool ShouldRunStream() => ShouldStream() || _previewActive;

    private void OnCaptureToggleChanged(object? sender, bool enabled)
    {
        // Runs on the thread that raises the toggle event and blocks it until the lock is free;
        // failures are logged instead of being thrown back to the raiser.
        _lifecycleLock.Wait();
        try
        {
            SyncStreamState();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Webcam capture toggle stream update failed enabled={Enabled}", enabled);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    private void SyncStreamState()
    {
        // Callers must hold _lifecycleLock; both branches return early when already in the wanted
        // state, so repeated calls are harmless.
        if (ShouldRunStream())
        {
            OpenStreamCore();
        }
        else
        {
            CloseStream();
        }
    }

    private void OpenStreamCore()
    {
        // Already streaming, so switching devices needs CloseStream first, as SelectDevice does.
        if (_isStreaming)
        {
            return;
        }

        IReadOnlyList<string> devices;
        try
        {
            devices = _source.EnumerateDevices();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Webcam device enumeration failed");
            // The device list is cleared and nothing opens; a later sync tries again.
            _availableDevices = Array.Empty<string>();
            return;
        }
        _availableDevices = devices;

        if (devices.Count == 0)
        {
            _logger.LogWarning("No VideoInput devices enumerated — webcam disabled");
            return;
        }

        var chosen = PickDevice(devices);
        // Subscribed before Open so frames raised during or right after opening reach OnNewFrame;
        // undone if Open throws, so nothing stays attached.
        _source.NewFrame += OnNewFrame;

        Size resolution;
        try
        {
            resolution = _source.Open(chosen);
        }
        catch (Exception ex)
        {
            _source.NewFrame -= OnNewFrame;
            _logger.LogWarning(ex, "Webcam open failed for {Device}", chosen);
            return;
        }

        _activeDeviceName = chosen;
        _activeResolution = resolution;
        _isStreaming = true;

        _logger.LogInformation("Webcam streaming on {Device} at {Width}x{Height}",
            chosen, resolution.Width, resolution.Height);
    }

    private void CloseStream()
    {
        // With nothing open, only stale frames are disposed; otherwise teardown goes on even if
        // unsubscribe or Stop throws, so local state is always reset.
        if (!_isStreaming && !_source.IsRunning && _activeDeviceName is null)
        {
            DrainFrameSlots();
            return;
        }
        try
        {
            _source.NewFrame -= OnNewFrame;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "NewFrame unsubscribe threw");
        }

        try
        {
            _source.Stop();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Source stop threw");
        }

        _isStreaming = false;
        _activeDeviceName = null;
        _activeResolution = Size.Empty;
        // Zeroed so LastFrameUtc reports no frame until the next stream delivers one.
        Interlocked.Exchange(ref _lastFrameTicks, 0);
        DrainFrameSlots();
    }

    private void DrainFrameSlots()
    {
        var oldFrame = Interlocked.Exchange(ref _latestFrame, null);
        oldFrame?.Dispose();

        var oldPreview = Interlocked.Exchange(ref _latestFramePreview, null);
        oldPreview?.Dispose();
    }

    private string PickDevice(IReadOnlyList<string> devices)
    {
        // Optional explicit pick.
        if (!string.IsNullOrWhiteSpace(_options.PreferredDevice))
        {
            // Order: exact ordinal match of PreferredDevice, then a case-insensitive substring,
            // then each fallback token in list order, then the first device. For example, devices
            // "Integrated Camera" and "USB Video Device" with PreferredDevice "usb" give no exact
            // match, and the substring step picks "USB Video Device".
            var exact = devices.FirstOrDefault(d => string.Equals(d, _options.PreferredDevice, StringComparison.Ordinal));
            if (exact is not null)
            {
                return exact;
            }

            var partial = devices.FirstOrDefault(
                d => d.IndexOf(_options.PreferredDevice, StringComparison.OrdinalIgnoreCase) >= 0);
            if (partial is not null)
            {
                return partial;
            }

            _logger.LogInformation("PreferredDevice {Preferred} not found, falling back",
                _options.PreferredDevice);
        }

        // Ordered fallback: walk PreferredDeviceFallbacks in sequence.
        // First token with any match wins.
        var saved = _options.PreferredDeviceFallbacks;
        if (saved is { Count: > 0 })
        {
            foreach (var token in saved)
            {
                // Blank tokens are skipped because IndexOf of an empty string returns 0 and would
                // match the first device.
                if (string.IsNullOrWhiteSpace(token)) continue;
                var match = devices.FirstOrDefault(
                    d => d.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);
                if (match is not null)
                {
                    return match;
                }
            }
        }

        // OpenStreamCore calls this only with a non-empty list, so index 0 exists.
        return devices[0];
    }

    private void OnNewFrame(object? sender, CapturedFrame e)
    {
        try
        {
            // Clone the bitmap before the source disposes e.Frame on the next loop.
            var clone = new Bitmap(e.Frame);
            // The clone is published atomically, and the replaced bitmap, which no reader took, is
            // disposed only once it is out of the slot.
            var oldMain = Interlocked.Exchange(ref _latestFrame, clone);
            Interlocked.Exchange(ref _lastFrameTicks, DateTime.UtcNow.Ticks);

            oldMain?.Dispose();

            if (_previewActive)
            {
                // A separate clone per slot, because grabbers of each slot dispose their bitmap
                // independently.
                var previewClone = new Bitmap(e.Frame);
                var oldPreview = Interlocked.Exchange(ref _latestFramePreview, previewClone);
                oldPreview?.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Caught so that a failed clone never propagates into the source's frame loop.
            _logger.LogWarning(ex, "NewFrame capture threw");
        }
    }


    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first so repeated calls return early; ResetAsync checks it too.
        _disposed = true;

        if (_captureToggle is not null)
        {
            _captureToggle.EnabledChanged -= OnCaptureToggleChanged;
        }

        try { CloseStream(); } catch (Exception ex) { _logger.LogWarning(ex, "CloseStream during Dispose threw"); }

        try { _source.Dispose(); } catch (Exception ex) { _logger.LogDebug(ex, "Source dispose threw"); }

        // Disposed last, after CloseStream, which does not take the lock.
        _lifecycleLock.Dispose();
    }
}
