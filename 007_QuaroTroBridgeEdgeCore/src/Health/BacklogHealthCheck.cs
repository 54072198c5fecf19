/*
 * Maps the uploader's pending, failed and dead-lettered counters onto a health state, checking the
 * most severe condition first so that one result wins: 200 or more pending is Unhealthy, any
 * dead-lettered session is Degraded, and 50 pending or 3 failures is also Degraded.
 */
using QuaroTro.Bridge.Edge.Core.Cloud;

namespace QuaroTro.Bridge.Edge.Core.Health;

public sealed class BacklogHealthCheck : IHealthCheck
{
    private readonly BacklogUploader _uploader;
    private const int DegradedQueueThreshold = 50;
    private const int UnhealthyQueueThreshold = 200;
    private const int DegradedFailureThreshold = 3;

    public string Name => "BacklogUploader";

    public BacklogHealthCheck(BacklogUploader uploader)
    {
        _uploader = uploader;
    }

    public HealthCheckResult Check()
    {
        var pending = _uploader.PendingCount;
        var failed = _uploader.FailedCount;
        var uploaded = _uploader.UploadedCount;
        var deadLettered = _uploader.DeadLetteredCount;

        var data = new Dictionary<string, object>
        {
            ["pending"] = pending,
            ["uploaded"] = uploaded,
            ["failed"] = failed,
            ["dead_lettered"] = deadLettered,
        };

        // This check runs before the dead-letter check, so 250 pending with dead letters still
        // reports Unhealthy.
        if (pending >= UnhealthyQueueThreshold)
        {
            return HealthCheckResult.Unhealthy(
                $"Backlog critically backed up: {pending} pending",
                data);
        }

        if (deadLettered > 0)
        {
            return HealthCheckResult.Degraded(
                $"{deadLettered} session(s) stuck after exhausting upload retries, {pending} pending",
                data);
        }

        // Example: 60 pending, 0 failed and 0 dead-lettered lands here as Degraded.
        if (pending >= DegradedQueueThreshold || failed >= DegradedFailureThreshold)
        {
            return HealthCheckResult.Degraded(
                $"Backlog building: {pending} pending, {failed} failed",
                data);
        }

        // Healthy results carry no data dictionary, only the counts in the text.
        return HealthCheckResult.Healthy($"{uploaded} uploaded, {pending} pending");
    }
}
