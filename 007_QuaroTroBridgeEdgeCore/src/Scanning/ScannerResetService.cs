/*
 * Resets every registered scanner for a force-stop request and collects one result per scanner.
 * ResetAllAsync holds a one-permit semaphore so only one reset round runs at a time, starts
 * ResetOneAsync for each scanner at once, and waits for all of them before returning the entries
 * with the elapsed time. ResetOneAsync races each scanner's ResetAsync against the configured
 * timeout. A scanner that overruns is reported TimedOut, its task is left running, and
 * ObserveAbandonedResetTask logs any fault it raises later.
 */
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Bounded force-stop &amp; reset service. Resets every registered scanner in parallel, each
/// bounded by the configured reset timeout; concurrent reset requests are serialized.
/// </summary>
public sealed class ScannerResetService : IScannerResetService, IDisposable
{
    private readonly IReadOnlyList<IScanner> _scanners;
    private readonly ILogger<ScannerResetService> _logger;
    private readonly int _resetTimeoutMs;
    /// <summary>
    /// One permit, so a second ResetAllAsync call waits until the first round's finally block
    /// releases it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// 0 until Dispose runs, then 1; Interlocked.Exchange makes any later Dispose call return
    /// without disposing the semaphore again.
    /// </summary>
    private int _disposed;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _gate.Dispose();
    }

    public ScannerResetService(
        IEnumerable<IScanner> scanners,
        ILogger<ScannerResetService> logger,
        IOptions<ScannerOptions>? scannerOptions = null)
    {
        ArgumentNullException.ThrowIfNull(scanners);
        ArgumentNullException.ThrowIfNull(logger);
        _scanners = scanners.ToList();
        _logger = logger;
        // Falls back to 15000 ms only when no options are supplied; a configured zero or negative
        // value turns the timeout off (see ResetOneAsync).
        _resetTimeoutMs = scannerOptions?.Value.ResetTimeoutMs ?? 15_000;
    }

    public async Task<ScannerResetOutcome> ResetAllAsync(CancellationToken ct)
    {
        // Cancellation while waiting throws here, before the try, so Release is not called for a
        // permit that was never taken.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            _logger.LogInformation(
                "NEW-UI-03: Force Stop & Reset invoked for {Count} registered scanner(s) (timeout {TimeoutMs}ms)",
                _scanners.Count, _resetTimeoutMs);

            // ToArray starts every reset at once, so the round takes about as long as the slowest
            // scanner; WhenAll returns the entries in scanner order. ResetOneAsync catches its own
            // exceptions, so this await does not fault.
            var tasks = _scanners.Select(s => ResetOneAsync(s, ct)).ToArray();
            var entries = await Task.WhenAll(tasks).ConfigureAwait(false);
            return new ScannerResetOutcome(entries, sw.Elapsed);
        }
        finally
        {
            sw.Stop();
            _gate.Release();
        }
    }

    private async Task<ScannerResetEntry> ResetOneAsync(IScanner scanner, CancellationToken ct)
    {
        Task<bool>? resetTask = null;
        try
        {
            // A non-positive timeout awaits the reset with no time bound.
            if (_resetTimeoutMs <= 0)
            {
                var ok = await scanner.ResetAsync(ct).ConfigureAwait(false);
                return ToEntry(scanner, ok);
            }

            resetTask  = scanner.ResetAsync(ct);
            var timeoutTask = Task.Delay(_resetTimeoutMs, ct);
            // WhenAny does not throw even if the reset task faulted; awaiting resetTask below
            // raises that exception into the catch blocks.
            var completed = await Task.WhenAny(resetTask, timeoutTask).ConfigureAwait(false);
            if (completed == resetTask)
            {
                var ok = await resetTask.ConfigureAwait(false);
                return ToEntry(scanner, ok);
            }
            _logger.LogWarning(
                "NEW-UI-03: scanner {Family} ResetAsync exceeded {TimeoutMs}ms; treating as TimedOut",
                scanner.Family, _resetTimeoutMs);

            // With the default 15000 ms, a reset that needs 20 s is reported TimedOut after about
            // 15 s, and its later result is discarded.
            ObserveAbandonedResetTask(scanner, resetTask);
            return new ScannerResetEntry(scanner.Family, ScannerResetStatus.TimedOut,
                $"Reset exceeded {_resetTimeoutMs}ms; background task left to drain.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // resetTask is still null when cancellation came from the unbounded path or from the
            // ResetAsync call itself.
            if (resetTask is not null)
                ObserveAbandonedResetTask(scanner, resetTask);
            return new ScannerResetEntry(scanner.Family, ScannerResetStatus.Faulted,
                "Cancelled before scanner reset completed.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NEW-UI-03: scanner {Family} ResetAsync threw past contract", scanner.Family);
            // GetBaseException unwraps any AggregateException so the entry carries the innermost
            // message.
            return new ScannerResetEntry(scanner.Family, ScannerResetStatus.Faulted, ex.GetBaseException().Message);
        }
    }

    private ScannerResetEntry ToEntry(IScanner scanner, bool resetSucceeded)
    {
        if (resetSucceeded)
        {
            _logger.LogInformation("NEW-UI-03: scanner {Family} reset succeeded", scanner.Family);
            return new ScannerResetEntry(scanner.Family, ScannerResetStatus.Succeeded, "Scanner reset completed successfully.");
        }
        else
        {
            // A false return becomes Failed, which is kept separate from TimedOut and Faulted.
            _logger.LogInformation("NEW-UI-03: scanner {Family} ResetAsync returned false (no-op or failed)", scanner.Family);
            return new ScannerResetEntry(scanner.Family, ScannerResetStatus.Failed,
                "ResetAsync returned false (either unsupported or a reset attempt failed).");
        }
    }

    private void ObserveAbandonedResetTask(IScanner scanner, Task<bool> resetTask) =>
        resetTask.ContinueWith(t =>
        {
            // Only faults are logged; reading t.Exception also marks the exception as observed.
            if (t.IsFaulted && t.Exception != null)
                _logger.LogWarning(
                    t.Exception.GetBaseException(),
                    "NEW-UI-03: background ResetAsync for scanner {Family} completed with fault after force-stop timeout",
                    scanner.Family);
        }, TaskScheduler.Default);
}
