using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Subscribes to <c>Microsoft.Win32.SystemEvents.SessionEnding</c> and
/// fires a callback when Windows is about to terminate the user's session
/// (operator logoff, system shutdown, restart).
///
/// The point is the <i>moment</i>: a scan session that is in-flight at logoff
/// time may be lost, and any cleanup that runs after the process is killed
/// never happens. This monitor is a seam so the signal can be observed
/// independently and the shutdown path can be tested without going through
/// Windows.
///
/// Disposed alongside host DI; the callback handler is unregistered so a
/// late-arriving event after disposal does not invoke user code.
/// </summary>
public sealed class SessionEndingMonitor : IDisposable
{
    private readonly ILogger _logger;
    private readonly Action _onSessionEnding;
    private readonly SessionEndingEventHandler _handler;
    private int _disposed;

    public SessionEndingMonitor(ILogger logger, Action onSessionEnding)
    {
        _logger = logger;
        _onSessionEnding = onSessionEnding;
        // Kept in a field so Dispose unsubscribes the same delegate instance that was added here.
        _handler = OnSessionEnding;
        // SystemEvents events are static, so this subscription keeps the instance reachable until
        // Dispose removes it.
        SystemEvents.SessionEnding += _handler;
        _logger.LogInformation("ST-19: SessionEnding handler registered");
    }

    private void OnSessionEnding(object? sender, SessionEndingEventArgs e)
    {
        _logger.LogWarning("ST-19: Windows session ending (reason={Reason}); triggering graceful shutdown", e.Reason);
        try
        {
            _onSessionEnding();
        }
        catch (Exception ex)
        {
            // The handler runs on the Windows message pump; an exception
            // here must not propagate or it will mask the real shutdown.
            _logger.LogError(ex, "ST-19: session-ending callback threw; swallowing to let the OS finish the session-end gracefully");
        }
    }

    public void Dispose()
    {
        // Only the first Dispose call unsubscribes; repeated or concurrent calls return here.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        try
        {
            SystemEvents.SessionEnding -= _handler;
            _logger.LogDebug("ST-19: SessionEnding handler unregistered");
        }
        catch (Exception ex)
        {
            // Swallowed and logged at Debug level so Dispose never throws during host teardown.
            _logger.LogDebug(ex, "ST-19: failed to unregister SessionEnding handler");
        }
    }
}
