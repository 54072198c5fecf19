/*
 * Grades the error reporter from its consecutive failure count and its last successful upload
 * time.
 */
using QuaroTro.Bridge.Edge.Core.Cloud;

namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Reports whether the error reporter has succeeded recently or is
/// accumulating failures.
/// </summary>
public sealed class ErrorReporterHealthCheck : IHealthCheck
{
    private readonly IErrorReporter _reporter;
    internal const int FailureThreshold = 3;

    public string Name => "ErrorReporter";

    public ErrorReporterHealthCheck(IErrorReporter reporter)
    {
        _reporter = reporter;
    }

    public HealthCheckResult Check()
    {
        var lastSuccess = _reporter.LastSuccessfulUploadUtc;
        var failures = _reporter.ConsecutiveUploadFailures;

        // Checked first, so three or more failures report Degraded even if an upload succeeded
        // moments ago.
        if (failures >= FailureThreshold)
        {
            return HealthCheckResult.Degraded($"{failures} consecutive upload failures");
        }

        // DateTime.MinValue marks that no upload has succeeded yet, which is not counted as a
        // problem.
        if (lastSuccess == DateTime.MinValue)
        {
            return HealthCheckResult.Healthy("No error reports generated");
        }

        var ago = DateTime.UtcNow - lastSuccess;
        // F0 rounds the minutes, so 89.6 minutes prints as 90m.
        return HealthCheckResult.Healthy($"Last upload {ago.TotalMinutes:F0}m ago");
    }
}
