/*
 * Wraps a DirectShow video-input device behind IVideoCaptureSource and re-raises each captured
 * frame as a CapturedFrame through NewFrame. Open picks a device by case-insensitive name or falls
 * back to the first one, chooses a resolution, subscribes a frame handler and starts capture. The
 * device and that handler are shared state that Stop uses to unhook, halt and dispose the device.
 * Dispose marks the instance dead and then runs Stop, after which Open throws.
 */
using System.Drawing;
using AForge.Video;
using AForge.Video.DirectShow;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Webcam;

/// <summary>
/// AForge-backed implementation of <see cref="IVideoCaptureSource"/>.
/// Opens a DirectShow VideoInput device by enumerating connected
/// capture devices and matching by name; if no match, falls back to
/// the first device.
///
/// Callers read the session's <see cref="NewFrame"/>; the source
/// stops capture when <see cref="Dispose"/> is called.
/// </summary>
public sealed class AForgeVideoCaptureSource : IVideoCaptureSource
{
    private readonly ILogger<AForgeVideoCaptureSource> _logger;
    private VideoCaptureDevice? _device;
    private NewFrameEventHandler? _frameHandler;
    private bool _disposed;

    public AForgeVideoCaptureSource(ILogger<AForgeVideoCaptureSource> logger)
    {
        _logger = logger;
    }

    public event EventHandler<CapturedFrame>? NewFrame;

    public bool IsRunning => _device is { IsRunning: true };

    public IReadOnlyList<string> EnumerateDevices()
    {
        var list = new List<string>();
        try
        {
            var collection = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            foreach (FilterInfo f in collection)
                list.Add(f.Name);
        }
        catch (Exception ex)
        {
            // A failed enumeration is logged, and the caller gets an empty or partial list instead
            // of an exception.
            _logger.LogWarning(ex, "EnumerateDevices failed");
        }
        return list;
    }

    public Size Open(string deviceName)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceName);

        var collection = new FilterInfoCollection(FilterCategory.VideoInputDevice);
        if (collection.Count == 0)
            throw new InvalidOperationException("No VideoInput devices enumerated.");

        FilterInfo? match = null;
        foreach (FilterInfo f in collection)
        {
            if (string.Equals(f.Name, deviceName, StringComparison.OrdinalIgnoreCase))
            {
                match = f;
                break;
            }
        }
        // If no name matches, the first enumerated device is used, so the opened device may differ
        // from the one requested.
        var target = match ?? collection[0];

        var device = new VideoCaptureDevice(target.MonikerString);
        // Prefer the widest capability up to 1280 pixels wide; otherwise
        // take the first one the driver reports.
        const int MaxPreferredWidth = 1280;
        try
        {
            var capabilities = device.VideoCapabilities;
            if (capabilities is { Length: > 0 })
            {
                // Example: reported widths 640, 1920 and 1280 sort to 640, 1280, 1920, and the
                // last one no wider than 1280 is chosen, giving 1280. If every width is above
                // 1280, the first capability in driver order is used.
                var preferred = capabilities
                    .OrderBy(c => c.FrameSize.Width)
                    .LastOrDefault(c => c.FrameSize.Width <= MaxPreferredWidth)
                    ?? capabilities.FirstOrDefault();
                if (preferred is not null)
                    device.VideoResolution = preferred;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Video capability enumeration failed — using driver default");
        }

        // Exceptions thrown by subscribers are logged here, so they don't propagate back into the
        // capture device's frame callback.
        _frameHandler = (_, args) =>
        {
            try
            {
                NewFrame?.Invoke(this, new CapturedFrame(args.Frame));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "NewFrame handler threw");
            }
        };
        device.NewFrame += _frameHandler;
        device.Start();
        _device = device;

        // This is Size.Empty when no resolution was set and the driver default applies.
        var actual = device.VideoResolution?.FrameSize ?? Size.Empty;
        _logger.LogInformation("Opened capture device {Device} at {Width}x{Height}",
            target.Name, actual.Width, actual.Height);
        return actual;
    }

    public void Stop()
    {
        var dev = _device;
        if (dev is null) return;
        try
        {
            // The handler is unhooked before stopping, so no frames reach NewFrame during
            // shutdown.
            if (_frameHandler is not null) dev.NewFrame -= _frameHandler;
            if (dev.IsRunning)
            {
                dev.SignalToStop();
                dev.WaitForStop();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Capture device Stop threw");
        }
        try
        {
            (dev as IDisposable)?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Capture device Dispose threw");
        }
        // Clearing both fields makes a later Stop a no-op and makes IsRunning report false.
        _device = null;
        _frameHandler = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before Stop, so a second Dispose returns early and Open rejects further
        // use.
        _disposed = true;
        Stop();
    }
}
