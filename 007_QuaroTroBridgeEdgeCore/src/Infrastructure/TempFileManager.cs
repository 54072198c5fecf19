/*
 * Hands out uniquely named temp files and directories under one root folder and deletes them
 * later, recording each path it creates with a UTC timestamp in a concurrent map. StartAsync
 * starts a timer that deletes tracked paths that are too old or marked by Release. The same timer
 * also sweeps entries in the root that the map does not hold, such as leftovers from an earlier
 * process. StopAsync and Dispose delete every path still tracked. Paths can be created before
 * StartAsync, but timed cleanup begins only once it has run.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Infrastructure
{
    public sealed class TempFileManager : IHostedService, IDisposable
    {
        private readonly string _tempRoot;
        private readonly TimeSpan _maxFileAge;
        private readonly TimeSpan _purgeInterval;
        private readonly ILogger<TempFileManager> _logger;
        /// <summary>
        /// Maps each created path to its creation time in UTC, or to DateTime.MinValue once
        /// released; keys compare case-insensitively, and timer callbacks and callers use it
        /// concurrently.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _trackedPaths = new(StringComparer.OrdinalIgnoreCase);
        private Timer? _purgeTimer;
        private bool _disposed;

        public TempFileManager(IOptions<TempFileOptions> options, ILogger<TempFileManager> logger)
        {
            var opts = options.Value;
            // With no configured root, a fixed subfolder of the system temp directory is used, so
            // successive runs share it and the orphan sweep can find what earlier runs left.
            _tempRoot = opts.TempRootPath ?? Path.Combine(Path.GetTempPath(), "QuaroTro.Bridge.Edge");
            // Both spans are floored at one minute, so a configured 0 or negative value becomes 1
            // minute rather than a zero age or a zero timer period.
            _maxFileAge = TimeSpan.FromMinutes(Math.Max(1, opts.MaxFileAgeMinutes));
            _purgeInterval = TimeSpan.FromMinutes(Math.Max(1, opts.PurgeIntervalMinutes));
            _logger = logger;
        }

        internal string TempRoot => _tempRoot;

        internal int TrackedCount => _trackedPaths.Count;

        public Task StartAsync(CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(_tempRoot);
            _logger.LogInformation("TempFileManager started, root={TempRoot}, maxAge={MaxAge}, purgeInterval={Interval}",
                _tempRoot, _maxFileAge, _purgeInterval);

            // One sweep runs immediately, so leftovers from an earlier run go without waiting a
            // full interval for the first tick.
            SweepUntrackedOrphans();

            // The first tick fires one interval after start and then every interval.
            _purgeTimer = new Timer(_ =>
            {
                PurgeExpired();
                SweepUntrackedOrphans();
            }, null, _purgeInterval, _purgeInterval);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Stops new ticks from starting before the final purge; the timer itself is disposed
            // only in Dispose.
            _purgeTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            PurgeAll();
            _logger.LogInformation("TempFileManager stopped, purged all tracked paths");
            return Task.CompletedTask;
        }

        public string CreateTempFile(string prefix, string extension)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ArgumentException.ThrowIfNullOrWhiteSpace(prefix);
            ArgumentException.ThrowIfNullOrWhiteSpace(extension);

            // Recreated on every call because the root may not exist yet or may have been removed
            // since.
            Directory.CreateDirectory(_tempRoot);
            // The "N" format gives 32 hex digits without hyphens, so prefix "scan" and extension
            // "jpg" give "scan_" plus those digits plus ".jpg".
            var fileName = $"{prefix}_{Guid.NewGuid():N}{NormalizeExtension(extension)}";
            var filePath = Path.Combine(_tempRoot, fileName);

            // Creates an empty file and closes its handle at once, so the caller can reopen it
            // with whatever access it needs.
            using (File.Create(filePath)) { }

            _trackedPaths[filePath] = DateTime.UtcNow;
            _logger.LogDebug("Created temp file {Path}", Path.GetFileName(filePath));
            return filePath;
        }

        public string CreateTempDirectory(string prefix)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ArgumentException.ThrowIfNullOrWhiteSpace(prefix);

            Directory.CreateDirectory(_tempRoot);
            var dirName = $"{prefix}_{Guid.NewGuid():N}";
            var dirPath = Path.Combine(_tempRoot, dirName);

            Directory.CreateDirectory(dirPath);

            _trackedPaths[dirPath] = DateTime.UtcNow;
            _logger.LogDebug("Created temp directory {Path}", Path.GetFileName(dirPath));
            return dirPath;
        }

        /// <summary>
        /// Nothing is deleted here; a tracked path's time is set to DateTime.MinValue, which is
        /// always before the purge cutoff, so the next PurgeExpired removes it. Untracked paths are
        /// ignored.
        /// </summary>
        public void Release(string path)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);

            if (_trackedPaths.ContainsKey(path))
            {
                _trackedPaths[path] = DateTime.MinValue;
                _logger.LogDebug("Released temp path {Path}", Path.GetFileName(path));
            }
        }

        public void PurgeExpired()
        {
            // Times strictly after the cutoff are kept: with a 60-minute age, a path created 59
            // minutes ago stays and one created 61 minutes ago is deleted.
            var cutoff = DateTime.UtcNow - _maxFileAge;
            var purgedCount = 0;

            foreach (var kvp in _trackedPaths)
            {
                if (kvp.Value > cutoff)
                {
                    continue;
                }

                if (TryDeletePath(kvp.Key))
                {
                    purgedCount++;
                }

                // Removed from the map whether or not the delete succeeded, so a path that could
                // not be deleted becomes untracked and is left to the orphan sweep.
                _trackedPaths.TryRemove(kvp.Key, out _);
            }

            if (purgedCount > 0)
            {
                _logger.LogInformation("Purged {Count} expired temp path(s)", purgedCount);
            }
        }

        /// <summary>
        /// Deletes temp entries nothing in this run claims, once they have sat untouched past
        /// <see cref="_maxFileAge"/>. <see cref="_trackedPaths"/> dies with the process, so
        /// anything an earlier run created has no other owner.
        /// </summary>
        internal int SweepUntrackedOrphans()
        {
            var cutoff = DateTime.UtcNow - _maxFileAge;
            var purgedCount = 0;

            string[] entries;
            try
            {
                entries = Directory.GetFileSystemEntries(_tempRoot);
            }
            catch (Exception ex)
            {
                // Cleanup must never crash the relay.
                _logger.LogDebug(ex, "Temp orphan sweep could not enumerate the temp root; will retry next tick");
                return 0;
            }

            foreach (var entry in entries)
            {
                if (_trackedPaths.ContainsKey(entry))
                {
                    continue;
                }

                DateTime lastActivity;
                try
                {
                    lastActivity = GetLastActivityUtc(entry);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Temp orphan sweep could not date {Entry}; leaving it in place", Path.GetFileName(entry));
                    continue;
                }

                if (lastActivity > cutoff)
                {
                    continue;
                }

                try
                {
                    if (Directory.Exists(entry))
                    {
                        Directory.Delete(entry, recursive: true);
                    }
                    else if (File.Exists(entry))
                    {
                        File.Delete(entry);
                    }
                    else
                    {
                        // Neither a file nor a directory any more, for example removed after
                        // enumeration, so it is not counted.
                        continue;
                    }

                    purgedCount++;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Temp orphan sweep could not delete {Entry}; will retry next tick", Path.GetFileName(entry));
                }
            }

            if (purgedCount > 0)
            {
                _logger.LogInformation("Swept {Count} orphaned temp path(s) left by an earlier run", purgedCount);
            }

            return purgedCount;
        }

        private static DateTime GetLastActivityUtc(string path)
        {
            if (Directory.Exists(path))
            {
                // A directory's own timestamps do not advance when something inside it is
                // written, so the newest write among its contents decides whether it is old.
                var newest = Max(Directory.GetCreationTimeUtc(path), Directory.GetLastWriteTimeUtc(path));
                // Reparse points are skipped so links inside a temp directory are not followed,
                // and unreadable entries are skipped instead of throwing.
                foreach (var entry in Directory.EnumerateFileSystemEntries(path, "*", new EnumerationOptions
                         {
                             RecurseSubdirectories = true,
                             IgnoreInaccessible = true,
                             AttributesToSkip = FileAttributes.ReparsePoint,
                         }))
                {
                    newest = Max(newest, File.GetLastWriteTimeUtc(entry));
                }

                return newest;
            }

            // The later of creation and last-write time is used, so a file copied in with an old
            // write time still counts as recent.
            return Max(File.GetCreationTimeUtc(path), File.GetLastWriteTimeUtc(path));
        }

        private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

        private void PurgeAll()
        {
            var purgedCount = 0;
            foreach (var kvp in _trackedPaths)
            {
                if (TryDeletePath(kvp.Key))
                {
                    purgedCount++;
                }
            }

            // Cleared after the loop, so paths that failed to delete are dropped as well and are
            // left for a later orphan sweep.
            _trackedPaths.Clear();

            if (purgedCount > 0)
            {
                _logger.LogInformation("Purged all {Count} tracked temp path(s)", purgedCount);
            }
        }

        /// <summary>
        /// Returns true only when something was deleted; a missing path gives false, and a failed
        /// delete is logged as a warning rather than thrown.
        /// </summary>
        private bool TryDeletePath(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                    return true;
                }

                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete temp path {Path}", Path.GetFileName(path));
            }

            return false;
        }

        /// <summary>
        /// "jpg" becomes ".jpg"; ".jpg" is returned unchanged.
        /// </summary>
        private static string NormalizeExtension(string extension)
        {
            return extension.StartsWith('.')
                ? extension
                : "." + extension;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set first, so a second Dispose does nothing and the create methods throw
            // from then on; the timer goes before the final purge so no new tick starts against
            // the cleared map.
            _disposed = true;
            _purgeTimer?.Dispose();
            _purgeTimer = null;
            PurgeAll();
        }
    }
}
