/*
 * Produces fake scan sessions on a fixed delay so the bridge can run without hardware. Each
 * WaitForScanAsync call sleeps for the interval and returns null while disconnected. Otherwise it
 * builds a session whose id carries the family, a running counter and the UTC time. The Handheld
 * family gets a barcode-only session; every other family gets one random image in all six image
 * slots plus the barcode. SetConnected raises StatusChanged only when the state actually changes.
 * Reset always reports false, and the wait-cancel method and the two scan events do nothing.
 */
using System.Text;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Mock scanner generates fake barcode data with random user information.
/// Supports connection toggling for simulating hardware disconnects.
/// </summary>
public sealed class SimulatedScanner : IScanner, IDisposable
{
    private readonly TimeSpan _scanInterval;
    private readonly ScannerFamily _family;
    private int _scanCount;
    private bool _connected = true;

    public ScannerFamily Family => _family;
    public bool CountsTowardConnectivityHealth => true;
    public Task<ScanWaitOutcome> WaitForScanWithStatusAsync(CancellationToken ct) => ScannerDefaults.WaitForScanWithStatusAsync(this, ct);
    /// <summary>
    /// Always false, which ScannerResetService records as Failed.
    /// </summary>
    public Task<bool> ResetAsync(CancellationToken ct) => Task.FromResult(false);
    public void CancelPendingWait() { }
    /// <summary>
    /// Empty accessors discard subscriptions, so these events are never raised.
    /// </summary>
    public event EventHandler? ScanStarted { add { } remove { } }
    public event EventHandler? ScanAbandoned { add { } remove { } }
    public string DisplayName => $"Simulated-{_family}";
    public bool IsConnected => _connected;
    public event EventHandler<ScannerStatusChangedEventArgs>? StatusChanged;

    public SimulatedScanner(ScannerFamily family = ScannerFamily.Norvevo, TimeSpan? scanInterval = null)
    {
        _family = family;
        // Defaults to one session every 10 seconds.
        _scanInterval = scanInterval ?? TimeSpan.FromSeconds(10);
    }

    public async Task<CapturedSession?> WaitForScanAsync(CancellationToken ct)
    {
        // Cancellation throws from the delay before the counter moves.
        await Task.Delay(_scanInterval, ct);

        // Checked after the delay, so a disconnect during the wait still produces null and
        // consumes no count.
        if (!_connected)
            return null;

        // Interlocked keeps counts unique across concurrent waits; the third Norvevo scan yields
        // an id starting "sim-Norvevo-000003-" followed by the UTC time as yyyyMMddHHmmss.
        var count = Interlocked.Increment(ref _scanCount);
        var sessionId = $"sim-{_family}-{count:D6}-{DateTime.UtcNow:yyyyMMddHHmmss}";

        if (_family == ScannerFamily.Handheld)
            return BuildHandheldCapture(sessionId);

        return BuildFullCapture(sessionId);
    }

    public void SetConnected(bool connected)
    {
        // Setting the same value again raises no event.
        if (_connected == connected) return;
        _connected = connected;
        StatusChanged?.Invoke(this, new ScannerStatusChangedEventArgs
        {
            Family = _family,
            IsConnected = connected,
            StatusMessage = connected ? "Reconnected" : "Disconnected",
        });
    }

    public void Dispose()
    {
        // Marks the scanner disconnected without raising StatusChanged.
        _connected = false;
    }

    private CapturedSession BuildFullCapture(string sessionId)
    {
        var barcodeData = BuildSyntheticBarcode();
        // 640 × 480 × 3 = 921,600 random bytes; the same array is shared by all six image slots.
        var image = BuildSyntheticImage(640, 480);
        return new CapturedSession(sessionId, _family, DateTime.UtcNow,
            IrFrontImage: image, IrBackImage: image, VisFrontImage: image, VisBackImage: image, UvFrontImage: image, UvBackImage: image,
            RawBarcodeData: barcodeData, RawMrzData: null);
    }

    private static CapturedSession BuildHandheldCapture(string sessionId)
    {
        var barcodeData = BuildSyntheticBarcode();
        // All six image positions are null; only barcode text is supplied.
        return new CapturedSession(sessionId, ScannerFamily.Handheld, DateTime.UtcNow, null, null, null, null, null, null,
            RawBarcodeData: barcodeData, RawMrzData: null);
    }

    private static string BuildSyntheticBarcode()
    {
        // Birth date is 25 years before today and expiry 3 years after; both are written below as
        // month, day and four-digit year with no separators.
        var birthDate = DateOnly.FromDateTime(DateTime.Today.AddYears(-25));
        var expDate = DateOnly.FromDateTime(DateTime.Today.AddYears(3));

        var sb = new StringBuilder();
        sb.AppendLine("@");
        sb.AppendLine();
        sb.AppendLine("ANSI 636001080002DL00410278ZN03210024DLDCSDOE");
        sb.AppendLine($"DCS{GenerateRandomLastName()}");
        sb.AppendLine($"DAC{GenerateRandomFirstName()}");
        sb.AppendLine("DAD");
        sb.AppendLine($"DBB{birthDate:MMddyyyy}");
        sb.AppendLine($"DBA{expDate:MMddyyyy}");
        sb.AppendLine($"DAQ{GenerateRandomIdNumber()}");
        sb.AppendLine("DAG123 MAIN ST");
        sb.AppendLine("DAIANYTOWN");
        sb.AppendLine("DAJNY");
        sb.AppendLine("DAK10001");
        return sb.ToString();
    }

    private static byte[] BuildSyntheticImage(int width, int height)
    {
        var buffer = new byte[width * height * 3];
        Random.Shared.NextBytes(buffer);
        return buffer;
    }

    private static string GenerateRandomFirstName()
    {
        string[] firstNames = ["JOHN", "JANE", "MICHAEL", "SARAH", "ROBERT", "EMILY", "DAVID", "LISA"];
        // Next(8) returns an index from 0 to 7, so every name can be chosen.
        return firstNames[Random.Shared.Next(firstNames.Length)];
    }

    private static string GenerateRandomLastName()
    {
        string[] lastNames = ["SMITH", "JOHNSON", "WILLIAMS", "BROWN", "JONES", "DAVIS", "MILLER", "WILSON"];
        return lastNames[Random.Shared.Next(lastNames.Length)];
    }

    /// <summary>
    /// The upper bound is exclusive, giving 1000000 to 9999998, so the result is always "D"
    /// followed by seven digits.
    /// </summary>
    private static string GenerateRandomIdNumber() => $"D{Random.Shared.Next(1000000, 9999999)}";
}
