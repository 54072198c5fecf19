using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Surfaces <see cref="M500Scanner"/> state. Snapshots
/// <see cref="IM500HealthProbe.HealthSnapshot"/> once so the State and
/// sub-state are never observed torn.
/// </summary>
/// <remarks>
/// Stale threshold (<see cref="HeartbeatStaleSeconds"/>) leaves headroom
/// for USB hub backpressure.
/// </remarks>
public sealed class M500ScannerHealthCheck : IHealthCheck
{
    /// <summary>Seconds without a heartbeat before we mark the scanner degraded.</summary>
    public const int HeartbeatStaleSeconds = 10;

    private readonly IM500HealthProbe? _probe;
    private readonly IOptions<ScannerOptions> _scannerOptions;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Constructs the check. <see cref="TimeProvider"/> is injected so the
    /// stale-heartbeat threshold can be exercised in tests without
    /// wall-clock flakiness.
    /// </summary>
    public M500ScannerHealthCheck(
        IOptions<ScannerOptions> scannerOptions,
        TimeProvider clock,
        IM500HealthProbe? probe = null)
    {
        _scannerOptions = scannerOptions;
        _clock = clock;
        _probe = probe;
    }

    /// <inheritdoc />
    public string Name => "M500Scanner";

    /// <inheritdoc />
    public HealthCheckResult Check()
    {
        // A disabled scanner reports Healthy so an unused device never lowers the overall status.
        if (!_scannerOptions.Value.EnableM500)
        {
            return HealthCheckResult.Healthy("M500 disabled");
        }

        // Enabled but with no probe injected, the device is not wired in, which is Degraded rather
        // than Unhealthy.
        if (_probe is null)
        {
            return HealthCheckResult.Degraded("M500 scanner not registered");
        }

        M500ScannerHealthSnapshot snapshot;
        try
        {
            // Read once into a local so every branch below sees the same snapshot.
            snapshot = _probe.HealthSnapshot;
        }
        catch (Exception snapshotError)
        {
            // A probe implementation that throws must not collapse the whole
            // check: surface as Degraded with the error attached so operators
            // can see what failed.
            return HealthCheckResult.Degraded("M500 snapshot read failed: " + snapshotError.Message);
        }

        DateTime nowUtc = _clock.GetUtcNow().UtcDateTime;
        var data = new Dictionary<string, object>
        {
            ["sdkState"] = snapshot.SdkState.ToString(),
            ["usbPresent"] = snapshot.UsbPresent,
            ["isConnected"] = snapshot.IsConnected,
            ["lastScanCompletedUtc"] = snapshot.LastScanCompletedUtc?.ToString("O") ?? "(none)",
            ["lastHeartbeatUtc"] = snapshot.LastHeartbeatUtc?.ToString("O") ?? "(none)",
        };

        // Only a failed SDK init is Unhealthy; every other non-ready state, including unknown enum
        // values, is Degraded.
        switch (snapshot.SdkState)
        {
            case M500SdkResult.InitFailed:
                return HealthCheckResult.Unhealthy("M500 SDK init failed", data);

            case M500SdkResult.Uninitialized:
                return HealthCheckResult.Degraded("M500 SDK not yet initialised", data);

            case M500SdkResult.Disconnected:
                return HealthCheckResult.Degraded("M500 SDK disconnected (USB pulled)", data);

            case M500SdkResult.Ready:
                if (!snapshot.UsbPresent)
                {
                    return HealthCheckResult.Degraded("M500 USB not present", data);
                }

                if (!snapshot.IsConnected)
                {
                    return HealthCheckResult.Degraded("M500 not connected", data);
                }

                // Only check heartbeat staleness when a scan is in flight
                // (no completion yet, or LastScanCompletedUtc < LastHeartbeatUtc).
                if (snapshot.LastHeartbeatUtc is { } heartbeat
                    && (snapshot.LastScanCompletedUtc is null
                        || snapshot.LastScanCompletedUtc.Value < heartbeat))
                {
                    double heartbeatAgeSeconds = (nowUtc - heartbeat).TotalSeconds;
                    // Strictly greater: a heartbeat exactly 10 s old is still fresh; at 10.4 s it
                    // reports "10s old" but is Degraded.
                    if (heartbeatAgeSeconds > HeartbeatStaleSeconds)
                    {
                        return HealthCheckResult.Degraded(
                            $"M500 scan heartbeat stale ({heartbeatAgeSeconds:F0}s old)",
                            data);
                    }
                }

                return HealthCheckResult.Healthy("M500 ready");

            default:
                return HealthCheckResult.Degraded($"M500 SDK in unknown state: {snapshot.SdkState}", data);
        }
    }
}
