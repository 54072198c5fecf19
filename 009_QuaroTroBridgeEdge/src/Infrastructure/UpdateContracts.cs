using QuaroTro.Bridge.Edge.Core.Cloud;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>Downloads, verifies and launches an Edge update installer, then exits the kiosk.</summary>
public interface IUpdateInstaller
{
    Task<bool> InstallAsync(EdgeUpdateResult result, bool forced, CancellationToken ct, bool stale = false);
}

/// <summary>How the operator answered the update countdown.</summary>
public enum UpdateCountdownResult
{
    InstallNow,
    Elapsed,
    Later,
    Unavailable,
}

/// <summary>Download progress; Percent is null while the size is unknown.</summary>
public readonly record struct UpdateDownloadProgress(int? Percent, long BytesReceived, long? TotalBytes);

/// <summary>A visible progress surface, closed when disposed.</summary>
public interface IUpdateProgressSurface : IAsyncDisposable
{
    void Report(int? percent, string? status);
}

/// <summary>UI of the update flow: the countdown dialog and the progress surface.</summary>
public interface IUpdatePresenter
{
    Task<UpdateCountdownResult> PresentCountdownAsync(int seconds, string message, bool showLater, CancellationToken ct);

    Task<IUpdateProgressSurface?> BeginProgressAsync(CancellationToken ct);
}

/// <summary>Rolls back to the previous installer when the new build fails its post-update window.</summary>
public interface IUpdateRollbackService
{
    Task<bool> TryRollbackAsync(string reason, CancellationToken ct);
}

/// <summary>Installs an update that has been available for too long.</summary>
public interface IStaleUpdateCoordinator
{
    Task<bool> TryInstallStaleUpdateAsync(CancellationToken ct);
}

/// <summary>Keeps downloaded installers per version, for install and rollback.</summary>
public interface IInstallerStagingService
{
    Task<string?> EnsureStagedAsync(EdgeUpdateResult result, CancellationToken ct, IProgress<UpdateDownloadProgress>? progress = null);

    string? TryGetStagedPath(EdgeUpdateResult result);

    string? TryGetRollbackInstaller(string version);

    void PruneToAllowedVersions(string keepVersion);
}

/// <summary>Starts an installer process and returns its id.</summary>
public interface IInstallerProcessLauncher
{
    int Start(string installerPath, string arguments);
}

/// <summary>Records update lifecycle events (started, failed, rolled_back, healthy, …).</summary>
public interface IUpdateEventTelemetry
{
    Task EmitAsync(string eventName, string toVersion, string detail, CancellationToken ct = default);
}

/// <summary>How the operator answered the restart countdown.</summary>
public enum RestartCountdownResult
{
    RestartNow,
    Delay,
    Elapsed,
    Unavailable,
}

/// <summary>Shows the restart countdown banner.</summary>
public interface IRestartCountdownPresenter
{
    Task<RestartCountdownResult> PresentAsync(string? prompt, string? secondaryLabel, CancellationToken ct);
}
