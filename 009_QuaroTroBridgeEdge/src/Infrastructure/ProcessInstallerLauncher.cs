using System.Diagnostics;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>Starts the installer as its own process.</summary>
public sealed class ProcessInstallerLauncher : IInstallerProcessLauncher
{
    public int Start(string installerPath, string arguments)
    {
        // Disposing releases only this handle; the installer keeps running and only its id is
        // kept.
        using var process = Process.Start(new ProcessStartInfo(installerPath, arguments) { UseShellExecute = false })
            ?? throw new InvalidOperationException("Installer process did not start: " + installerPath);
        return process.Id;
    }
}
