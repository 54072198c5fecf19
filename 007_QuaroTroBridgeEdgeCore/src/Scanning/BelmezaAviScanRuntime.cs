namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Thin public adapter over the AviScan runtime resolver.
/// </summary>
public static class BelmezaAviScanRuntime
{
    /// <summary>True when an AviScan runtime (from directory or discovered) is installed.</summary>
    public static bool IsInstalled(string? configuredAviScanDirectory)
    {
        // Delegates to the in-process engine's resolver, so this works without starting a worker.
        return DefaultAviScanCaptureEngine.IsRuntimeInstalled(configuredAviScanDirectory);
    }

    /// <summary>Resolved runtime directory, or null when none is found.</summary>
    public static string? ResolveDirectory(string? configuredAviScanDirectory)
    {
        // Returns null when neither the configured directory nor discovery finds a runtime.
        return DefaultAviScanCaptureEngine.ResolveRuntimeDirectory(configuredAviScanDirectory);
    }
}
