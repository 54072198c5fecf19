using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Forms;
using QuaroTro.Bridge.Edge.Overlays;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Production <see cref="IShellCloudProfileOpener"/> — wires the Core opener's two
/// callbacks against the live WinForms <see cref="ShellWindow"/>:
/// <para>
/// 1. <b>PIN prompt</b> → a non-modal <see cref="PinOverlay"/> hosted via
///    <see cref="ShellWindow.ShowOverlay"/>. The awaited <see cref="PinOverlay.GetPinAsync"/>
///    result is marshalled back onto the caller's thread (the opener may await off the UI thread).
/// </para>
/// <para>
/// 2. <b>Alert / error</b> → a themed <see cref="AlertOverlay"/>: the shell is shown + raised
///    (the cloud open is a buyer-initiated action, so the shell surfaces — pierces hide-to-tray),
///    the <c>Error</c>-tone alert is hosted via <see cref="ShellWindow.ShowOverlay"/>, and a
///    one-shot <c>DismissRequested</c> subscription restores the hide-to-tray posture when
///    the shell wasn't visible before. If no theme provider / shell is available, or the
///    overlay surface throws, it degrades to a raw <see cref="MessageBox"/> so a failure is
///    never silent.
/// </para>
/// </summary>
public sealed class ShellCloudProfileOpener : IShellCloudProfileOpener
{
    private readonly CloudProfileOpener _opener;
    private readonly Func<ShellWindow> _shellFactory;
    private readonly QuaroTro.Bridge.Edge.Theme.IThemeProvider? _theme;
    private readonly ILogger<ShellCloudProfileOpener> _logger;

    // A second buyer-tap could arrive while a prior PIN prompt or round-trip is still in
    // flight. OpenAsync single-flights it — a duplicate returns a failed result WITHOUT
    // arming a second prompt.
    private Task<PortalOpenResult>? _inFlight;
    // Guards the _inFlight check-and-set across any continuation thread.
    private readonly object _gate = new object();

    public ShellCloudProfileOpener(
        CloudProfileOpener opener,
        Func<ShellWindow> shellFactory,
        ILogger<ShellCloudProfileOpener> logger,
        QuaroTro.Bridge.Edge.Theme.IThemeProvider? theme = null)
    {
        _opener = opener ?? throw new ArgumentNullException(nameof(opener));
        _shellFactory = shellFactory ?? throw new ArgumentNullException(nameof(shellFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _theme = theme;
    }

    private ShellWindow? TryResolveShell()
    {
        try
        {
            return _shellFactory();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cloud profile opener failed to resolve ShellWindow");
            return null;
        }
    }

    public Task<PortalOpenResult> OpenAsync(string? idNumber, string? displayName, CancellationToken ct)
    {
        Task<PortalOpenResult> task;
        lock (_gate)
        {
            // Only a task that is still running blocks a new open. One that has finished but whose
            // clearing continuation hasn't run yet lets the new request through.
            if (_inFlight is { IsCompleted: false })
            {
                _logger.LogInformation("Cloud profile open already in-flight — duplicate request ignored");
                // A duplicate gets a completed Failed result rather than an exception, so the
                // caller handles it like any other failed open and no second PIN prompt appears.
                return Task.FromResult(new PortalOpenResult(PortalOpenOutcome.Failed, null));
            }
            try
            {
                // This runs under the gate, so the opener's synchronous start and the _inFlight
                // assignment below form one step against a concurrent tap.
                task = _opener.OpenAsync(
                    idNumber,
                    displayName,
                    pinPromptAsync: PromptPinAsync,
                    showAlertAsync: ShowAlertAsync,
                    ct: ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Cloud profile opener threw synchronously");
                // A synchronous throw from the opener never leaves _inFlight set, so the next
                // request is not blocked.
                return Task.FromResult(new PortalOpenResult(PortalOpenOutcome.Failed, null));
            }
            _inFlight = task;
            // This clears the guard on every outcome (success, fault or cancel). It takes the same
            // lock, so even a task that completed synchronously is cleared only after the
            // assignment above is released.
            task.ContinueWith(_ =>
            {
                lock (_gate)
                {
                    _inFlight = null;
                }
            }, TaskScheduler.Default);
        }
        return task;
    }

    /// <summary>
    /// Resolves the PIN on whichever thread we're called from, marshalling the overlay
    /// show onto the shell's UI thread (if needed), and bridging the overlay's
    /// <c>GetPinAsync</c> back to a <see cref="PortalPinPromptResult"/>.
    /// <para>
    /// Falls back to a modal prompt form if the theme / shell aren't reachable — same
    /// rationale as <see cref="ShowAlertAsync"/>'s fallback path.
    /// </para>
    /// </summary>
    private Task<PortalPinPromptResult> PromptPinAsync(CancellationToken ct)
    {
        var shell = TryResolveShell();
        // The themed overlay needs a live shell and a theme. Missing either one routes the request
        // to the plain dialog.
        if (shell is null || shell.IsDisposed || _theme is null)
        {
            _logger.LogWarning(
                "Cloud profile PIN overlay unavailable (shellMissing={NoShell}, shellDisposed={Disposed}, themeMissing={NoTheme}) — falling back to MessageBox prompt",
                shell is null, shell?.IsDisposed ?? false, _theme is null);
            // The fallback dialog is modal and runs on the calling thread, so the returned task is
            // already complete.
            return Task.FromResult(PromptPinWithMessageBox(shell));
        }

        // Continuations run asynchronously, so completing the task from the BeginInvoke callback
        // or a pool continuation never runs the opener's awaiting code inline on that thread.
        var tcs = new TaskCompletionSource<PortalPinPromptResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Hosting the overlay requires the WinForms UI thread. The awaiting code (the
        // opener's promptPinAsync call) may be executing on a background continuation —
        // marshal back when needed.
        if (shell.InvokeRequired)
        {
            try
            {
                // BeginInvoke throws when the shell's handle is gone or not yet created. Both
                // cases resolve as a cancelled prompt (null PIN) instead of leaving the task
                // pending forever.
                shell.BeginInvoke(new Action(() => ShowOverlayAndAwaitPin(shell, tcs)));
            }
            catch (ObjectDisposedException)
            {
                tcs.TrySetResult(new PortalPinPromptResult(Pin: null, RememberForSession: false));
            }
            catch (InvalidOperationException)
            {
                tcs.TrySetResult(new PortalPinPromptResult(Pin: null, RememberForSession: false));
            }
        }
        else
        {
            ShowOverlayAndAwaitPin(shell, tcs);
        }

        return tcs.Task;
    }

    /// <summary>
    /// When the shell / theme aren't available at the prompt site, fall back to a
    /// raw unthemed WinForms dialog so the supervisor can still enter their PIN.
    /// Captures the typed text via a modal InputBox-style form (trimmed). The
    /// cancel / close path is <c>null</c>.
    /// </summary>
    private PortalPinPromptResult PromptPinWithMessageBox(ShellWindow? shell)
    {
        try
        {
            using var form = new Form
            {
                Text = "Supervisor PIN",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ClientSize = new System.Drawing.Size(320, 130),
                ShowInTaskbar = false,
            };
            var label = new Label
            {
                Text = "Enter supervisor PIN:",
                Location = new System.Drawing.Point(12, 12),
                AutoSize = true,
            };
            var textBox = new TextBox
            {
                Location = new System.Drawing.Point(12, 38),
                Size = new System.Drawing.Size(296, 24),
                UseSystemPasswordChar = true,
            };
            var ok = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Location = new System.Drawing.Point(144, 86),
                Size = new System.Drawing.Size(80, 28),
            };
            var cancel = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Location = new System.Drawing.Point(228, 86),
                Size = new System.Drawing.Size(80, 28),
            };
            form.Controls.AddRange(new Control[] { label, textBox, ok, cancel });
            form.AcceptButton = ok;
            form.CancelButton = cancel;

            // The dialog is parented to the shell only while the shell is alive. Otherwise it is
            // shown unowned.
            var owner = shell is null || shell.IsDisposed ? null : (IWin32Window)shell;
            DialogResult result = owner is null
                ? form.ShowDialog()
                : form.ShowDialog(owner);

            // Cancel, Esc and closing the window all land here as a null PIN. An empty OK entry
            // instead returns an empty string.
            if (result != DialogResult.OK)
            {
                return new PortalPinPromptResult(Pin: null, RememberForSession: false);
            }

            // Fallback path doesn't surface a Remember toggle.
            return new PortalPinPromptResult(textBox.Text?.Trim(), RememberForSession: false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Fallback MessageBox PIN prompt threw");
            return new PortalPinPromptResult(Pin: null, RememberForSession: false);
        }
    }

    private void ShowOverlayAndAwaitPin(ShellWindow shell, TaskCompletionSource<PortalPinPromptResult> tcs)
    {
        try
        {
            // Surface the shell first so the overlay is visible. Cloud profile opener
            // is a buyer-initiated action, so unconditional surface is correct.
            if (!shell.Visible)
            {
                shell.Show();
            }
            if (shell.WindowState == FormWindowState.Minimized)
            {
                // A minimized shell is restored to Maximized, not to its previous size.
                shell.WindowState = FormWindowState.Maximized;
            }
            shell.Activate();
            shell.BringToFront();

            // The theme is non-null here because PromptPinAsync only reaches this path after
            // checking it.
            var overlay = new PinOverlay(_theme!);
            // Cloud profile opener prompt — label it as such so the buyer / supervisor
            // knows why the PIN is being asked (no silent gate).
            overlay.ConfigureHeader(
                "Cloud Profile",
                "Enter supervisor PIN to open this person's cloud profile.");
            shell.ShowOverlay(overlay);

            // Bridge the overlay's awaitable to our one-shot TCS. overlay.RememberPin is
            // captured BEFORE the HideOverlay tear-down. The continuation runs on the
            // thread pool.
            overlay.GetPinAsync().ContinueWith(t =>
            {
                bool remember;
                try { remember = overlay.RememberPin; }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Cloud profile PIN RememberPin read threw");
                    remember = false;
                }

                try
                {
                    if (!shell.IsDisposed)
                    {
                        shell.HideOverlay();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Cloud profile PIN overlay hide threw");
                }

                // A faulted or cancelled GetPinAsync yields a null PIN, the same as a cancelled
                // prompt.
                string? pin = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
                // TrySetResult is used because the failure paths may already have completed this
                // source. Any second completion is ignored.
                tcs.TrySetResult(new PortalPinPromptResult(pin, remember));
            }, TaskScheduler.Default);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cloud profile PIN prompt threw");
            tcs.TrySetResult(new PortalPinPromptResult(Pin: null, RememberForSession: false));
        }
    }

    /// <summary>
    /// Renders a themed <see cref="AlertOverlay"/> hosted via the shell, with a raw
    /// <see cref="MessageBox"/> kept as the fallback when the shell / theme aren't
    /// reachable (so a failure is never silent). Mirrors <see cref="PromptPinAsync"/>:
    /// UI-thread marshalling + the same ShowOverlay hosting.
    /// </summary>
    private Task ShowAlertAsync(string title, string body)
    {
        var shell = TryResolveShell();
        if (shell is null || shell.IsDisposed || _theme is null)
        {
            // No shell / theme to host on — fall back to a MessageBox so the
            // operator is still told (a failed open is never silent).
            try
            {
                // MessageBox.Show blocks until the operator closes it, so the completed task
                // returned below already follows the acknowledgement.
                MessageBox.Show(body, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "MessageBox cloud profile alert fallback threw");
            }
            return Task.CompletedTask;
        }

        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // Hosting the overlay requires the WinForms UI thread. The caller (the cloud
        // open error path) may be continuing on a background thread — marshal back
        // when needed.
        if (shell.InvokeRequired)
        {
            try
            {
                shell.BeginInvoke(new Action(() => ShowAlertOverlay(shell, title, body, tcs)));
            }
            catch (ObjectDisposedException)
            {
                tcs.TrySetResult();
            }
            catch (InvalidOperationException)
            {
                tcs.TrySetResult();
            }
        }
        else
        {
            ShowAlertOverlay(shell, title, body, tcs);
        }

        return tcs.Task;
    }

    // UI-thread only.
    private void ShowAlertOverlay(ShellWindow shell, string title, string body, TaskCompletionSource tcs)
    {
        // Visibility is captured before Show changes it. RestoreAfterAlert uses this value to
        // decide whether to hide the shell to the tray again.
        var shellWasHidden = !shell.Visible;
        AlertOverlay? alert = null;
        EventHandler? dismissHandler = null;
        try
        {
            // Surface + raise + activate so the themed alert is visible. The cloud open
            // is a buyer-initiated action, so surfacing the shell is correct.
            if (shellWasHidden)
            {
                shell.Show();
            }
            if (shell.WindowState == FormWindowState.Minimized)
            {
                shell.WindowState = FormWindowState.Maximized;
            }
            shell.Activate();
            shell.BringToFront();

            alert = new AlertOverlay(_theme!);

            // One-shot restore: DismissRequested returns the shell to the hide-to-tray
            // posture it had. Detach on the first dismiss; completing the awaited task
            // lets the buyer-open call finish.
            AlertOverlay capturedAlert = alert;
            // The handler is held in a variable so the lambda can unsubscribe itself. A repeated
            // DismissRequested then cannot restore twice.
            dismissHandler = (_, _) =>
            {
                try { capturedAlert.DismissRequested -= dismissHandler; } catch { }
                RestoreAfterAlert(shell, shellWasHidden, tcs);
            };
            // The handler is attached before the alert is shown, so a dismiss raised at any point
            // after showing is handled.
            alert.DismissRequested += dismissHandler;

            alert.ShowAlert(title, body, AlertOverlay.AlertIcon.Error);

            shell.ShowOverlay(alert);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cloud profile alert overlay threw");
            // The handler is detached on failure so a late dismiss cannot hide the shell after the
            // fallback has already restored it.
            if (alert is not null && dismissHandler is not null)
            {
                try { alert.DismissRequested -= dismissHandler; } catch { }
            }
            // The overlay path blew up — fall back to a MessageBox so the operator is
            // still informed, then restore + complete synchronously.
            try
            {
                MessageBox.Show(body, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception inner)
            {
                _logger.LogWarning(inner, "MessageBox cloud profile alert fallback threw");
            }
            // Every path, success or failure, ends in RestoreAfterAlert, so the awaited alert task
            // always completes.
            RestoreAfterAlert(shell, shellWasHidden, tcs);
        }
    }

    // UI-thread only. Restores the hide-to-tray posture (when the shell wasn't visible
    // before) and completes the awaited alert task.
    private void RestoreAfterAlert(ShellWindow shell, bool shellWasHidden, TaskCompletionSource tcs)
    {
        // The shell is re-hidden only if it was hidden before. A shell that was visible but
        // minimized stays maximized after the alert.
        if (shellWasHidden && !shell.IsDisposed)
        {
            try
            {
                ((IShellPresenter)shell).HideToTray();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Cloud profile alert shell hide-to-tray threw");
            }
        }
        // This completes even when hide-to-tray throws, so the opener's await never hangs on a
        // restore failure.
        tcs.TrySetResult();
    }
}
