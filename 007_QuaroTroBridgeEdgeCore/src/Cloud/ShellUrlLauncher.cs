using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// <see cref="IUrlLauncher"/> that hands the URL to the OS shell via
/// <c>UseShellExecute = true</c> (the same mechanism <see cref="AgeGateOrchestrator"/>
/// already uses for detached age-window launches). Never throws — a failed
/// launch returns <c>false</c> so the orchestrator can still return its URL
/// for manual-open fallback.
/// </summary>
public sealed class ShellUrlLauncher : IUrlLauncher
{
    private readonly ILogger<ShellUrlLauncher> _logger;

    public ShellUrlLauncher(ILogger<ShellUrlLauncher> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns false instead of throwing, so callers can still offer the URL for manual opening.
    /// </summary>
    public bool Launch(string url)
    {
        try
        {
            // UseShellExecute passes the URL to the OS shell, which opens it with the default
            // handler for its scheme.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to shell-execute URL {Url}", url);
            return false;
        }
    }
}
