using QuaroTro.Bridge.Edge.Forms;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Watches the UI thread: a ping posted to the shell every few seconds must run within the freeze
/// limit; when it does not, the kiosk is relaunched from a relay and this process exits.
/// </summary>
public sealed class FreezeRestartMonitor : BackgroundService
{
    /// <summary>
    /// A 90 s limit at 5 s pings allows about 18 unanswered pings before a relaunch.
    /// </summary>
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan FreezeLimit = TimeSpan.FromSeconds(90);

    private readonly Func<ShellWindow> _shellFactory;
    private readonly IRelayRestarter _relay;
    private readonly ILogger<FreezeRestartMonitor> _logger;

    public FreezeRestartMonitor(Func<ShellWindow> shellFactory, IRelayRestarter relay, ILogger<FreezeRestartMonitor> logger)
    {
        _shellFactory = shellFactory;
        _relay = relay;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Time of the last ping the UI thread ran. The posted action writes it on the UI thread
        // and this loop reads it.
        var lastAnswer = DateTime.UtcNow;
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(PingInterval, stoppingToken).ConfigureAwait(false);
            ShellWindow shell;
            try
            {
                shell = _shellFactory();
            }
            catch (Exception)
            {
                // A shell that cannot be resolved skips this round without resetting the clock.
                continue;
            }

            // With no window to ping, the clock is reset, so a window created late or being torn
            // down is not taken for a freeze.
            if (shell.IsDisposed || !shell.IsHandleCreated)
            {
                lastAnswer = DateTime.UtcNow;
                continue;
            }

            try
            {
                // BeginInvoke only queues the ping. The check below sees pings from earlier
                // rounds, so a hung thread shows as lastAnswer falling behind.
                shell.BeginInvoke(new Action(() => lastAnswer = DateTime.UtcNow));
            }
            catch (Exception)
            {
                continue;
            }

            if (DateTime.UtcNow - lastAnswer > FreezeLimit)
            {
                _logger.LogError("UI thread unresponsive for {Seconds}s — relaunching", FreezeLimit.TotalSeconds);
                // The process exits with code 3 only if the relay launched. Otherwise the clock
                // restarts, and another 90 s must pass before the next try.
                if (_relay.LaunchRelay())
                {
                    Environment.Exit(3);
                }

                lastAnswer = DateTime.UtcNow;
            }
        }
    }
}
