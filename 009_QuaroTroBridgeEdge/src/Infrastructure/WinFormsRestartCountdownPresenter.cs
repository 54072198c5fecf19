using QuaroTro.Bridge.Edge.Forms;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>Shows the restart countdown overlay on the shell's UI thread and reports the operator's answer.</summary>
public sealed class WinFormsRestartCountdownPresenter : IRestartCountdownPresenter
{
    private readonly Func<RestartCountdownOverlay> _overlayFactory;
    private readonly Func<ShellWindow> _shellFactory;
    private readonly ILogger<WinFormsRestartCountdownPresenter> _logger;

    public WinFormsRestartCountdownPresenter(
        Func<RestartCountdownOverlay> overlayFactory,
        Func<ShellWindow> shellFactory,
        ILogger<WinFormsRestartCountdownPresenter> logger)
    {
        _overlayFactory = overlayFactory;
        _shellFactory = shellFactory;
        _logger = logger;
    }

    public Task<RestartCountdownResult> PresentAsync(string? prompt, string? secondaryLabel, CancellationToken ct)
    {
        // Continuations run asynchronously, so awaiting code never runs inline inside the
        // overlay's event handlers.
        var tcs = new TaskCompletionSource<RestartCountdownResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!UiThread.TryRun(_shellFactory, _logger, () =>
            {
                var overlay = _overlayFactory().Configure(prompt, secondaryLabel);
                // The first answer wins; TrySetResult ignores later ones, such as FormClosed after
                // RestartNow.
                overlay.RestartNowRequested += (_, _) => tcs.TrySetResult(RestartCountdownResult.RestartNow);
                overlay.DelayRequested += (_, _) => tcs.TrySetResult(RestartCountdownResult.Delay);
                overlay.CountdownElapsed += (_, _) => tcs.TrySetResult(RestartCountdownResult.Elapsed);
                // Closing the overlay any other way counts as Delay.
                overlay.FormClosed += (_, _) => tcs.TrySetResult(RestartCountdownResult.Delay);
                // Cancellation answers Delay and closes the overlay from whichever thread cancels.
                ct.Register(() =>
                {
                    tcs.TrySetResult(RestartCountdownResult.Delay);
                    overlay.CloseFromAnyThread();
                });
                overlay.Show();
            }))
        {
            // The UI thread could not run the overlay, so no answer can come.
            tcs.TrySetResult(RestartCountdownResult.Unavailable);
        }

        return tcs.Task;
    }
}
