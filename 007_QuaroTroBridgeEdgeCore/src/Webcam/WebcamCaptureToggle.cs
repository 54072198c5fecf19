using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Webcam;

/// <summary>
/// Persistent webcam enable/disable. Backed by <see cref="IUserSettingsStore"/>
/// so the operator's preference survives restart.
/// </summary>
public sealed class WebcamCaptureToggle : IWebcamCaptureToggle
{
    private readonly IUserSettingsStore _store;
    private readonly ILogger<WebcamCaptureToggle> _logger;
    private readonly object _gate = new();

    public WebcamCaptureToggle(IUserSettingsStore store, ILogger<WebcamCaptureToggle> logger)
    {
        _store = store;
        _logger = logger;
    }

    public event EventHandler<bool>? EnabledChanged;

    public bool IsEnabled
    {
        get
        {
            try
            {
                return _store.Load().WebcamCaptureEnabled;
            }
            catch (Exception ex)
            {
                // Defensive: if the store is hosed, default to "on" rather than
                // refusing to capture — the operator can flip the toggle off
                // again to silence the webcam if needed.
                _logger.LogWarning(ex, "WebcamCaptureToggle load failed — defaulting to enabled");
                return true;
            }
        }
    }

    public void SetEnabled(bool enabled)
    {
        bool changed;
        // The load, compare and save happen under one lock, so two callers setting the same value
        // save once and raise the event once.
        lock (_gate)
        {
            var current = _store.Load();
            if (current.WebcamCaptureEnabled == enabled)
            {
                // No change means no save, no log and no event.
                return;
            }

            _store.Save(current with { WebcamCaptureEnabled = enabled });
            changed = true;
        }

        if (!changed)
        {
            return;
        }

        // The log and the event run outside the lock, so a subscriber that calls back into
        // SetEnabled cannot deadlock on _gate.
        _logger.LogInformation("Webcam capture toggled: enabled={Enabled}", enabled);
        try
        {
            EnabledChanged?.Invoke(this, enabled);
        }
        catch (Exception ex)
        {
            // A subscriber that throws is logged and does not reach the caller; the new value is
            // already saved. Later subscribers in the same invocation list are skipped.
            _logger.LogWarning(ex, "WebcamCaptureToggle EnabledChanged subscriber threw");
        }
    }
}
