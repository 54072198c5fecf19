using QuaroTro.Bridge.Edge.Core.Cloud;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Hosted service that wires <see cref="ActivationGraceWatchdog.GraceExpired"/> to
/// <see cref="ITrayMenuActions.ShutdownApplication"/>. Without this, the watchdog event fires into
/// the void and the grace window is a no-op.
/// </summary>
/// <remarks>
/// The tray-actions dependency is resolved lazily through a factory because <see cref="ITrayMenuActions"/> is a
/// UI-constructed singleton — pulling it in eagerly here would block host startup waiting on the
/// WinForms thread.
/// </remarks>
public sealed class ActivationGraceExitMonitor : IHostedService
{
    private readonly ActivationGraceWatchdog _watchdog;
    private readonly Func<ITrayMenuActions> _actionsFactory;
    private readonly ILogger<ActivationGraceExitMonitor> _logger;

    public ActivationGraceExitMonitor(
        ActivationGraceWatchdog watchdog,
        Func<ITrayMenuActions> actionsFactory,
        ILogger<ActivationGraceExitMonitor> logger)
    {
        _watchdog = watchdog;
        // The factory is stored but only invoked when grace expires, by which time the UI-built
        // actions exist.
        _actionsFactory = actionsFactory;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Subscription happens at host start; an expiry raised before then is not observed here.
        _watchdog.GraceExpired += OnGraceExpired;
        _logger.LogInformation("ActivationGraceExitMonitor attached to ActivationGraceWatchdog");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Unsubscribing on stop keeps a late expiry from triggering shutdown after the host has
        // stopped.
        _watchdog.GraceExpired -= OnGraceExpired;
        return Task.CompletedTask;
    }

    private void OnGraceExpired(object? sender, ActivationGraceExpiredEventArgs e)
    {
        _logger.LogCritical(
            "ActivationGraceExitMonitor: activation grace expired after {Days:F1} days (last valid {LastValid:O}) -- initiating shutdown",
            e.AgeAtExpiry.TotalDays, e.LastSuccessfulValidationUtc);

        try
        {
            // Exceptions are caught so a shutdown failure is logged instead of propagating into
            // the watchdog's event raise.
            _actionsFactory().ShutdownApplication();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "ActivationGraceExitMonitor failed to initiate shutdown -- watchdog remains fired");
        }
    }
}
