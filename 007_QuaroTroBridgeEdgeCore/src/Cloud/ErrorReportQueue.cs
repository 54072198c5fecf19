using System.Text;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// File-backed store-and-forward queue for error reports.
///
/// Every report is written to disk *before* any upload attempt, so a process
/// death can still be reconstructed from the queue directory.
///
/// Files are removed only after a successful upload. Anything still pending
/// is replayed oldest first by <see cref="ErrorReportQueueProcessor"/>.
///
/// When the default queue path is in use, unsent reports left in the legacy
/// queue directory are adopted into the active queue at construction.
/// </summary>
public sealed class ErrorReportQueue
{
    internal const string FilePrefix = "error_";
    internal const string FileExtension = ".json";

    // File patterns that identify pending queue files.
    private static readonly string[] PendingSearchPatterns = ["error_*.json"];

    private readonly string _queuePath;
    private readonly ILogger<ErrorReportQueue> _logger;
    public ErrorReportQueue(IOptions<ErrorReportingOptions> options, ILogger<ErrorReportQueue> logger)
        : this(options, logger, legacyQueuePathOverride: null)
    {
    }

    /// <summary>
    /// Test seam — pins the legacy queue directory instead of the real one,
    /// so adoption can be exercised against a temp directory without touching
    /// the host machine.
    /// </summary>
    internal ErrorReportQueue(
        IOptions<ErrorReportingOptions> options,
        ILogger<ErrorReportQueue> logger,
        string? legacyQueuePathOverride)
    {
        _logger = logger;
        var configured = options.Value.QueuePath;
        var usingDefaultPath = string.IsNullOrWhiteSpace(configured);
        _queuePath = usingDefaultPath
            ? ErrorReportingOptions.ResolveDefaultQueuePath()
            : configured;

        try
        {
            // Failure here is tolerated; EnqueueAsync creates the directory again before each
            // write.
            Directory.CreateDirectory(_queuePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Error report queue directory {Path} could not be pre-created — enqueue will retry",
                _queuePath);
        }

        // Adoption runs for an explicit override, or for the default path only —
        // never for an operator-configured queue path.
        var legacyQueuePath = legacyQueuePathOverride
            ?? (usingDefaultPath ? ErrorReportingOptions.ResolveLegacyQueuePath() : null);
        if (legacyQueuePath is not null)
        {
            AdoptLegacyQueue(legacyQueuePath);
        }
    }

    /// <summary>
    /// Move any unsent report still sitting in the legacy folder into the active
    /// queue directory, then retire the empty folder and its parent.
    /// Best-effort throughout: a file that cannot be moved stays behind and is
    /// adopted on the next start — nothing here can throw into the caller,
    /// because queue construction runs inside the service container.
    /// </summary>
    private void AdoptLegacyQueue(string legacyQueuePath)
    {
        try
        {
            // Compared case-insensitively, matching Windows path semantics; a path written
            // differently (trailing slash, relative form) is not recognised as the same folder.
            if (string.Equals(legacyQueuePath, _queuePath, StringComparison.OrdinalIgnoreCase))
                return; // operator pointed the active queue at the legacy folder — nothing to adopt

            if (!Directory.Exists(legacyQueuePath))
                return;

            var adopted = 0;
            var stranded = 0;
            foreach (var pattern in PendingSearchPatterns)
            {
                foreach (var source in Directory.GetFiles(legacyQueuePath, pattern))
                {
                    try
                    {
                        // overwrite: false keeps an existing same-named file in the active queue;
                        // the clash throws, the file counts as stranded and stays behind.
                        File.Move(source, Path.Combine(_queuePath, Path.GetFileName(source)), overwrite: false);
                        adopted++;
                    }
                    catch (Exception ex)
                    {
                        stranded++;
                        _logger.LogDebug(ex, "Could not adopt legacy error queue file {File}",
                            Path.GetFileName(source));
                    }
                }
            }

            if (adopted > 0)
                _logger.LogInformation(
                    "Adopted {Count} error report(s) from the legacy queue directory into {Path}",
                    adopted, _queuePath);

            // Folders are removed only when every file moved, so a stranded report is never lost
            // with its directory.
            if (stranded == 0)
                RemoveLegacyDirectories(legacyQueuePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Legacy error queue adoption failed — reports remain at the legacy path and will be retried on next start");
        }
    }

    /// <summary>
    /// Retire the empty legacy queue folder and the folder above it.
    /// Both removals are non-recursive and gated on the directory being empty
    /// at that instant, so nothing else dropped into either directory is ever removed.
    /// </summary>
    private void RemoveLegacyDirectories(string legacyQueuePath)
    {
        if (!TryDeleteEmptyDirectory(legacyQueuePath))
            return;

        // The parent is attempted only once the legacy folder itself is gone.
        string? parent = Path.GetDirectoryName(legacyQueuePath);
        if (string.IsNullOrWhiteSpace(parent))
            return;

        if (TryDeleteEmptyDirectory(parent))
            _logger.LogInformation(
                "Removed the legacy ProgramData directory {Path} — error reporting now lives entirely under {Queue}",
                parent, _queuePath);
        else
            _logger.LogInformation(
                "Legacy ProgramData directory {Path} still holds files this Bridge does not own — left in place",
                parent);
    }

    /// <summary>
    /// Delete <paramref name="path"/> only when it holds nothing. Returns true
    /// when the directory is gone (or never existed), false when it still holds
    /// entries or could not be removed.
    /// </summary>
    private bool TryDeleteEmptyDirectory(string path)
    {
        try
        {
            if (!Directory.Exists(path))
                return true;

            // Checked right before the delete; an entry created in between makes the non-recursive
            // Delete throw, which the catch reports as false.
            if (Directory.EnumerateFileSystemEntries(path).Any())
                return false;

            Directory.Delete(path);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not remove legacy directory {Path}", path);
            return false;
        }
    }

    public string QueuePath => _queuePath;

    /// <summary>
    /// Persist a report's JSON body. Returns the full path of the
    /// queue file, or null if the disk write failed (caller still attempts
    /// the live upload — losing the queue is not fatal at that point).
    /// </summary>
    public async Task<string?> EnqueueAsync(string json, CancellationToken ct)
    {
        try
        {
            if (!Directory.Exists(_queuePath))
                Directory.CreateDirectory(_queuePath);

            // Sortable timestamp prefix keeps files in arrival order on a plain
            // directory listing; GUID suffix arbitrates same-millisecond bursts.
            var fileName = $"{FilePrefix}{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}{FileExtension}";
            var path = Path.Combine(_queuePath, fileName);
            await File.WriteAllTextAsync(path, json, Encoding.UTF8, ct);
            return path;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller; only other failures are turned into null.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not persist error report to queue at {Path}", _queuePath);
            return null;
        }
    }

    public void Delete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not delete error queue file {Path}", path);
        }
    }

    /// <summary>Return pending queue file paths, oldest first by creation time.</summary>
    public IReadOnlyList<string> EnumeratePending()
    {
        try
        {
            if (!Directory.Exists(_queuePath))
                return [];

            var files = new List<string>();
            foreach (var pattern in PendingSearchPatterns)
                files.AddRange(Directory.GetFiles(_queuePath, pattern));

            // Files whose creation time can't be read sort as "now", so they go after readable
            // ones rather than ahead of them.
            return files
                .Select(p => (Path: p, Created: TryGetCreationUtc(p)))
                .OrderBy(t => t.Created)
                .Select(t => t.Path)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not enumerate error queue files at {Path}", _queuePath);
            return [];
        }
    }

    public async Task<string?> TryReadAsync(string path, CancellationToken ct)
    {
        try
        {
            if (!File.Exists(path)) return null;
            return await File.ReadAllTextAsync(path, Encoding.UTF8, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read error queue file {Path}", path);
            return null;
        }
    }

    /// <summary>Remove queued reports older than the retention window.</summary>
    public void SweepOlderThan(TimeSpan maxAge)
    {
        try
        {
            if (!Directory.Exists(_queuePath))
                return;

            var cutoff = DateTime.UtcNow - maxAge;
            foreach (var pattern in PendingSearchPatterns)
                foreach (var path in Directory.GetFiles(_queuePath, pattern))
                {
                    try
                    {
                        // Age is taken from creation time, so a file copied or restored into the
                        // folder starts its retention window again.
                        if (File.GetCreationTimeUtc(path) < cutoff)
                            File.Delete(path);
                    }
                    catch { }
                }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Queue sweep failed at {Path}", _queuePath);
        }
    }

    private static DateTime TryGetCreationUtc(string path)
    {
        try { return File.GetCreationTimeUtc(path); }
        catch { return DateTime.UtcNow; }
    }
}
