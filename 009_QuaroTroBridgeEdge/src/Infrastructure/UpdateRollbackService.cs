/*
 * Rolls back a recently installed version after a post-update problem is reported.
 * TryRollbackAsync acts only while auto-rollback is enabled and the guard still holds a pending
 * from/to record for the running version inside the health window. It then blocks the new version,
 * clears the pending record, and either launches the staged installer of the previous version or
 * stops. It returns true only when that rollback installer process was started.
 */
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Cloud;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Infrastructure;

public sealed class UpdateRollbackService : IUpdateRollbackService
{
    private readonly IPostUpdateGuard _guard;
    private readonly IInstallerStagingService _staging;
    private readonly IUpdateEventTelemetry _telemetry;
    private readonly IInstallerProcessLauncher _launcher;
    private readonly UpdateOptions _options;
    private readonly ILogger<UpdateRollbackService> _logger;

    public UpdateRollbackService(
        IPostUpdateGuard guard,
        IInstallerStagingService staging,
        IUpdateEventTelemetry telemetry,
        IInstallerProcessLauncher launcher,
        IOptions<UpdateOptions> options,
        ILogger<UpdateRollbackService> logger)
    {
        _guard = guard;
        _staging = staging;
        _telemetry = telemetry;
        _launcher = launcher;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// reason is used only in the log messages and telemetry.
    /// </summary>
    public async Task<bool> TryRollbackAsync(string reason, CancellationToken ct)
    {
        if (!_options.AutoRollbackEnabled)
        {
            return false;
        }

        var current = AutoUpdateService.GetCurrentVersion();
        // Null means no pending install record matches the running version inside
        // PostUpdateHealthWindow, so there is nothing to roll back.
        var pending = _guard.GetPendingIfInWindow(
            current, DateTime.UtcNow, _options.PostUpdateHealthWindow);
        if (pending is null)
        {
            return false;
        }

        // Never downgrade: block the new version and stop.
        if (InstallerVersionComparer.IsDowngrade(current, pending.FromVersion))
        {
            _logger.LogError(
                "Refusing auto-rollback downgrade from running v{Current} to staged v{From} ({Reason})",
                current, pending.FromVersion, reason);
            await _telemetry.EmitAsync(
                "rollback_refused_downgrade", pending.ToVersion, reason, ct).ConfigureAwait(false);
            _guard.BlockVersion(pending.ToVersion);
            _guard.ClearPending();
            _staging.PruneToAllowedVersions(current);
            return false;
        }

        var rollbackPath = _staging.TryGetRollbackInstaller(pending.FromVersion);
        if (rollbackPath is null)
        {
            _logger.LogError(
                "Post-update rollback requested ({Reason}) but staged installer for v{From} is missing",
                reason, pending.FromVersion);
            _guard.BlockVersion(pending.ToVersion);
            _guard.ClearPending();
            return false;
        }

        _logger.LogError(
            "Rolling back from v{Bad} to v{From} due to {Reason}",
            pending.ToVersion, pending.FromVersion, reason);
        // Blocking and clearing happen before the launch, so a launch failure below leaves no
        // pending record for another attempt.
        await _telemetry.EmitAsync("rolled_back", pending.ToVersion, reason, ct).ConfigureAwait(false);
        _guard.BlockVersion(pending.ToVersion);
        _guard.ClearPending();

        try
        {
            _launcher.Start(rollbackPath, _options.RollbackInstallArguments);
            // Pruning to the restored version happens only after Start returns without throwing.
            _staging.PruneToAllowedVersions(pending.FromVersion);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to launch rollback installer");
            return false;
        }
    }
}
