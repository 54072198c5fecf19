/*
 * Hosted service that turns jam-persistence escalations from the status poller into scanner
 * resets, with at most one reset started here running at a time. StartAsync subscribes to the
 * poller. StopAsync unsubscribes, cancels the shared stopping token that every reset receives,
 * then waits for any running reset. _gate guards _inFlight, so checking for a running reset and
 * starting a new one happen as one step.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Subscribes <see cref="M500StatusPoller.JamPersisted"/> events to a
/// single-shot <see cref="M500Scanner.ResetAsync"/> call.
///
/// <para>
/// Coalescing: if a JamPersisted event arrives while a previous
/// ResetAsync invocation is still awaiting completion, the new
/// event is logged but not re-fired.
/// </para>
/// </summary>
public sealed class M500JamPersistedHandler : IHostedService, IDisposable
{
    private readonly M500StatusPoller _poller;
    private readonly M500Scanner _scanner;
    private readonly ILogger<M500JamPersistedHandler> _logger;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _stopping = new();

    /// <summary>
    /// Kept so StopAsync removes the same delegate instance that StartAsync added.
    /// </summary>
    private EventHandler<M500JamPersistedEventArgs>? _handler;
    /// <summary>
    /// The most recently started reset; read and replaced only under _gate.
    /// </summary>
    private Task? _inFlight;

    public M500JamPersistedHandler(
        M500StatusPoller poller,
        M500Scanner scanner,
        ILogger<M500JamPersistedHandler> logger)
    {
        _poller = poller;
        _scanner = scanner;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _handler = OnJamPersisted;
        _poller.JamPersisted += _handler;
        _logger.LogInformation(
            "M500JamPersistedHandler armed -- ResetAsync will fire on jam-persistence escalation.");
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_handler is not null)
        {
            _poller.JamPersisted -= _handler;
            _handler = null;
        }

        // Cancel any in-flight ResetAsync so the shutdown path doesn't
        // hang on it. A cancellation is not an error.
        await _stopping.CancelAsync().ConfigureAwait(false);

        // Snapshot the task under the lock, then await it outside the lock so OnJamPersisted is
        // never blocked by shutdown.
        Task? inFlight;
        lock (_gate)
        {
            inFlight = _inFlight;
        }

        if (inFlight is not null)
        {
            try
            {
                // The host's token bounds this wait; if it fires first, the wait ends while the
                // reset may still finish on its own.
                await inFlight.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "M500JamPersistedHandler: in-flight ResetAsync faulted during shutdown.");
            }
        }
    }

    private void OnJamPersisted(object? sender, M500JamPersistedEventArgs args)
    {
        // Once shutdown has begun, no new reset is started.
        if (_stopping.IsCancellationRequested)
        {
            return;
        }

        lock (_gate)
        {
            // A completed task, whether it succeeded, faulted or was cancelled, does not block a
            // new reset; it is simply replaced.
            if (_inFlight is not null && !_inFlight.IsCompleted)
            {
                _logger.LogDebug(
                    "M500JamPersistedHandler: jam-persistence escalation arrived while ResetAsync still in flight; coalescing.");
                return;
            }

            _logger.LogWarning(
                "M500JamPersistedHandler: jam persisted for {Polls} polls; invoking ResetAsync.",
                args.ConsecutivePollThreshold);
            // ResetAsync yields before any work, so this call returns at once and the scanner
            // reset never runs while _gate is held.
            _inFlight = ResetAsync(_stopping.Token);
        }
    }

    private async Task ResetAsync(CancellationToken ct)
    {
        await Task.Yield();

        try
        {
            // Yield above drops the event-raise stack before the scanner
            // reset runs, so it does not execute inside the event handler.
            var ok = await _scanner.ResetAsync(ct).ConfigureAwait(false);
            if (ok)
            {
                _logger.LogInformation(
                    "M500JamPersistedHandler: ResetAsync returned Ready.");
            }
            else
            {
                _logger.LogWarning(
                    "M500JamPersistedHandler: ResetAsync returned not-Ready; scan loop will surface the next failure through its own watchdog.");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Both catch blocks swallow, so the stored task completes normally even when the
            // scanner reset fails or is cancelled.
            _logger.LogError(ex, "M500JamPersistedHandler: ResetAsync threw.");
        }
    }

    public void Dispose()
    {
        // Only the token source is released here; unsubscribing from the poller happens in
        // StopAsync.
        _stopping.Dispose();
    }
}
