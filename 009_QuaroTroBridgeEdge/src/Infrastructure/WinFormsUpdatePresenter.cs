using QuaroTro.Bridge.Edge.Forms;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Shows the update countdown and progress overlays on the shell's UI thread. When the shell has
/// no window handle yet the countdown reports Unavailable and no progress surface is shown.
/// </summary>
public sealed class WinFormsUpdatePresenter : IUpdatePresenter
{
    private readonly Func<UpdateCountdownOverlay> _countdownFactory;
    private readonly Func<UpdateProgressOverlay> _progressFactory;
    private readonly Func<ShellWindow> _shellFactory;
    private readonly ILogger<WinFormsUpdatePresenter> _logger;

    public WinFormsUpdatePresenter(
        Func<UpdateCountdownOverlay> countdownFactory,
        Func<UpdateProgressOverlay> progressFactory,
        Func<ShellWindow> shellFactory,
        ILogger<WinFormsUpdatePresenter> logger)
    {
        _countdownFactory = countdownFactory;
        _progressFactory = progressFactory;
        _shellFactory = shellFactory;
        _logger = logger;
    }

    public Task<UpdateCountdownResult> PresentCountdownAsync(int seconds, string message, bool showLater, CancellationToken ct)
    {
        // Continuations run off the thread that completes the task, so code awaiting the result
        // never runs inside an overlay event handler on the UI thread.
        var tcs = new TaskCompletionSource<UpdateCountdownResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!UiThread.TryRun(_shellFactory, _logger, () =>
            {
                var overlay = _countdownFactory().Configure(seconds, message, showLater);
                // Only the first TrySetResult counts. The FormClosed that follows a button or
                // elapsed countdown finds the result already set and changes nothing.
                overlay.InstallNowRequested += (_, _) => tcs.TrySetResult(UpdateCountdownResult.InstallNow);
                overlay.CountdownElapsed += (_, _) => tcs.TrySetResult(UpdateCountdownResult.Elapsed);
                overlay.LaterRequested += (_, _) => tcs.TrySetResult(UpdateCountdownResult.Later);
                // Closed any other way: a mandatory update still installs, an optional one waits.
                overlay.FormClosed += (_, _) => tcs.TrySetResult(showLater ? UpdateCountdownResult.Later : UpdateCountdownResult.Elapsed);
                // Cancellation records Later before closing the overlay, so the close that follows
                // cannot turn it into Elapsed.
                ct.Register(() =>
                {
                    tcs.TrySetResult(UpdateCountdownResult.Later);
                    overlay.CloseFromAnyThread();
                });
                overlay.Show();
            }))
        {
            // TryRun returns false when the shell is disposed, has no handle, or the action threw.
            // TrySetResult keeps any result the overlay already set.
            tcs.TrySetResult(UpdateCountdownResult.Unavailable);
        }

        return tcs.Task;
    }

    public Task<IUpdateProgressSurface?> BeginProgressAsync(CancellationToken ct)
    {
        UpdateProgressOverlay? overlay = null;
        // The result of TryRun is not checked. When the shell is unavailable, overlay stays null
        // and the caller gets a null surface.
        UiThread.TryRun(_shellFactory, _logger, () =>
        {
            overlay = _progressFactory();
            overlay.Show();
        });
        return Task.FromResult<IUpdateProgressSurface?>(overlay is null ? null : new Surface(overlay));
    }

    private sealed class Surface : IUpdateProgressSurface
    {
        private readonly UpdateProgressOverlay _overlay;

        public Surface(UpdateProgressOverlay overlay) => _overlay = overlay;

        public void Report(int? percent, string? status) => _overlay.Report(percent, status);

        public ValueTask DisposeAsync()
        {
            _overlay.CloseFromAnyThread();
            return default;
        }
    }
}

/// <summary>Runs an action on the shell's UI thread and waits for it.</summary>
internal static class UiThread
{
    /// <summary>
    /// Returns false without running the action when the shell is disposed or has no handle. Invoke
    /// is synchronous, so a true result means the action has finished. Exceptions are logged and
    /// become false.
    /// </summary>
    public static bool TryRun(Func<ShellWindow> shellFactory, ILogger logger, Action action)
    {
        try
        {
            var shell = shellFactory();
            // Invoke on a control without a handle throws, so this check comes first.
            if (shell.IsDisposed || !shell.IsHandleCreated)
            {
                return false;
            }

            if (shell.InvokeRequired)
            {
                shell.Invoke(action);
            }
            else
            {
                action();
            }

            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "UI surface could not be shown");
            return false;
        }
    }
}
