using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Views;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Drives the shell-required launch model.
/// When a scan / OCR / remote-device pipeline event fires, call
/// <see cref="IShellPresenter.ShowMaximized"/> so the operator sees the gate UI.
/// When the shell returns to <see cref="IdleView"/>, call
/// <see cref="IShellPresenter.HideToTray"/> so the process persists but the UI
/// is out of the way.
///
/// Config gate: <see cref="UiOptions.IdleMode"/> must be <c>DockOnly</c> for
/// either transition to fire. Other idle modes are a no-op here.
///
/// Design tradeoff: we subscribe to the pipeline events directly instead of
/// hooking every place that shows the shell, which would make every caller
/// auto-show and be too noisy. The pipeline events are the canonical
/// "operator should see something" signals, so this service forwards exactly
/// those and nothing else.
/// </summary>
public sealed class ShellAutoActivator : IHostedService
{
    private readonly IShellPresenter _shell;
    private readonly PipelineEvents _events;
    private readonly IOptionsMonitor<UiOptions> _uiOptions;
    private readonly ILogger<ShellAutoActivator> _logger;

    public ShellAutoActivator(
        IShellPresenter shell,
        PipelineEvents events,
        IOptionsMonitor<UiOptions> uiOptions,
        ILogger<ShellAutoActivator> logger)
    {
        // Fails at construction rather than on the first pipeline event.
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _events = events ?? throw new ArgumentNullException(nameof(events));
        _uiOptions = uiOptions ?? throw new ArgumentNullException(nameof(uiOptions));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Every handler added here is removed in StopAsync, so the two lists must stay in step.
        _events.SessionStarted += OnSessionStarted;
        _events.SessionCompleted += OnSessionCompleted;
        _events.SessionFailed += OnSessionFailed;
        _events.RemoteScanPresented += OnRemoteScanPresented;
        _events.OcrReviewRequested += OnOcrReviewRequested;
        _shell.ViewChanged += OnViewChanged;

        // This logs a snapshot only. IdleMode is re-read through CurrentValue on each event, so a
        // configuration change applies without a restart.
        _logger.LogInformation(
            "ShellAutoActivator started (current IdleMode={IdleMode})",
            _uiOptions.CurrentValue.IdleMode);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Unsubscribing keeps pipeline events raised after host stop from reaching a shell that is
        // being torn down.
        _events.SessionStarted -= OnSessionStarted;
        _events.SessionCompleted -= OnSessionCompleted;
        _events.SessionFailed -= OnSessionFailed;
        _events.RemoteScanPresented -= OnRemoteScanPresented;
        _events.OcrReviewRequested -= OnOcrReviewRequested;
        _shell.ViewChanged -= OnViewChanged;

        return Task.CompletedTask;
    }

    // ------------------------------------------------------------------
    // show-triggers
    // ------------------------------------------------------------------

    private void OnSessionStarted(object? sender, ScanSession session) => RequestShellShow("SessionStarted");

    /// <summary>
    /// Completion and failure also show the shell, so the operator sees the outcome even if the UI
    /// was hidden mid-session.
    /// </summary>
    private void OnSessionCompleted(object? sender, ScanSession session) => RequestShellShow("SessionCompleted");

    private void OnSessionFailed(object? sender, ScanSession session) => RequestShellShow("SessionFailed");

    private void OnRemoteScanPresented(object? sender, ScanSession session) => RequestShellShow("RemoteScanPresented");

    private void OnOcrReviewRequested(object? sender, OcrReviewRequest request) => RequestShellShow("OcrReviewRequested");

    private void RequestShellShow(string trigger)
    {
        if (_uiOptions.CurrentValue.IdleMode != IdlePresentationMode.DockOnly)
        {
            return;
        }

        // Shell state can still change after this check; the catch below covers a shell torn down
        // in between.
        if (_shell.IsDisposed)
        {
            // Host is shutting down — the shell may have already been torn down.
            return;
        }

        try
        {
            // Event handlers run inside the publisher's invocation, so an exception here would
            // surface in the pipeline code raising the event; it is logged instead.
            _shell.ShowMaximized();
            _logger.LogInformation("Shell auto-show requested by {Trigger} (DockOnly)", trigger);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ShellAutoActivator failed to show shell ({Trigger})", trigger);
        }
    }

    // ------------------------------------------------------------------
    // hide-trigger
    // ------------------------------------------------------------------

    private void OnViewChanged(object? sender, UserControl view)
    {
        // Checked on every view change, so switching IdleMode away from DockOnly stops auto-hide
        // immediately.
        if (_uiOptions.CurrentValue.IdleMode != IdlePresentationMode.DockOnly)
        {
            return;
        }

        // Only treat a transition back to IdleView as an auto-hide trigger. Any
        // other view is an in-session state the operator should see.
        if (view is not IdleView)
        {
            return;
        }

        // Shell is already hidden or gone. Nothing to do.
        if (_shell.IsDisposed || !_shell.IsVisible)
        {
            return;
        }

        // Don't surprise the operator while an overlay modal is up; hiding
        // the host under it risks parenting the overlay to a phantom window.
        if (_shell.IsOverlayVisible)
        {
            _logger.LogDebug("Shell auto-hide suppressed on IdleView — operator overlay active");
            return;
        }

        try
        {
            // Caught for the same reason as in RequestShellShow: ViewChanged is raised by the
            // shell, and an exception would return to it.
            _shell.HideToTray();
            _logger.LogInformation("Shell auto-hide requested on return to IdleView (DockOnly)");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ShellAutoActivator failed to hide shell on view change");
        }
    }
}
