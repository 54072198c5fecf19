using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Forms;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Owns the dock and the shell for the message loop's lifetime and disposes both with it.
/// </summary>
public sealed class BridgeApplicationContext : ApplicationContext
{
    private readonly ShellWindow _shell;
    private readonly QuickAccessDock _dock;
    private readonly ILogger<BridgeApplicationContext> _logger;
    private readonly IdlePresentationMode _idleMode;

    public BridgeApplicationContext(ShellWindow shell, QuickAccessDock dock, IOptions<UiOptions> uiOptions, ILogger<BridgeApplicationContext> logger)
    {
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _dock = dock ?? throw new ArgumentNullException(nameof(dock));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Missing options fall back to DockOnly.
        _idleMode = uiOptions?.Value.IdleMode ?? IdlePresentationMode.DockOnly;
    }

    /// <summary>
    /// Show the initial idle-launch surface. The host is responsible for deferring this
    /// until boot readiness has been reached — the splash must own the screen
    /// during boot, and the real surface (dock or dashboard) appears only after.
    /// </summary>
    public void ShowInitialSurface()
    {
        // Always show the QuickAccessDock — it hosts the button row and, in DockOnly
        // mode, is the entire user-visible surface.
        try
        {
            // Each surface is shown inside its own try block. A failure in the dock therefore
            // never stops the shell step, and the reverse holds too.
            _dock.Show();
            _logger.LogDebug("QuickAccessDock shown (IdleMode={IdleMode})", _idleMode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to show QuickAccessDock at startup");
        }

        switch (_idleMode)
        {
            case IdlePresentationMode.Dashboard:
                try
                {
                    // The window is shown first and then maximized.
                    _shell.Show();
                    // Open the ShellWindow maximized at startup.
                    _shell.WindowState = System.Windows.Forms.FormWindowState.Maximized;
                    _logger.LogInformation("ShellWindow shown maximized (IdleMode=Dashboard)");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to show ShellWindow in Dashboard mode");
                }
                break;

            default:
                // DockOnly: the dock owns the visible surface; the shell form stays
                // unshown. Its handle is pre-created here on the UI thread without
                // showing it.
                try
                {
                    // Reading Handle forces the window handle to be created on this thread. Invoke
                    // and BeginInvoke on the shell can then be used before it is ever shown.
                    _ = _shell.Handle;
                    _logger.LogInformation("ShellWindow kept hidden (IdleMode=DockOnly); handle pre-created");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to pre-create ShellWindow handle in DockOnly mode");
                }

                // Navigate the hidden shell to Home before it is first shown.
                try
                {
                    // This runs after the handle exists, so the first Show already displays Home.
                    _shell.NavigateTo(Controls.NavigationTarget.Home);
                    _logger.LogDebug("ShellWindow pre-navigated to Home (IdleMode=DockOnly)");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "ShellWindow pre-navigate to Home failed in DockOnly mode");
                }
                break;
        }
    }

    /// <summary>The mode the bridge applied at startup, captured once for callers.</summary>
    public IdlePresentationMode IdleMode => _idleMode;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                // The IsDisposed checks let Dispose run after either form has already closed
                // itself. Each form has its own try block, so one failure never skips the other.
                if (!_dock.IsDisposed)
                {
                    _dock.Dispose();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to dispose QuickAccessDock");
            }

            try
            {
                if (!_shell.IsDisposed)
                {
                    _shell.Dispose();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to dispose ShellWindow");
            }
        }

        // The base class is always called, even when disposing a form threw.
        base.Dispose(disposing);
    }
}
