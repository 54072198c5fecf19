/*
 * Ties the SDK thread's lifetime to the generic host. StartAsync starts the thread synchronously,
 * and StopAsync passes the host's cancellation token to the thread's own asynchronous stop.
 */
using QuaroTro.Bridge.Edge.Core.Scanning;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Starts and stops the Norvevo SDK STA thread through the DI-owned host lifecycle.
/// </summary>
public sealed class NorvevoSdkThreadHostedService : IHostedService
{
    private readonly INorvevoSdkThread _sdkThread;
    private readonly ILogger<NorvevoSdkThreadHostedService> _logger;

    public NorvevoSdkThreadHostedService(
        INorvevoSdkThread sdkThread,
        ILogger<NorvevoSdkThreadHostedService> logger)
    {
        _sdkThread = sdkThread;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            _sdkThread.Start();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Norvevo SDK STA dispatcher failed to start during host startup");
            // The failure is logged first so its cause is recorded, then rethrown so that host
            // startup sees it instead of running without the SDK thread.
            throw;
        }

        // Start is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => _sdkThread.StopAsync(cancellationToken);
}
