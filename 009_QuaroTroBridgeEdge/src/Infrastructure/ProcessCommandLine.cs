using System.IO;
using System.Management;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>Reads another process's command line; null when it cannot be read.</summary>
internal static class ProcessCommandLine
{
    public static string? TryGet(int pid)
    {
        try
        {
            // Elsewhere the proc filesystem is read; its arguments are NUL-separated, hence the
            // replace, and Trim drops the trailing separator.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                var path = $"/proc/{pid}/cmdline";
                return File.Exists(path) ? File.ReadAllText(path).Replace('\0', ' ').Trim() : null;
            }

            using var searcher = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {pid}");
            // A process id matches at most one row. A null CommandLine stays null.
            foreach (var process in searcher.Get())
            {
                return process["CommandLine"] as string;
            }

            return null;
        }
        catch (Exception)
        {
            // An exited process, denied access or missing WMI all give null instead of an
            // exception.
            return null;
        }
    }
}
