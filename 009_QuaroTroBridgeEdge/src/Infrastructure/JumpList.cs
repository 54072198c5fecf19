using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>The taskbar jump list of the kiosk (its recent-task entries).</summary>
public interface IJumpListManager
{
    /// <summary>False when the platform has no jump list.</summary>
    bool Refresh();
}

/// <summary>
/// Jump lists need the Windows shell's COM destination list; this build has no binding for it, so
/// the list is left as the shell builds it and Refresh reports false.
/// </summary>
public sealed class WindowsJumpListManager : IJumpListManager
{
    public bool Refresh() => false;
}

/// <summary>Refreshes the jump list once the host has started.</summary>
public sealed class JumpListRefreshService : IHostedService
{
    private readonly IJumpListManager _jumpList;
    private readonly ILogger<JumpListRefreshService> _logger;

    public JumpListRefreshService(IJumpListManager jumpList, ILogger<JumpListRefreshService> logger)
    {
        _jumpList = jumpList;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (!_jumpList.Refresh())
        {
            _logger.LogDebug("Jump list not available on this platform");
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
