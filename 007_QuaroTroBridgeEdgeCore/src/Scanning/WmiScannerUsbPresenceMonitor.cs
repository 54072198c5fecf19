/*
 * Polls the Plug and Play device list to track whether M500, Norvevo and Belmeza scanners are
 * attached over USB. It exposes the latest answer as properties, raises PresenceChanged for each
 * family whose state flips, and reports poll health through Check. StartAsync runs one Poll
 * synchronously, then starts a background loop that calls Poll every interval until StopAsync
 * cancels it. A successful Poll compares and updates the three flags under _stateLock and fires
 * events after releasing the lock. A failed enumeration keeps the old flags and records the error.
 */
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Health;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

public sealed class WmiScannerUsbPresenceMonitor : IScannerUsbPresenceMonitor, IHostedService, IHealthCheck, IDisposable
{
    /// <summary>
    /// Name tokens are matched as case-insensitive substrings of the device name, and any one token
    /// is enough.
    /// </summary>
    private static readonly string[] M500NameTokens = { "E-Seek", "M-500", "M500" };
    private static readonly string[] NorvevoNameTokens = { "MMMReader", "Norvevo", "Gemalto", "CR5400", "AT9000", "QS2000" };
    private static readonly string[] BelmezaNameTokens = { "Belmeza", "SecureScan", "X-Mini", "X-Cube", "X200" };
    private readonly ILogger<WmiScannerUsbPresenceMonitor> _logger;
    private readonly TimeSpan _pollInterval;
    private readonly IPnpDeviceEnumerator _enumerator;
    /// <summary>
    /// Trimmed hex strings that are joined into VID_ and PID_ tokens; an empty vendor id turns the
    /// id check off.
    /// </summary>
    private readonly string _belmezaVendorIdHex;
    private readonly string _belmezaProductIdHex;
    /// <summary>
    /// Poll is public and also runs from the loop, so comparing and updating the flags, along with
    /// _initialSeedApplied, happens under this lock to keep transitions consistent.
    /// </summary>
    private readonly object _stateLock = new();
    private CancellationTokenSource? _stoppingCts;
    private Task? _loopTask;
    /// <summary>
    /// These flags are written only under the lock but read without it by the properties and by
    /// Check, which is why they are volatile.
    /// </summary>
    private volatile bool _isM500Present;
    private volatile bool _isNorvevoPresent;
    private volatile bool _isBelmezaPresent;
    private volatile bool _firstPollCompleted;
    /// <summary>
    /// Read and written only under _stateLock; it makes the first successful Poll log the full
    /// observation once.
    /// </summary>
    private bool _initialSeedApplied;
    /// <summary>
    /// Set by a failed poll and cleared by the next success; while it is set, Check reports
    /// Degraded.
    /// </summary>
    private Exception? _lastPollError;
    private DateTimeOffset? _lastSuccessfulPollUtc;

    public WmiScannerUsbPresenceMonitor(
        IOptions<ScannerOptions> options,
        ILogger<WmiScannerUsbPresenceMonitor> logger)
        : this(options, logger, new WmiPnpDeviceEnumerator())
    {
    }

    /// <summary>
    /// Test-friendly constructor. Production callers use the public
    /// constructor above which wires the real <c>System.Management</c>
    /// enumerator. Tests inject a fake <see cref="IPnpDeviceEnumerator"/>
    /// so they can drive both vendor branches without requiring the real
    /// scanner to be plugged into the test host.
    /// </summary>
    internal WmiScannerUsbPresenceMonitor(
        IOptions<ScannerOptions> options,
        ILogger<WmiScannerUsbPresenceMonitor> logger,
        IPnpDeviceEnumerator enumerator)
    {
        _logger = logger;
        _enumerator = enumerator;
        // Missing options fall back to 10 seconds, and Math.Max raises 0 or -5 to 1 second;
        // PeriodicTimer rejects a zero or negative period.
        var configuredPollSeconds = options?.Value?.UsbPollIntervalSeconds ?? 10;
        _pollInterval = TimeSpan.FromSeconds(Math.Max(1, configuredPollSeconds));
        // A missing value becomes empty, which MatchesBelmeza treats as no configured id.
        _belmezaVendorIdHex = (options?.Value?.BelmezaUsbVendorId ?? string.Empty).Trim();
        _belmezaProductIdHex = (options?.Value?.BelmezaUsbProductId ?? string.Empty).Trim();
    }

    public string Name => "ScannerUsbPresenceMonitor";

    public bool IsM500Present => _isM500Present;

    public bool IsNorvevoPresent => _isNorvevoPresent;

    public bool IsBelmezaPresent => _isBelmezaPresent;

    public event EventHandler<ScannerUsbPresenceChangedEventArgs>? PresenceChanged;

    public HealthCheckResult Check()
    {
        var data = new Dictionary<string, object?>
        {
            ["m500Present"] = _isM500Present,
            ["norvevoPresent"] = _isNorvevoPresent,
            ["belmezaPresent"] = _isBelmezaPresent,
            ["firstPollCompleted"] = _firstPollCompleted
        };
        // The timestamp is added only after at least one successful poll.
        if (_lastSuccessfulPollUtc is { } lastSuccess)
        {
            data["lastSuccessfulPollUtc"] = lastSuccess;
        }

        var error = _lastPollError;
        // A recorded failure is checked first, so it outranks an earlier success, because the
        // flags may now be stale.
        if (error is not null)
        {
            data["lastError"] = error.Message;
            return HealthCheckResult.Degraded(
                "Last WMI poll failed; presence state may be stale",
                data);
        }

        if (!_firstPollCompleted)
        {
            return HealthCheckResult.Degraded(
                "First WMI poll has not completed yet",
                data);
        }

        // The healthy result carries only "OK" and does not include the data dictionary.
        return HealthCheckResult.Healthy("OK");
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The token is linked to the host's token, so cancelling either one stops the loop.
        _stoppingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Synchronous seed so wiring that reads IsNorvevoPresent immediately
        // after StartAsync sees the real answer instead of the default.
        Poll();

        // CancellationToken.None makes sure the loop task always starts; the loop stops only
        // through _stoppingCts.
        _loopTask = Task.Run(() => RunLoopAsync(_stoppingCts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // If StartAsync never ran, there is nothing to stop.
        var cts = _stoppingCts;
        if (cts is null)
        {
            return;
        }

        try
        {
            cts.Cancel();
            if (_loopTask is not null)
            {
                // If cancellationToken fires first, WhenAny returns with the delay cancelled, and
                // StopAsync stops waiting for the loop.
                await Task.WhenAny(_loopTask, Task.Delay(Timeout.Infinite, cancellationToken)).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The enumerator is disposed only if it implements IDisposable.
    /// </summary>
    public void Dispose()
    {
        _stoppingCts?.Dispose();
        (_enumerator as IDisposable)?.Dispose();
    }

    public void Poll()
    {
        // Each family starts as false, so it counts as present only if a matching device turns up
        // in this enumeration.
        var newM500 = false;
        var newNorvevo = false;
        var newBelmeza = false;

        try
        {
            // The three matchers are checked independently, so one device whose name holds tokens
            // for two families marks both.
            foreach (var device in _enumerator.Enumerate())
            {
                if (!newM500 && MatchesM500(device))
                {
                    newM500 = true;
                }

                if (!newNorvevo && MatchesNorvevo(device))
                {
                    newNorvevo = true;
                }

                if (!newBelmeza && MatchesBelmeza(device, _belmezaVendorIdHex, _belmezaProductIdHex))
                {
                    newBelmeza = true;
                }

                // Once all three families are found, the scan stops early.
                if (newM500 && newNorvevo && newBelmeza)
                {
                    break;
                }
            }

            // Successful enumeration — clear any prior failure and stamp the
            // wall-clock so the operator can see staleness.
            _lastPollError = null;
            _lastSuccessfulPollUtc = DateTimeOffset.UtcNow;
            _firstPollCompleted = true;
        }
        catch (Exception ex)
        {
            // Transient WMI flakiness (DCOM blip, WBEM service restart, etc.)
            // must NOT clear the last-known presence (would falsely report
            // "scanner unplugged"). Warn instead.
            _lastPollError = ex;
            _logger.LogWarning(
                ex,
                "WMI scanner presence poll failed; retaining last-known presence (m500={M500}, norvevo={Norvevo}, belmeza={Belmeza})",
                _isM500Present,
                _isNorvevoPresent,
                _isBelmezaPresent);
            // Returning here leaves the flags and _initialSeedApplied as they were, so the initial
            // log waits for the first successful poll.
            return;
        }

        // Collect transitions under lock; fire events outside lock so subscribers
        // can re-enter IsM500Present / IsNorvevoPresent / IsBelmezaPresent
        // without deadlocking.
        List<ScannerUsbPresenceChangedEventArgs>? transitions = null;
        bool emitSeedLog;
        lock (_stateLock)
        {
            // For example, if the first successful poll finds only Norvevo, it logs M500=False,
            // Norvevo=True, Belmeza=False and fires a single transition, Norvevo=true, because the
            // flags start out false.
            emitSeedLog = !_initialSeedApplied;
            if (newM500 != _isM500Present)
            {
                _isM500Present = newM500;
                (transitions ??= new List<ScannerUsbPresenceChangedEventArgs>()).Add(
                    new ScannerUsbPresenceChangedEventArgs
                    {
                        Family = ScannerFamily.M500,
                        IsPresent = newM500
                    });
            }

            if (newNorvevo != _isNorvevoPresent)
            {
                _isNorvevoPresent = newNorvevo;
                (transitions ??= new List<ScannerUsbPresenceChangedEventArgs>()).Add(
                    new ScannerUsbPresenceChangedEventArgs
                    {
                        Family = ScannerFamily.Norvevo,
                        IsPresent = newNorvevo
                    });
            }

            if (newBelmeza != _isBelmezaPresent)
            {
                _isBelmezaPresent = newBelmeza;
                (transitions ??= new List<ScannerUsbPresenceChangedEventArgs>()).Add(
                    new ScannerUsbPresenceChangedEventArgs
                    {
                        Family = ScannerFamily.Belmeza,
                        IsPresent = newBelmeza
                    });
            }

            if (emitSeedLog)
            {
                _initialSeedApplied = true;
            }
        }

        if (emitSeedLog)
        {
            _logger.LogInformation(
                "Scanner USB presence initial observation: M500={M500}, Norvevo={Norvevo}, Belmeza={Belmeza}",
                newM500,
                newNorvevo,
                newBelmeza);
        }

        // No flag changed, so no event is raised.
        if (transitions is null)
        {
            return;
        }

        // Events fire in the order M500, Norvevo, Belmeza.
        foreach (var e in transitions)
        {
            _logger.LogInformation(
                "Scanner USB presence transition: {Family}={IsPresent}",
                e.Family,
                e.IsPresent);
            // If one subscriber throws, later subscribers for that same event are skipped, but the
            // catch lets the remaining transitions still be raised.
            try
            {
                PresenceChanged?.Invoke(this, e);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "PresenceChanged subscriber threw for {Family}={IsPresent}",
                    e.Family,
                    e.IsPresent);
            }
        }
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        try
        {
            // The first tick comes one interval after the loop starts, so the seed Poll in
            // StartAsync covers the start.
            using var timer = new PeriodicTimer(_pollInterval);
            // When ct is cancelled, WaitForNextTickAsync throws OperationCanceledException, which
            // ends the loop without logging.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                Poll();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other exception ends polling, and nothing restarts the loop.
            _logger.LogError(ex, "WMI presence monitor loop terminated unexpectedly");
        }
    }

    internal static bool MatchesM500(PnpDevice device)
    {
        return IsUsbDevice(device) && ContainsAnyToken(device.Name, M500NameTokens);
    }

    internal static bool MatchesNorvevo(PnpDevice device)
    {
        return IsUsbDevice(device) && ContainsAnyToken(device.Name, NorvevoNameTokens);
    }

    /// <summary>
    /// When a vendor id is configured, the device id is tried first. For example, with vendor
    /// "1234" and an empty product id, "USB\VID_1234&amp;PID_0001\..." matches. With product
    /// "0002", the same id falls through to the name tokens.
    /// </summary>
    internal static bool MatchesBelmeza(PnpDevice device, string vendorIdHex, string productIdHex)
    {
        if (!IsUsbDevice(device))
        {
            return false;
        }

        // VID/PID check first when configured — Belmeza name tokens are
        // less reliable (driver column renders as "SecureScan"/"WIA-FB"
        // depending on install).
        var pnpId = device.PnpDeviceId ?? string.Empty;
        // A product id on its own is ignored; it is checked only after the vendor token has
        // matched.
        if (!string.IsNullOrEmpty(vendorIdHex))
        {
            var vidToken = "VID_" + vendorIdHex;
            if (pnpId.IndexOf(vidToken, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (string.IsNullOrEmpty(productIdHex))
                {
                    return true;
                }
                var pidToken = "PID_" + productIdHex;
                if (pnpId.IndexOf(pidToken, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
        }

        // This fallback is reached when no vendor id is set, the vendor id is absent from the
        // device id, or the product id does not match.
        return ContainsAnyToken(device.Name, BelmezaNameTokens);
    }

    /// <summary>
    /// A null or empty id is not USB; otherwise the id must start with USB\, compared
    /// case-insensitively.
    /// </summary>
    private static bool IsUsbDevice(PnpDevice device)
    {
        return !string.IsNullOrEmpty(device.PnpDeviceId)
            && device.PnpDeviceId!.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null or empty name never matches; the first token found returns true.
    /// </summary>
    private static bool ContainsAnyToken(string? haystack, string[] tokens)
    {
        if (string.IsNullOrEmpty(haystack))
        {
            return false;
        }

        foreach (var token in tokens)
        {
            if (haystack.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }
}
