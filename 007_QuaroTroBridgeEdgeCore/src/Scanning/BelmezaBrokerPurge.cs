using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Keeps the Belmeza <c>LdSetupBroker</c> helper out of the way of the in-process AviScan engine:
/// its Windows Run-key autostart is removed and any running broker is killed. Both steps log and
/// carry on when they cannot act; on a machine without the registry there is nothing to suppress.
/// </summary>
public static class BelmezaBrokerPurge
{
    internal const string BrokerProcessName = "LdSetupBroker";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void SuppressLdSetupBrokerAutostart(ILogger logger)
    {
        if (!OperatingSystem.IsWindows())
            return;

        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var run = hive.OpenSubKey(RunKeyPath, writable: true);
                if (run is null)
                    continue;
                foreach (var name in run.GetValueNames())
                {
                    var command = run.GetValue(name) as string ?? string.Empty;
                    if (name.IndexOf(BrokerProcessName, StringComparison.OrdinalIgnoreCase) < 0
                        && command.IndexOf(BrokerProcessName, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    run.DeleteValue(name, throwOnMissingValue: false);
                    logger.LogInformation("Removed {Broker} autostart entry {Name} from {Hive}", BrokerProcessName, name, hive.Name);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                logger.LogWarning(ex, "Could not suppress {Broker} autostart in {Hive}", BrokerProcessName, hive.Name);
            }
        }
    }

    public static void TerminateAllBrokersOnMachine(ILogger logger)
    {
        foreach (var process in Process.GetProcessesByName(BrokerProcessName))
        {
            using (process)
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(2000);
                    logger.LogInformation("Terminated {Broker} (pid {Pid})", BrokerProcessName, process.Id);
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    logger.LogWarning(ex, "Could not terminate {Broker} (pid {Pid})", BrokerProcessName, process.Id);
                }
            }
        }
    }
}

/// <summary>The broker clean-up under the name the start-up hygiene service uses.</summary>
public static class BelmezaProcessGuard
{
    public static void SuppressLdSetupBrokerAutostart(ILogger logger) => BelmezaBrokerPurge.SuppressLdSetupBrokerAutostart(logger);

    public static void TerminateAllBrokersOnMachine(ILogger logger) => BelmezaBrokerPurge.TerminateAllBrokersOnMachine(logger);
}
