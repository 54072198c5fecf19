using System.Diagnostics;
using Serilog;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Detects whether another QuaroTro.Bridge.Edge kiosk is live before named-mutex
/// ownership decides whether a launch is "first". This is best-effort defense in depth.
/// It enumerates processes with the same name and ignores any live sibling that runs
/// the kiosk binary in a short-lived non-kiosk mode.
/// </summary>
public static class SiblingKioskDetector
{
    /// <summary>
    /// Image name of the kiosk executable (file name without the ".exe"
    /// extension), as returned by <see cref="Process.ProcessName"/>.
    /// </summary>
    public const string KioskProcessName = "QuaroTro.Bridge.Edge";

    /// <summary>
    /// Production version. Returns true when at least one kiosk-image process
    /// other than this one is running. Never throws. On any enumeration failure
    /// it logs a warning and returns false.
    /// </summary>
    public static bool IsAnotherKioskRunning() =>
        IsAnotherKioskRunning(Environment.ProcessId, EnumerateKioskProcesses);

    /// <summary>
    /// Test seam. <paramref name="enumerate"/> supplies the (pid, command line)
    /// snapshot. It may throw, which takes the documented fail-open path.
    /// </summary>
    internal static bool IsAnotherKioskRunning(int selfProcessId, Func<IReadOnlyList<KioskProcessInfo>> enumerate)
    {
        // Fail-open: an enumeration failure counts as no sibling, so the mutex check that follows
        // still arbitrates and a kiosk is never kept from starting by a probe error.
        IReadOnlyList<KioskProcessInfo> processes;
        try
        {
            processes = enumerate();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SiblingKioskDetector: process enumeration failed — treating as no sibling");
            return false;
        }

        foreach (var process in processes)
        {
            // The first qualifying process ends the scan. A launch running in the telemetry-export
            // mode never counts as a kiosk, so a short export run cannot turn a real kiosk launch
            // into a second instance.
            if (process.Pid != selfProcessId && !IsNonKioskMode(process))
            {
                Log.Information(
                    "SiblingKioskDetector: live sibling kiosk detected (pid={SiblingPid}) — current launch is a second instance",
                    process.Pid);
                return true;
            }
        }

        return false;
    }

    private static bool IsNonKioskMode(KioskProcessInfo process)
    {
        // A null command line (it could not be read) does not count as non-kiosk mode, so an
        // unreadable sibling still counts as a live kiosk. The flag match is ordinal and
        // case-sensitive.
        return process.CommandLine is not null &&
               process.CommandLine.Contains("--export-portrait-telemetry", StringComparison.Ordinal);
    }

    private static IReadOnlyList<KioskProcessInfo> EnumerateKioskProcesses()
    {
        // Each Process holds an OS handle. The snapshot copies only pid and command line, so every
        // Process can be disposed before the list is returned.
        Process[] processes = Process.GetProcessesByName(KioskProcessName);
        try
        {
            var snapshot = new List<KioskProcessInfo>(processes.Length);
            foreach (Process process in processes)
            {
                int pid = process.Id;
                snapshot.Add(new KioskProcessInfo(pid, ProcessCommandLine.TryGet(pid)));
            }
            return snapshot;
        }
        finally
        {
            // Runs even if building the snapshot throws, so no process handle outlives this call.
            foreach (Process process in processes)
            {
                process.Dispose();
            }
        }
    }

    internal readonly record struct KioskProcessInfo(int Pid, string? CommandLine);
}
