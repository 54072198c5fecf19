using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Surfaces the local data footprint (<c>downloads/</c>) on
/// <c>GET /api/health</c>, so an on-site retention failure — a full scan
/// volume — is answerable from the same surface that reports cabinet
/// alerts rather than only from the operator's application log.
/// </summary>
/// <remarks>
/// <para>
/// Footprint is a housekeeping signal, not a live-workflow one, so this
/// check <b>never returns Unhealthy</b>: the operability UI maps a
/// registered <see cref="HealthState.Unhealthy"/> check onto the
/// already-offline criterion — the screen that must keep accepting scans —
/// and footprint does not justify that. Only an un-uploaded backlog older
/// than the configured warning age degrades the status; healthy footprints
/// of any size stay Healthy, because a large footprint is normal at a scan
/// cabinet that has been busy, and only data that should already have
/// reached the cloud by a given day indicates a stuck uploader.
/// </para>
/// </remarks>
public sealed class LocalFootprintHealthCheck : IHealthCheck
{
    private readonly RetentionService _retention;
    private readonly IOptionsMonitor<RetentionOptions> _options;

    /// <summary>Creates the check.</summary>
    /// <param name="retention">The footprint owner. Required.</param>
    /// <param name="options">Retention options — read for the backlog warning age.</param>
    public LocalFootprintHealthCheck(
        RetentionService retention,
        IOptionsMonitor<RetentionOptions> options)
    {
        ArgumentNullException.ThrowIfNull(retention);
        ArgumentNullException.ThrowIfNull(options);
        _retention = retention;
        _options = options;
    }

    /// <inheritdoc />
    public string Name => "LocalFootprint";

    /// <inheritdoc />
    public HealthCheckResult Check()
    {
        DateTime? sampledAt = _retention.FootprintSampledAtUtc;
        if (sampledAt is null)
        {
            // Sampling begins in the operability startup sweep; a window
            // before the first pass carries no verdict, and burying a real
            // incident in the first seconds of process life is not the
            // failure mode to engineer against.
            return HealthCheckResult.Healthy("Footprint not sampled yet");
        }

        // Clamped to at least one day, so a zero or negative setting cannot make every un-uploaded
        // session count as overdue the moment it exists.
        int warnDays = Math.Max(1, _options.CurrentValue.UnuploadedBacklogWarnDays);
        DateTime nowUtc = DateTime.UtcNow;

        // Unset counters read as zero rather than failing the check, so a partially filled sample
        // still yields a summary.
        long bytes = _retention.SessionFootprintBytes ?? 0;
        int folders = _retention.SessionFolderCount ?? 0;
        int unuploaded = _retention.UnuploadedSessionCount ?? 0;
        DateTime? oldestUnuploadedAt = _retention.OldestUnuploadedAtUtc;

        var data = new Dictionary<string, object>
        {
            ["session_bytes"] = bytes,
            ["session_mb"] = Math.Round(bytes / (1024.0 * 1024.0), 1),
            ["session_folders"] = folders,
            ["unuploaded_folders"] = unuploaded,
            ["oldest_unuploaded_at_utc"] = oldestUnuploadedAt?.ToString("O") ?? "(none)",
            ["warn_days"] = warnDays,
            ["sampled_at_utc"] = sampledAt.Value.ToString("O"),
        };

        // Example: 52428800 bytes is 52428800 / 1048576 = 50.0 MB, rounded to one decimal.
        string footprintMb = Math.Round(bytes / (1024.0 * 1024.0), 1).ToString();
        string summary = $"{footprintMb} MB across {folders} session folder(s), {unuploaded} un-uploaded";

        // With no un-uploaded session there is no age to judge, and the footprint stays Healthy
        // however large it is.
        if (oldestUnuploadedAt is { } oldest)
        {
            TimeSpan age = nowUtc - oldest;
            // Strictly greater: with warnDays 3, a session exactly 3.0 days old is still Healthy.
            if (age > TimeSpan.FromDays(warnDays))
            {
                return HealthCheckResult.Degraded(
                    $"Oldest un-uploaded session is {Math.Round(age.TotalDays, 1)}d old (>{warnDays}d): {summary}",
                    data);
            }
        }

        // The Healthy result carries no data dictionary; only the Degraded path attaches it.
        return HealthCheckResult.Healthy(summary);
    }
}
