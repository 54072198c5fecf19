/*
 * Rates webcam health from the service's availability and the age of its last captured frame:
 * Degraded when it is unavailable or has no frame yet, Unhealthy when the frame is older than the
 * stale window, otherwise Healthy.
 */
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Health;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Webcam;

public sealed class WebcamHealthCheck : IHealthCheck
{
    private readonly IWebcamService _webcam;
    private readonly TimeSpan _staleWindow;

    public WebcamHealthCheck(IWebcamService webcam, IOptions<WebcamOptions> options)
    {
        _webcam = webcam;
        // Clamped to at least one second, so a setting of 0 or -5 gives a 1s window.
        _staleWindow = TimeSpan.FromSeconds(Math.Max(1, options.Value.HealthStaleAfterSeconds));
    }

    public string Name => "Webcam";

    public HealthCheckResult Check()
    {
        if (!_webcam.IsAvailable)
        {
            return HealthCheckResult.Degraded("Webcam not initialized or no devices enumerated");
        }

        // A default timestamp means no frame yet; checking it first keeps it from being read as a
        // very old frame and reported Unhealthy.
        if (_webcam.LastFrameUtc == default)
        {
            return HealthCheckResult.Degraded("No frames captured yet");
        }

        var age = DateTime.UtcNow - _webcam.LastFrameUtc;
        // An age exactly equal to the window still counts as Healthy.
        if (age > _staleWindow)
        {
            return HealthCheckResult.Unhealthy(
                $"Last frame was {age.TotalSeconds:F0}s ago (threshold {_staleWindow.TotalSeconds:F0}s)");
        }

        return HealthCheckResult.Healthy("OK");
    }
}
