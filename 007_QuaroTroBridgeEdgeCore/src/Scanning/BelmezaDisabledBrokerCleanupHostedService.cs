using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Startup hygiene for the broker-free topology: suppresses the <c>LdSetup</c> broker autostart
/// and terminates any Belmeza broker processes already running on the machine. It performs no
/// broker construction or warm-up.
/// </summary>
public sealed class BelmezaDisabledBrokerCleanupHostedService : IHostedService
{
    private readonly ILogger<BelmezaDisabledBrokerCleanupHostedService> _logger;

    public BelmezaDisabledBrokerCleanupHostedService(
        ILogger<BelmezaDisabledBrokerCleanupHostedService> logger)
    {
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Autostart is suppressed before the kill, so terminated brokers are not launched again by
        // that mechanism.
        BelmezaProcessGuard.SuppressLdSetupBrokerAutostart(_logger);
        BelmezaProcessGuard.TerminateAllBrokersOnMachine(_logger);
        // The work runs synchronously inside StartAsync, so host startup waits until the cleanup
        // has finished.
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
