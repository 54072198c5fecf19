/*
 * Plays a sound cue for each DocumentCaptured event raised between StartAsync and StopAsync.
 * StartAsync subscribes a stored handler, and StopAsync removes that same handler.
 */
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

public sealed class CaptureCueHostedService : IHostedService
{
    private readonly PipelineEvents _events;
    private readonly ISoundCueService _sound;
    private readonly ILogger<CaptureCueHostedService> _logger;

    /// <summary>
    /// Keeps the exact delegate that was subscribed so StopAsync can unsubscribe it. Null means
    /// nothing is currently subscribed.
    /// </summary>
    private EventHandler<DocumentCapturedEventArgs>? _handler;

    public CaptureCueHostedService(PipelineEvents events, ISoundCueService sound, ILogger<CaptureCueHostedService> logger)
    {
        _events = events;
        _sound = sound;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _handler = OnDocumentCaptured;
        _events.DocumentCaptured += _handler;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // When nothing is subscribed, StopAsync does nothing.
        if (_handler is not null)
        {
            _events.DocumentCaptured -= _handler;
            _handler = null;
        }

        return Task.CompletedTask;
    }

    private void OnDocumentCaptured(object? sender, DocumentCapturedEventArgs e)
    {
        // A failing cue is logged with the document family and not rethrown, so the exception does
        // not propagate to the code that raised the event.
        try
        {
            _sound.PlayCaptureCue();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Capture cue failed for {Family}", e.Family);
        }
    }
}
