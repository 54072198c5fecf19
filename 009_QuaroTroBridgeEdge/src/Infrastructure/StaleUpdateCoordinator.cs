using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Orchestrates the install of stale optional MSI updates. Before a restart, the
/// coordinator asks the update manifest whether a pending update exists. It starts
/// the MSI install when the same optional release has been pending for more than
/// <see cref="UpdateOptions.StaleAutoInstallAfterDays"/> days and the policy allows
/// it: inside the morning window, and not yet deferred or failed today.
/// </summary>
public sealed class StaleUpdateCoordinator : IStaleUpdateCoordinator
{
    private readonly AutoUpdateService _updater;
    private readonly IStaleUpdateTracker _tracker;
    private readonly IUpdateInstaller _installer;
    private readonly IInstallerStagingService _staging;
    private readonly IPostUpdateGuard _postUpdate;
    private readonly UpdateOptions _options;
    private readonly ILogger<StaleUpdateCoordinator> _logger;

    public StaleUpdateCoordinator(
        AutoUpdateService updater,
        IStaleUpdateTracker tracker,
        IUpdateInstaller installer,
        IInstallerStagingService staging,
        IPostUpdateGuard postUpdate,
        IOptions<UpdateOptions> options,
        ILogger<StaleUpdateCoordinator> logger)
    {
        _updater = updater;
        _tracker = tracker;
        _installer = installer;
        _staging = staging;
        _postUpdate = postUpdate;
        _options = options.Value;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<bool> TryInstallStaleUpdateAsync(CancellationToken ct)
    {
        // The kill switch is checked before the tracker or the network is touched.
        if (!_options.StaleAutoInstallEnabled)
        {
            return false;
        }

        StaleUpdateRecord? record = _tracker.Get();
        if (record is null)
        {
            // Nothing was deferred — nothing stale to install.
            return false;
        }

        // Re-fetch the manifest so the install path uses current release
        // metadata.
        EdgeUpdateResult result;
        try
        {
            result = await _updater.CheckEdgeUpdateAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller. Any other manifest failure only skips the
            // install, so the restart goes ahead.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Stale update manifest check threw; skipping auto-install");
            return false;
        }

        if (!result.CheckSucceeded || !result.UpdateAvailable)
        {
            // Either the manifest is unreachable or no update is available.
            // In both cases no install is possible right now.
            return false;
        }

        // If the post-update guard blocks the manifest's latest version, do not
        // install. Return false so the caller falls through to the normal
        // restart action.
        string? manifestLatest = result.LatestVersion;
        // A null or empty latest version skips the guard check. The version match below then
        // decides.
        if (manifestLatest is not null &&
            manifestLatest.Length > 0 &&
            _postUpdate.IsBlocked(manifestLatest))
        {
            return false;
        }

        // Only install if the tracker's recorded version still matches the
        // live manifest. Otherwise the record is stale. In that case skip the
        // install so we don't follow a phantom record.
        if (!string.Equals(record.Version, result.LatestVersion, StringComparison.OrdinalIgnoreCase))
        {
            // A mismatch leaves the tracker record untouched and skips the install.
            return false;
        }

        // The days threshold is measured in UTC against FirstSeenUtc. The window and the
        // once-per-day defer and failure checks use local time and the local date.
        DateTime nowUtc = DateTime.UtcNow;
        DateTime todayLocal = DateTime.Now;
        var nowTime = TimeOnly.FromDateTime(todayLocal);
        DateOnly todayLocalDate = DateOnly.FromDateTime(todayLocal);

        // The policy checks the enabled and available flags again, so it holds on its own.
        if (!StaleUpdatePolicy.IsStaleInstallDue(
                enabled: _options.StaleAutoInstallEnabled,
                updateAvailable: result.UpdateAvailable,
                forced: result.Forced,
                firstSeenUtc: record.FirstSeenUtc,
                nowUtc: nowUtc,
                nowLocal: nowTime,
                todayLocal: todayLocalDate,
                lastDeferredLocalDate: record.LastDeferredLocalDate,
                lastFailedLocalDate: record.LastFailedLocalDate,
                staleAfterDays: _options.StaleAutoInstallAfterDays,
                windowStart: _options.AutoInstallWindowStart,
                windowEnd: _options.AutoInstallWindowEnd))
        {
            // Policy says no — either threshold not yet reached, outside the
            // window, already deferred this cycle, or kill-switched off.
            return false;
        }

        // Never restart into an installer that is not on disk yet. Returning
        // false falls through to the normal restart.
        if (_staging.TryGetStagedPath(result) is null)
        {
            // No tracker update here, so a later restart retries once the installer is staged.
            _logger.LogInformation(
                "Stale update v{Version} is due but installer is not staged yet; falling through to normal restart",
                result.LatestVersion ?? record.Version);
            return false;
        }

        string version = result.LatestVersion ?? record.Version;
        _logger.LogInformation(
            "Stale optional update v{Version} is due inside the morning window; starting auto-install",
            version);

        bool installStarted;
        try
        {
            // stale: true — the policy above (window, days and tracker record) already gates
            // this stale path.
            installStarted = await _installer.InstallAsync(
                result,
                forced: false,
                ct,
                stale: true).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not recorded as a failure, so it does not use up today's attempt.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Stale update install threw; recording failure and falling through to restart");
            // The local-date failure record lets the policy block another attempt later the same
            // day.
            _tracker.RecordFailed(version, todayLocalDate);
            return false;
        }

        if (!installStarted)
        {
            // The installer deferred or backed off the install. Record the
            // deferral so the policy treats today's cycle as used up.
            _logger.LogInformation(
                "Stale update v{Version} not installed (deferred or backed off); kiosk will do its normal restart",
                version);
            // Recording the deferral stops the policy from retrying until the next local day.
            _tracker.RecordDeferred(version, todayLocalDate);
            return false;
        }

        // Install fired.
        return true;
    }
}
