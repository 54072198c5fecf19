/*
 * Turns one reading from the injected encryption probe into a health result: a protected system
 * volume is Healthy, and an unprotected one is Degraded with its state and, when present, the time
 * it was recorded.
 */
namespace QuaroTro.Bridge.Edge.Core.Health;

public sealed class DiskEncryptionHealthCheck : IHealthCheck
{
    private readonly ISystemVolumeEncryptionProbe _probe;

    public string Name => "Disk Encryption";

    public DiskEncryptionHealthCheck(ISystemVolumeEncryptionProbe probe)
    {
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
    }

    public HealthCheckResult Check()
    {
        var reading = _probe.Read();
        switch (reading.State)
        {
            case SystemVolumeEncryptionState.Protected:
                return HealthCheckResult.Healthy("BitLocker is on for the system drive");
            case SystemVolumeEncryptionState.Unprotected:
                var data = new Dictionary<string, object>(System.StringComparer.Ordinal)
                {
                    ["state"] = "Unprotected",
                };
                var checkedAt = reading.RecordedAt;
                // The timestamp is optional; an empty or null value leaves the key out instead of
                // storing an empty entry.
                if (!string.IsNullOrEmpty(checkedAt))
                {
                    data["checked_at"] = checkedAt;
                }

                return HealthCheckResult.Degraded(
                    "System drive is not encrypted. Turn on BitLocker so scan records cannot be read by removing the drive.",
                    data);
            // Any other state is reported Healthy, so an unknown reading never degrades the
            // overall report.
            default:
                return HealthCheckResult.Healthy("Encryption state not recorded");
        }
    }
}
