using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scanning;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Reports whether the Belmeza AviScan capture path is usable. The peer of
/// <see cref="M500ScannerHealthCheck"/>: USB presence is treated as
/// authoritative; a missing AviScan runtime reports Degraded rather than
/// pretending the scanner is ready.
/// </summary>
public sealed class BelmezaScannerHealthCheck : IHealthCheck
{
    /// <summary>
    /// Maximum age of the last successful capture before, with the USB stack
    /// still enumerated, the check escalates from Healthy to Degraded. An
    /// otherwise-idle kiosk with a present scanner should still complete real
    /// captures periodically; a value this far in the past means capture is
    /// failing even though the device still enumerates.
    /// </summary>
    public const int LastScanStaleSeconds = 600;

    /// <summary>
    /// Tolerance, in seconds, for a transient loss of the Belmeza USB device.
    /// </summary>
    public const int UsbAbsentToleranceSeconds = 30;

    private readonly IOptions<ScannerOptions> _scannerOptions;
    private readonly IOptions<BelmezaOptions> _belmezaOptions;
    private readonly TimeProvider _clock;
    private readonly BelmezaScanner? _scanner;
    private readonly IScannerUsbPresenceMonitor _usbMonitor;

    /// <summary>Constructs the check.</summary>
    public BelmezaScannerHealthCheck(
        IOptions<ScannerOptions> scannerOptions,
        IOptions<BelmezaOptions> belmezaOptions,
        IScannerUsbPresenceMonitor usbMonitor,
        TimeProvider clock,
        BelmezaScanner? scanner = null)
    {
        _scannerOptions = scannerOptions;
        _belmezaOptions = belmezaOptions;
        _usbMonitor = usbMonitor;
        _clock = clock;
        _scanner = scanner;
    }

    /// <inheritdoc />
    public string Name => "BelmezaScanner";

    /// <inheritdoc />
    public HealthCheckResult Check()
    {
        if (!_scannerOptions.Value.EnableBelmeza)
        {
            return HealthCheckResult.Healthy("Belmeza disabled");
        }

        if (_scanner is null)
        {
            return HealthCheckResult.Degraded(
                "Belmeza scanner stack not registered: AviScan runtime "
                + "(AviScanApi.dll + CameraApi.dll) missing. Install "
                + "LDSetup AviScanProcess or vendor libs/Belmeza/AviScan.");
        }

        // USB presence is taken from the monitor and is checked before any capture state, so an
        // absent device is Unhealthy regardless of the engine.
        bool usbPresent = _usbMonitor.IsBelmezaPresent;

        var data = new Dictionary<string, object>
        {
            ["belmezaUsbPresent"] = usbPresent,
            ["belmezaRuntimeDirectory"] = _belmezaOptions.Value.AviScanDirectory,
            ["belmezaLicenseStatus"] = _scanner.LicenseStatus.ToString(),
        };

        // UsbAbsentToleranceSeconds is not applied here; any absence reported by the monitor is
        // immediately Unhealthy.
        if (!usbPresent)
        {
            return new HealthCheckResult(
                HealthState.Unhealthy,
                "Belmeza USB absent",
                data);
        }

        // With no successful capture yet there is no age, so a fresh start is not flagged stale.
        if (_scanner.LastSuccessfulScanUtc is { } lastScan)
        {
            double stale = (_clock.GetUtcNow().UtcDateTime - lastScan).TotalSeconds;
            data["belmezaLastScanAgeSeconds"] = stale;
            // Strictly greater than 600 s: a capture exactly 10 minutes old is still fresh.
            if (stale > LastScanStaleSeconds)
            {
                return HealthCheckResult.Degraded(
                    "Belmeza USB present but last successful scan is stale",
                    data);
            }
        }

        // Staleness is checked first, so a stale and disconnected engine reports the stale
        // message.
        if (!_scanner.IsConnected)
        {
            return HealthCheckResult.Degraded(
                "Belmeza USB present but capture engine not connected",
                data);
        }

        return new HealthCheckResult(
            HealthState.Healthy,
            "Belmeza AviScan ready",
            data);
    }
}
