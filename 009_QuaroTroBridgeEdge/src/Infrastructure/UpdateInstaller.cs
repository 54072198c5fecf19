/*
 * Downloads, verifies and hands off an update installer, then asks the application to shut down so
 * the installer can run. InstallAsync rejects a missing download link or a version that is not
 * newer, stages the file through the staging service while relaying progress to the presenter, and
 * checks its signature and SHA-256 digest under the options' Require flags. It then shows a
 * countdown whose length, message and Later button depend on forced and stale. Only after the
 * countdown does LaunchAndExitAsync emit telemetry, start the process with BuildInstallArguments,
 * record the version pair and request shutdown. The rejections shown notify the user through
 * Notify and return false.
 */
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Notifications;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Silent installer hand-off: launch the staged installer with the configured install
/// arguments (plus <c>/LOG</c> to a ProgramData file), then shut the application down so
/// the installer can replace locked files. On a launch failure the kiosk keeps running.
/// </summary>
public sealed class UpdateInstaller : IUpdateInstaller
{
    /// <summary>Optional (continue/later) installs count down before installing.</summary>
    private const int OptionalCountdownSeconds = 15;

    private readonly IInstallerStagingService _staging;
    private readonly IUpdatePresenter _presenter;
    /// <summary>
    /// Invoked on every Notify call, so a factory that throws only skips that one notification.
    /// </summary>
    private readonly Func<INotificationService> _notifications;
    /// <summary>
    /// Resolved only at shutdown time in LaunchAndExitAsync.
    /// </summary>
    private readonly Func<ITrayMenuActions> _trayActionsFactory;
    private readonly IPostUpdateGuard _postUpdate;
    private readonly IUpdateEventTelemetry _telemetry;
    private readonly IInstallerProcessLauncher _launcher;
    /// <summary>
    /// The two optional collaborators may be null, and their calls use ?. so they are skipped when
    /// absent.
    /// </summary>
    private readonly CrashRecovery? _crashRecovery;
    private readonly IRelayRestarter? _relayRestarter;
    private readonly UpdateOptions _options;
    private readonly ILogger<UpdateInstaller> _logger;

    public UpdateInstaller(
        IInstallerStagingService staging,
        IUpdatePresenter presenter,
        Func<INotificationService> notifications,
        Func<ITrayMenuActions> trayActionsFactory,
        IPostUpdateGuard postUpdate,
        IUpdateEventTelemetry telemetry,
        IInstallerProcessLauncher launcher,
        IOptions<UpdateOptions> options,
        ILogger<UpdateInstaller> logger,
        CrashRecovery? crashRecovery = null,
        IRelayRestarter? relayRestarter = null)
    {
        _staging = staging;
        _presenter = presenter;
        _notifications = notifications;
        _trayActionsFactory = trayActionsFactory;
        _postUpdate = postUpdate;
        _telemetry = telemetry;
        _launcher = launcher;
        _crashRecovery = crashRecovery;
        _relayRestarter = relayRestarter;
        // The options value is read once here, so every install run by this instance uses the same
        // settings.
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Returns true only once the installer process has been started. Forced removes the Later
    /// choice, and stale selects the stale countdown and message. ct covers the download and the
    /// countdown but not the install phase.
    /// </summary>
    public async Task<bool> InstallAsync(EdgeUpdateResult result, bool forced, CancellationToken ct, bool stale = false)
    {
        // Stops before any progress UI is opened.
        if (string.IsNullOrWhiteSpace(result.DownloadUrl))
        {
            _logger.LogWarning("Update install requested but manifest carried no download_url");
            Notify("Update unavailable", "An update is available but its download link is missing. Contact support.",
                NotificationSeverity.Warning);
            return false;
        }

        // Defense-in-depth: the installer re-checks the version independently so a caller
        // that bypasses the service-level gate still can't install a stale/equal version.
        if (InstallerVersionComparer.IsNotNewer(result.CurrentVersion, result.LatestVersion))
        {
            _logger.LogWarning(
                "Refusing install: latest={Latest} is not newer than current={Current}",
                result.LatestVersion, result.CurrentVersion);
            Notify("Update skipped", "A newer or equal version is already installed. Downgrades are blocked.",
                NotificationSeverity.Warning);
            return false;
        }

        string? installerPath;
        // The presenter may return null, and the checks below handle that. await using disposes
        // the download progress UI as soon as staging ends, even if it throws.
        await using (var download = await _presenter.BeginProgressAsync(ct).ConfigureAwait(false))
        {
            // Without a progress UI, staging gets a null progress sink. With one, a known percent
            // is sent with a null text, and an unknown percent sends the text "Downloading
            // update…" instead.
            var progress = download is null
                ? null
                : new Progress<UpdateDownloadProgress>(p =>
                    download.Report(p.Percent,
                        p.Percent is null ? "Downloading update…" : null));

            // A null path means staging did not produce an installer.
            installerPath = await _staging.EnsureStagedAsync(result, ct, progress).ConfigureAwait(false);
        }

        if (installerPath is null)
        {
            Notify("Update download failed", "Could not download the update. It will be retried on the next check.",
                NotificationSeverity.Warning);
            return false;
        }

        // The signature is checked before the checksum. Either rejection deletes the staged file
        // before reporting.
        if (!VerifySignatureIfRequired(installerPath))
        {
            TryDelete(installerPath);
            Notify("Update rejected", "The downloaded update failed signature verification and was not installed.",
                NotificationSeverity.Error);
            return false;
        }

        if (!VerifyChecksumIfRequired(installerPath, result.Sha256))
        {
            TryDelete(installerPath);
            Notify("Update rejected", "The downloaded update failed integrity verification and was not installed.",
                NotificationSeverity.Error);
            return false;
        }

        // Forced takes precedence over stale. For example, forced=true with stale=true uses
        // ForcedCountdownSeconds, while both false gives the 15-second optional countdown.
        var seconds = forced ? _options.ForcedCountdownSeconds
            : stale ? _options.StaleAutoInstallCountdownSeconds
            : OptionalCountdownSeconds;
        var latest = result.LatestVersion ?? "latest";
        var message = forced
            ? "A required update to Bridge Edge v" + latest + " will install now. The kiosk will close and reopen automatically."
            : stale
                ? "Bridge Edge v" + latest + " has been available for " + _options.StaleAutoInstallAfterDays +
                    " days and will now update. " +
                    "Choose Later to keep using the kiosk and be reminded tomorrow."
                : "Bridge Edge v" + latest + " is ready to install. The kiosk will close while the installer runs.";

        // showLater is false for forced installs, so the operator cannot postpone a required
        // update.
        var countdown = await _presenter.PresentCountdownAsync(seconds, message, showLater: !forced, ct)
            .ConfigureAwait(false);

        // Only Later and Unavailable are handled here. Any other countdown result falls through to
        // the install.
        switch (countdown)
        {
            case UpdateCountdownResult.Later:
                _logger.LogInformation("Update postponed by operator");
                Notify("Update postponed", "The update was postponed. It will be offered again on the next check.",
                    NotificationSeverity.Info);
                return false;
            case UpdateCountdownResult.Unavailable:
                if (!forced)
                {
                    Notify("Update ready", "The update is downloaded but the install dialog could not be shown. " +
                                           "Open Settings → Maintenance to install.",
                        NotificationSeverity.Warning);
                    return false;
                }

                // Forced: no UI could render, but the policy has been decided. Proceed.
                _logger.LogWarning("Forced update countdown UI unavailable — proceeding with unattended install");
                break;
        }

        // CancellationToken.None is used here, so once the countdown has ended, cancelling ct no
        // longer stops the install. The install progress UI is disposed only after
        // LaunchAndExitAsync returns.
        await using (var install = await _presenter.BeginProgressAsync(CancellationToken.None).ConfigureAwait(false))
        {
            install?.Report(null, "Installing update…");
            return await LaunchAndExitAsync(installerPath, forced, stale, result).ConfigureAwait(false);
        }
    }

    /// <summary>Verifies the staged installer against the manifest's published SHA-256 digest.</summary>
    private bool VerifyChecksumIfRequired(string installerPath, string? expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256))
        {
            if (_options.RequireInstallerChecksum)
            {
                _logger.LogError("Installer manifest carried no sha256 and RequireInstallerChecksum is enabled — rejecting");
                return false;
            }

            _logger.LogWarning("Installer manifest carried no sha256; skipping checksum verification because RequireInstallerChecksum is disabled");
            return true;
        }

        bool match;
        try
        {
            // An exception while hashing counts as a mismatch, so an unreadable file follows the
            // same policy as a wrong digest.
            match = InstallerChecksum.MatchesFile(installerPath, expectedSha256);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Installer checksum verification threw; treating as mismatch");
            match = false;
        }

        if (match)
        {
            return true;
        }

        if (_options.RequireInstallerChecksum)
        {
            _logger.LogError("Installer SHA-256 mismatch and RequireInstallerChecksum is enabled — rejecting");
            return false;
        }

        _logger.LogWarning("Installer SHA-256 mismatch; proceeding because RequireInstallerChecksum is disabled");
        return true;
    }

    /// <summary>
    /// The Authenticode check always runs, and an exception counts as untrusted. Only
    /// RequireSignedInstaller decides whether a failed check blocks the install.
    /// </summary>
    private bool VerifySignatureIfRequired(string installerPath)
    {
        bool trusted;
        try
        {
            trusted = AuthenticodeVerifier.IsTrusted(installerPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Authenticode verification threw; treating installer as untrusted");
            trusted = false;
        }

        if (trusted)
        {
            return true;
        }

        if (_options.RequireSignedInstaller)
        {
            _logger.LogError("Update installer failed Authenticode verification and RequireSignedInstaller is enabled — rejecting");
            return false;
        }

        _logger.LogWarning("Update installer is unsigned/untrusted; proceeding because RequireSignedInstaller is disabled");
        return true;
    }

    private async Task<bool> LaunchAndExitAsync(
        string installerPath, bool forced, bool stale, EdgeUpdateResult result)
    {
        var fromVersion = result.CurrentVersion;
        var toVersion = result.LatestVersion ?? "unknown";
        // The telemetry type follows the same precedence as the countdown: forced, then stale,
        // then optional.
        var type = forced ? "forced" : stale ? "stale_silent" : "optional_silent";

        // "started" is sent before the launch, so a launch failure shows up as "started" followed
        // by "failed" with "launch_failed".
        await _telemetry.EmitAsync("started", toVersion, type).ConfigureAwait(false);

        try
        {
            // The returned process id is used only for logging.
            var installPid = _launcher.Start(installerPath, BuildInstallArguments(toVersion));

            _logger.LogInformation(
                "Update installer launched (forced={Forced}, silent=true, pid={Pid}); exiting for file replacement",
                forced, installPid);

            // Arm the relay relaunch watchdog before the installer terminates the kiosk.
            _relayRestarter?.ArmPostUpdateRelaunchWatchdog(installerPath);

            // Persist the from/to pair before the process exits so the next boot can
            // tell an interrupted update from a failed one.
            if (!string.IsNullOrWhiteSpace(fromVersion) && !string.IsNullOrWhiteSpace(toVersion))
            {
                _postUpdate.MarkInstallLaunched(fromVersion, toVersion, DateTime.UtcNow);
            }
        }
        catch (Exception ex)
        {
            // Any exception from the start, the watchdog arming or the version record ends up here
            // and returns false without shutting down.
            _logger.LogError(ex, "Update installer launch failed");
            await _telemetry.EmitAsync("failed", toVersion, "launch_failed").ConfigureAwait(false);
            Notify("Update failed", "The update installer could not be started. See the diagnostics log.",
                NotificationSeverity.Error);
            return false;
        }

        // From here on the installer has been launched, so each remaining step is best-effort: a
        // failure is logged and the method still returns true.
        try
        {
            _crashRecovery?.MarkCleanRestart();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MarkCleanRestart before update exit failed");
        }

        try
        {
            // The tray actions factory is resolved only now, at the moment of shutdown.
            _trayActionsFactory().ShutdownApplication();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Shutdown-for-update failed; installer is running");
        }

        return true;
    }

    private string BuildInstallArguments(string toVersion)
    {
        var baseArgs = _options.ForcedInstallArguments ?? string.Empty;
        var logPath = ResolveSetupLogPath(toVersion);

        if (logPath is null)
        {
            // Without a log path, the base arguments go out unchanged, which may be an empty
            // string.
            return baseArgs;
        }

        return string.IsNullOrWhiteSpace(baseArgs)
            ? $"/LOG=\"{logPath}\""
            : $"{baseArgs} /LOG=\"{logPath}\"";
    }

    /// <summary>
    /// Builds the path from the common application data folder and a QuaroTro subfolder, and
    /// creates that folder if needed. Any failure returns null, so the install still runs without
    /// /LOG.
    /// </summary>
    private string? ResolveSetupLogPath(string toVersion)
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "QuaroTro");
            Directory.CreateDirectory(dir);

            // Every invalid file-name character becomes an underscore. For example, "2.1.0/rc"
            // becomes "2.1.0_rc".
            var safeVersion = string.Join('_', (toVersion ?? "unknown").Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(dir, $"update-setup-{safeVersion}.log");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not resolve a Setup log path; installing without /LOG");
            return null;
        }
    }

    /// <summary>
    /// Resolving the sink, the tray toast (5 s) and the in-app message (3 s) each sit in their own
    /// try block, so one failing step does not stop the other message.
    /// </summary>
    private void Notify(string title, string message, NotificationSeverity severity)
    {
        INotificationService notifications;
        try
        {
            notifications = _notifications();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update notification sink unavailable");
            return;
        }

        try
        {
            notifications.ShowTray(title, message, severity, timeoutMs: 5_000);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update tray notification failed");
        }

        try
        {
            notifications.ShowInApp(title, message, severity, autoCloseMs: 3_000);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update in-app notification failed");
        }
    }

    /// <summary>
    /// A file that is already gone is not an error, and a delete failure is only logged.
    /// </summary>
    private void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete staged update installer");
        }
    }
}
