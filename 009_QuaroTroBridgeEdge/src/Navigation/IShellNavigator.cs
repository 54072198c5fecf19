using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Forms;

using Microsoft.Extensions.Logging;

using System.Windows.Forms;

namespace QuaroTro.Bridge.Edge.Navigation;

/// <summary>
/// View-side navigation abstraction. Hides ShellWindow coupling so MVPs can be unit
/// tested without instantiating the WinForms shell. Production binding routes calls to
/// ShellWindow.NavigateTo(target), ShowOverlay, HideOverlay, and RequestExitAsync.
/// </summary>
public interface IShellNavigator
{
    void NavigateTo(NavigationTarget target);

    /// <summary>
    /// Drill-through to the Recent Scans view filtered by <paramref name="searchTerm"/>.
    /// </summary>
    void NavigateToRecentScansWithFilter(string searchTerm);

    void ShowOverlay(UserControl overlay);

    void HideOverlay();

    void RequestExit(string surface);
}

/// <summary>
/// Production <see cref="IShellNavigator"/> that adapts calls onto a live <see cref="ShellWindow"/>
/// instance via thin pass-through methods. The navigator holds nothing but the ShellWindow reference;
/// calls made before the shell is attached are logged and ignored.
/// </summary>
public sealed class ShellWindowNavigator : IShellNavigator
{
    private readonly ILogger<ShellWindowNavigator> _logger;
    private ShellWindow? _shell;

    public ShellWindowNavigator(ILogger<ShellWindowNavigator> logger)
    {
        _logger = logger;
    }

    /// <summary>Attach the live shell.</summary>
    public void Attach(ShellWindow shell)
    {
        ArgumentNullException.ThrowIfNull(shell);
        // A second Attach replaces the previous shell.
        _shell = shell;
    }

    /// <summary>Detach on shutdown so the navigator stops touching the disposed form.</summary>
    public void Detach()
    {
        _shell = null;
    }

    public void NavigateTo(NavigationTarget target)
    {
        // Each method reads _shell once into a local so a concurrent Detach between the null check
        // and the call cannot cause a null dereference.
        var shell = _shell;
        if (shell is not null)
        {
            shell.NavigateTo(target);
        }
        else
        {
            _logger.LogWarning("NavigateTo({Target}) before shell attached — ignored", target);
        }
    }

    public void NavigateToRecentScansWithFilter(string searchTerm)
    {
        var shell = _shell;
        if (shell is not null)
        {
            shell.NavigateToRecentScansWithFilter(searchTerm);
        }
        else
        {
            // Logs only the length of the search term, not its text.
            _logger.LogWarning("NavigateToRecentScansWithFilter(len={Length}) before shell attached — ignored", searchTerm?.Length ?? 0);
        }
    }

    public void ShowOverlay(UserControl overlay)
    {
        // The overlay is null-checked even when no shell is attached.
        ArgumentNullException.ThrowIfNull(overlay);

        var shell = _shell;
        if (shell is not null)
        {
            shell.ShowOverlay(overlay);
        }
        else
        {
            _logger.LogWarning("ShowOverlay({Type}) before shell attached — ignored", overlay.GetType().Name);
        }
    }

    public void HideOverlay()
    {
        // Hiding with no shell attached is silently ignored, unlike the other calls, which log a
        // warning.
        var shell = _shell;
        if (shell is not null)
        {
            shell.HideOverlay();
        }
    }

    public void RequestExit(string surface)
    {
        // A null or empty surface throws before the shell is consulted.
        ArgumentException.ThrowIfNullOrEmpty(surface);

        var shell = _shell;
        if (shell is not null)
        {
            shell.RequestExitAsync(surface);
        }
        else
        {
            _logger.LogWarning("RequestExit({Surface}) before shell attached — ignored", surface);
        }
    }
}
