using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>Relaunches the kiosk from a small helper process that outlives this one.</summary>
public interface IRelayRestarter
{
    bool IsUncleanExitGuardianArmed { get; }

    /// <summary>Relaunch once this process has exited (restart, crash relay).</summary>
    bool LaunchRelay();

    /// <summary>Relaunch after this process exits only if <paramref name="sentinelPath"/> still exists (an unclean exit).</summary>
    bool ArmUncleanExitGuardian(string sentinelPath);

    /// <summary>Relaunch once this process and the update installer have both exited.</summary>
    bool ArmPostUpdateRelaunchWatchdog(string installerPath);
}

/// <summary>
/// Helper processes are a PowerShell command on Windows and /bin/sh elsewhere; each waits for this
/// process id to exit, then starts the kiosk executable again.
/// </summary>
public sealed class ProcessRelayRestarter : IRelayRestarter
{
    private readonly ILogger<ProcessRelayRestarter> _logger;
    private readonly int _pid = Process.GetCurrentProcess().Id;
    private readonly string _exe = Path.Combine(AppContext.BaseDirectory, AppDomain.CurrentDomain.FriendlyName);

    public ProcessRelayRestarter(ILogger<ProcessRelayRestarter> logger) => _logger = logger;

    public bool IsUncleanExitGuardianArmed { get; private set; }

    public bool LaunchRelay() => Start("relay", IsWindows ? "if ($true) " : null);

    public bool ArmUncleanExitGuardian(string sentinelPath)
    {
        IsUncleanExitGuardianArmed = Start("unclean-exit guardian", IsWindows
            ? $"if (Test-Path '{sentinelPath}') "
            : $"[ -f '{sentinelPath}' ] && ");
        return IsUncleanExitGuardianArmed;
    }

    public bool ArmPostUpdateRelaunchWatchdog(string installerPath)
    {
        var name = Path.GetFileNameWithoutExtension(installerPath);
        return Start("post-update watchdog", IsWindows
            ? $"while (Get-Process -Name '{name}' -ErrorAction SilentlyContinue) {{ Start-Sleep 2 }}; if ($true) "
            : $"while pgrep -f '{name}' >/dev/null; do sleep 2; done; ");
    }

    private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    private bool Start(string purpose, string? condition)
    {
        try
        {
            var info = IsWindows
                ? new ProcessStartInfo("powershell.exe",
                    "-NoProfile -WindowStyle Hidden -Command \"Wait-Process -Id " + _pid + " -ErrorAction SilentlyContinue; "
                    + condition + "{ Start-Process '" + _exe + "' }\"")
                : new ProcessStartInfo("/bin/sh",
                    "-c \"while kill -0 " + _pid + " 2>/dev/null; do sleep 1; done; "
                    + condition + "mono '" + _exe + "'\"");
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            using var process = Process.Start(info);
            _logger.LogInformation("Started {Purpose} (pid {Pid})", purpose, process?.Id);
            return process is not null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not start the {Purpose}", purpose);
            return false;
        }
    }
}
