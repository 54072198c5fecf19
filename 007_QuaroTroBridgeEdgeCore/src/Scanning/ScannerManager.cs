using QuaroTro.Bridge.Edge.Core;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Orchestrates one or more scanner sources and the lifecycle of the scanner loop.
/// The scanner loop is optional for tests.
/// </summary>
public sealed class ScannerManager : IScannerManager
{
    private readonly List<IScanner> _scanners;
    private readonly ScannerLoop _loop;
    private readonly ILogger<ScannerManager> _logger;
    private readonly object _lifecycleLock = new();
    private bool _started;

    /// <summary>
    /// The loop is passed as null, so StartAsync and StopAsync return after their scanner work
    /// without touching any loop events.
    /// </summary>
    public ScannerManager(ILogger<ScannerManager> logger) : this(Array.Empty<IScanner>(), null!, logger) { }

    public ScannerManager(IEnumerable<IScanner> registered, ScannerLoop loop, ILogger<ScannerManager> logger)
    {
        // The sequence is copied, so later Register calls change only this manager's list and not
        // the caller's collection.
        _scanners = registered.ToList();
        _loop = loop;
        _logger = logger;
        foreach (var scanner in _scanners)
            _logger.LogInformation("Scanner registered: {Family}", scanner.Family);
    }

    public IReadOnlyList<IScanner> RegisteredScanners => _scanners.AsReadOnly();

    public IScanner? ActiveScanner { get; private set; }

    public ScannerFamily? ActiveFamily => ActiveScanner?.Family;

    /// <summary>
    /// No duplicate check: registering the same instance twice logs twice and lets StartAsync and
    /// StopAsync visit it twice.
    /// </summary>
    public void Register(IScanner scanner)
    {
        _scanners.Add(scanner);
        _logger.LogInformation("Scanner registered: {Family}", scanner.Family);
    }

    public void SetActive(IScanner scanner)
    {
        // Contains uses the scanner's equality, so an equal but distinct instance still counts as
        // registered.
        if (!_scanners.Contains(scanner))
            throw new InvalidOperationException($"Scanner {scanner.Family} is not registered");

        ActiveScanner = scanner;
        _logger.LogInformation("Active scanner set to {Family}", scanner.Family);
    }

    public event EventHandler<IScanner>? ScanActivityDetected;
    public event EventHandler<IScanner>? ScanAbandoned;

    /// <summary>
    /// Bind the handheld scanners to the shell HWND once per shell lifecycle, then kick off the
    /// scanner loop. The handheld binding is fired before the loop starts so the first event
    /// lands on an already-bound session.
    /// </summary>
    public async Task StartAsync(nint shellHwnd, CancellationToken ct)
    {
        lock (_lifecycleLock)
        {
            // A second start is a no-op, which also keeps the loop handlers below from being
            // subscribed twice.
            if (_started) return;
            _started = true;
        }

        // Handhelds are bound before the loop starts, so a bind failure only removes that scanner
        // and the loop still runs.
        foreach (var handheld in _scanners.OfType<HandheldScanner>())
        {
            try
            {
                await handheld.BindHostAsync(shellHwnd, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Handheld SDK native load failure shouldn't take down the bridge — but log loud.
                _logger.LogError(ex, "Failed to bind handheld scanner to shell HWND — continuing without it");
            }
        }

        // Eagerly initialize the M500 scanners before the loop starts, logging the outcome.
        foreach (var m500 in _scanners.OfType<M500Scanner>())
        {
            try
            {
                var connected = await m500.InitializeAsync(ct).ConfigureAwait(false);
                _logger.LogInformation(
                    "M500 eager init {Status}",
                    connected ? "succeeded (IsConnected=true)" : "did not connect");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "M500 eager init threw — scanner will retry on first scan");
            }
        }

        // Scanners are bound and initialised even without a loop, so a loop-less harness still
        // exercises binding and init.
        if (_loop is null)
        {
            _logger.LogDebug("ScannerManager started without a ScannerLoop (test harness)");
            return;
        }

        // Wire ScanDispatched → SetActive so the manager promotes the loop's currently-listening scanner.
        _loop.ScanDispatched += OnScanDispatched;
        // These forward through handlers that catch subscriber exceptions, so a throwing listener
        // cannot reach the loop.
        _loop.ScanActivityDetected += OnLoopScanActivityDetected;
        _loop.ScanAbandoned += OnLoopScanAbandoned;

        _logger.LogInformation("Starting scanner loop (shell HWND bound)");
        await _loop.StartAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Scanner self-election handler. Treats SetActive's InvalidOperationException as a logged
    /// warning rather than a loop-fatal error so a scanner that wasn't registered with this
    /// manager doesn't break the dispatch loop.
    /// </summary>
    private void OnScanDispatched(IScanner scanner)
    {
        try
        {
            // Promotion happens on the loop's thread, with no lock around ActiveScanner.
            SetActive(scanner);
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning(ex,
                "ScanDispatched: scanner {Family} not registered with manager — ActiveScanner not promoted",
                scanner.Family);
        }
    }

    private void OnLoopScanActivityDetected(IScanner scanner)
    {
        try
        {
            ScanActivityDetected?.Invoke(this, scanner);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ScanActivityDetected subscriber threw for scanner {Family}", scanner.Family);
        }
    }

    private void OnLoopScanAbandoned(IScanner scanner)
    {
        try
        {
            ScanAbandoned?.Invoke(this, scanner);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ScanAbandoned subscriber threw for scanner {Family}", scanner.Family);
        }
    }

    public async Task StopAsync(CancellationToken ct)
    {
        lock (_lifecycleLock)
        {
            // Stop before start, or a second stop, returns at once; a later StartAsync can run
            // again since the flag is cleared.
            if (!_started) return;
            _started = false;
        }
        if (_loop is null) return;

        // Unsubscribe from the loop events before stopping, then cancel each scanner's pending
        // wait so no outstanding wait survives into the next session.
        _loop.ScanDispatched -= OnScanDispatched;
        _loop.ScanActivityDetected -= OnLoopScanActivityDetected;
        _loop.ScanAbandoned -= OnLoopScanAbandoned;
        // Every registered scanner is cancelled, not only the active one.
        foreach (var scanner in _scanners)
        {
            try { scanner.CancelPendingWait(); }
            catch (Exception ex)
            {
                // Scanner state may be torn down — log and move on so a single scanner's failure
                // doesn't block the others.
                _logger.LogWarning(ex, "CancelPendingWait threw for scanner {Family} — continuing stop", scanner.Family);
            }
        }

        _logger.LogInformation("Stopping scanner loop");
        try
        {
            // The token passed here also bounds how long the loop stop may wait.
            await _loop.StopAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The loop's run-task may have faulted. Log + swallow so teardown still completes.
            _logger.LogWarning(ex, "ScannerLoop stop threw — proceeding with scanner teardown");
        }
    }
}
