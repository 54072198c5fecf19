/*
 * Reads the free space available to the current user on the root drive of the configured path and
 * grades it: under 200 MB is Unhealthy, under 1 GB is Degraded, and anything else is Healthy.
 */
namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Reports the free space on the drive that holds the monitored path.
/// </summary>
public sealed class DiskSpaceHealthCheck : IHealthCheck
{
    private readonly string _monitorPath;
    private const long WarningThresholdBytes = 1_073_741_824; // 1 GB
    private const long CriticalThresholdBytes = 209_715_200;  // 200 MB

    public string Name => "DiskSpace";

    public DiskSpaceHealthCheck(string monitorPath)
    {
        _monitorPath = monitorPath;
    }

    public HealthCheckResult Check()
    {
        try
        {
            // Any failure here, such as a path with no root, lands in the catch below and reports
            // Unhealthy instead of throwing.
            var driveInfo = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(_monitorPath)!);
            var freeBytes = driveInfo.AvailableFreeSpace;
            var data = new Dictionary<string, object>
            {
                ["free_bytes"] = freeBytes,
                ["free_gb"] = Math.Round(freeBytes / (double)WarningThresholdBytes, 2),
                ["drive"] = driveInfo.Name,
            };

            if (freeBytes < CriticalThresholdBytes)
            {
                // Megabytes use integer division, so 150,000,000 bytes prints as 143 MB.
                return HealthCheckResult.Unhealthy(
                    $"Critical: {freeBytes / 1048576} MB free on {driveInfo.Name}",
                    data);
            }

            if (freeBytes < WarningThresholdBytes)
            {
                return HealthCheckResult.Degraded(
                    $"Low disk: {freeBytes / 1048576} MB free on {driveInfo.Name}",
                    data);
            }

            return HealthCheckResult.Healthy($"{data["free_gb"]} GB free on {driveInfo.Name}");
        }
        catch (Exception ex)
        {
            return HealthCheckResult.Unhealthy($"Disk check failed: {ex.Message}");
        }
    }
}
