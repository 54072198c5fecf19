using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// After an update, the new build must run through the post-update health window; once it has,
/// the pending record is cleared so a later crash spiral no longer rolls it back.
/// </summary>
public sealed class PostUpdateHealthService : BackgroundService
{
    private readonly IPostUpdateGuard _guard;
    private readonly IUpdateEventTelemetry _telemetry;
    private readonly UpdateOptions _options;
    private readonly ILogger<PostUpdateHealthService> _logger;

    public PostUpdateHealthService(
        IPostUpdateGuard guard,
        IUpdateEventTelemetry telemetry,
        IOptions<UpdateOptions> options,
        ILogger<PostUpdateHealthService> logger)
    {
        _guard = guard;
        _telemetry = telemetry;
        _options = options.Value;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var current = AutoUpdateService.GetCurrentVersion();
        var pending = _guard.GetPendingIfInWindow(current, DateTime.UtcNow, _options.PostUpdateHealthWindow);
        if (pending is null)
        {
            return;
        }

        await Task.Delay(_options.PostUpdateHealthWindow, stoppingToken).ConfigureAwait(false);
        _guard.ClearPending();
        _logger.LogInformation("Update to v{Version} ran through its health window; marked healthy", pending.ToVersion);
        await _telemetry.EmitAsync("healthy", pending.ToVersion, "post_update_window", stoppingToken).ConfigureAwait(false);
    }
}
