using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>Writes update lifecycle events to the diagnostics log, where support reads them.</summary>
public sealed class UpdateEventTelemetry : IUpdateEventTelemetry
{
    private readonly ILogger<UpdateEventTelemetry> _logger;

    public UpdateEventTelemetry(ILogger<UpdateEventTelemetry> logger) => _logger = logger;

    public Task EmitAsync(string eventName, string toVersion, string detail, CancellationToken ct = default)
    {
        _logger.LogInformation(
            "update_event {Event} from={From} to={To} detail={Detail}",
            eventName, QuaroTro.Bridge.Edge.Core.Cloud.AutoUpdateService.GetCurrentVersion(), toVersion, detail);
        // Logging is synchronous, so the returned task is already complete.
        return Task.CompletedTask;
    }
}
