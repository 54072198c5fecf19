using QuaroTro.Bridge.Edge.Core.Scanning;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// At start, keeps the Belmeza vendor's setup broker from autostarting and ends any running
/// broker, which would otherwise hold the scanner (Windows only).
/// </summary>
public sealed class BelmezaBrokerPurgeHostedService : IHostedService
{
    private readonly ILogger<BelmezaBrokerPurgeHostedService> _logger;

    public BelmezaBrokerPurgeHostedService(ILogger<BelmezaBrokerPurgeHostedService> logger) => _logger = logger;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            BelmezaBrokerPurge.SuppressLdSetupBrokerAutostart(_logger);
            BelmezaBrokerPurge.TerminateAllBrokersOnMachine(_logger);
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
