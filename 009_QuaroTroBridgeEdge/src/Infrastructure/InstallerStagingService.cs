using System.IO;
using QuaroTro.Bridge.Edge.Core.Cloud;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Keeps downloaded installers under ProgramData\QuaroTro\updates\&lt;version&gt;\, so the current
/// and the previous version stay at hand for install and rollback.
/// </summary>
public sealed class InstallerStagingService : IInstallerStagingService
{
    /// <summary>
    /// Every version is staged under the same file name, in a folder named after the version:
    /// updates\&lt;version&gt;\BridgeEdgeSetup.exe.
    /// </summary>
    private const string InstallerFileName = "BridgeEdgeSetup.exe";

    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<InstallerStagingService> _logger;
    private readonly string _root;

    public InstallerStagingService(IHttpClientFactory httpFactory, ILogger<InstallerStagingService> logger)
    {
        _httpFactory = httpFactory;
        _logger = logger;
        _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaroTro", "updates");
    }

    public async Task<string?> EnsureStagedAsync(EdgeUpdateResult result, CancellationToken ct, IProgress<UpdateDownloadProgress>? progress = null)
    {
        // An installer already staged for this version is returned without downloading, and its
        // content is not checked again.
        if (TryGetStagedPath(result) is { } staged)
        {
            return staged;
        }

        // Without a URL or a version nothing can be staged; the result is null, the same as for a
        // failed download.
        if (string.IsNullOrWhiteSpace(result.DownloadUrl) || string.IsNullOrWhiteSpace(result.LatestVersion))
        {
            return null;
        }

        var target = PathFor(result.LatestVersion!);
        // The download goes to a .part file first, so an interrupted download is not found at the
        // staged path.
        var partial = target + ".part";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var http = _httpFactory.CreateClient("UpdateDownload");
            // ResponseHeadersRead lets the body be streamed in 80 KiB chunks instead of being
            // buffered whole.
            using var response = await http.GetAsync(result.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var file = File.Create(partial))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                    received += read;
                    // A percentage is reported only when the server sent a positive length: 40,000
                    // of 160,000 bytes reports 25. Otherwise the percentage is null and only byte
                    // counts are reported.
                    progress?.Report(new UpdateDownloadProgress(
                        total is > 0 ? (int)(received * 100 / total.Value) : null, received, total));
                }
            }

            // Any older file at the target is overwritten before the .part file is removed.
            File.Copy(partial, target, overwrite: true);
            File.Delete(partial);
            return target;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Installer download for v{Version} failed", result.LatestVersion);
            // Only an IOException from this cleanup is swallowed; the download result is null
            // either way.
            try { File.Delete(partial); } catch (IOException) { }
            return null;
        }
    }

    /// <summary>
    /// The latest version's staged installer and a rollback installer are found the same way, by
    /// their version folder.
    /// </summary>
    public string? TryGetStagedPath(EdgeUpdateResult result)
        => string.IsNullOrWhiteSpace(result.LatestVersion) ? null : TryGetRollbackInstaller(result.LatestVersion!);

    public string? TryGetRollbackInstaller(string version)
    {
        var path = PathFor(version);
        return File.Exists(path) ? path : null;
    }

    /// <summary>Deletes every staged version except <paramref name="keepVersion"/> and the running one.</summary>
    public void PruneToAllowedVersions(string keepVersion)
    {
        if (!Directory.Exists(_root))
        {
            return;
        }

        // The running version's folder is kept as well, so its installer stays available for
        // rollback.
        var current = AutoUpdateService.GetCurrentVersion();
        foreach (var dir in Directory.GetDirectories(_root))
        {
            var version = Path.GetFileName(dir);
            // Folder names are compared with versions ignoring case.
            if (string.Equals(version, keepVersion, StringComparison.OrdinalIgnoreCase)
                || string.Equals(version, current, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                Directory.Delete(dir, recursive: true);
            }
            catch (Exception ex)
            {
                // A folder that cannot be deleted is logged and skipped, and the remaining folders
                // are still pruned.
                _logger.LogWarning(ex, "Could not prune staged installer {Dir}", dir);
            }
        }
    }

    private string PathFor(string version) => Path.Combine(_root, version, InstallerFileName);
}
