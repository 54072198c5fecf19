using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Detects crash-spiral conditions. Tracks startup timestamps in a sentinel file;
/// if N startups occur within a configured window, the startup is reported as a
/// spiral so the caller can hold a cool-down before continuing.
/// </summary>
public sealed class CrashRecovery
{
    private readonly ILogger<CrashRecovery> _logger;

    private readonly string _sentinelPath;
    private readonly IReadOnlyList<string> _legacyPaths;
    private readonly int _crashThreshold;
    private readonly TimeSpan _crashWindow;
    private readonly TimeSpan _cleanUptimeDelay;
    private readonly TimeSpan _spiralCooldown;
    private readonly Func<bool> _isDebuggerAttached;
    private bool _isDirtyShutdown;

    /// <summary>
    /// The canonical file name. The legacy name is only read for migration and then deleted.
    /// </summary>
    internal const string SentinelFileName = "crash_spiral.json";
    internal const string LegacyEdgeSentinelFileName = "crash_sentinel.json";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegisterApplicationRestart(
        [MarshalAs(UnmanagedType.LPWStr)] string? pszCommandLine,
        int dwFlags);

    /// <summary>
    /// Canonical directory for the shared crash sentinel: <c>%ProgramData%\QuaroTro</c>.
    /// </summary>
    public static string ResolveDefaultSentinelDirectory() =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaroTro");

    /// <summary>
    /// The defaults flag 5 startups within 10 minutes, clear the sentinel after 60 s of uptime and
    /// hold a 300 s cool-down. Only the default directory also scans AppContext.BaseDirectory for
    /// legacy files.
    /// </summary>
    public CrashRecovery(
        ILogger<CrashRecovery> logger,
        string? sentinelDirectory = null,
        int crashThreshold = 5,
        int crashWindowMinutes = 10,
        int cleanUptimeSeconds = 60,
        int spiralCooldownSeconds = 300,
        Func<bool>? isDebuggerAttached = null)
        : this(
            logger,
            sentinelDirectory ?? ResolveDefaultSentinelDirectory(),
            // When the caller supplies an explicit directory (migration-seam tests),
            // don't pull in real legacy InstallDir sentinels from disk.
            sentinelDirectory is null ? AppContext.BaseDirectory : null,
            crashThreshold,
            crashWindowMinutes,
            cleanUptimeSeconds,
            spiralCooldownSeconds,
            isDebuggerAttached)
    {
    }

    /// <summary>
    /// Full-control constructor — <paramref name="legacyInstallDirectory"/> exists so
    /// the one-time migration seam can be exercised against a scratch directory
    /// without touching the real install folder.
    /// </summary>
    internal CrashRecovery(
        ILogger<CrashRecovery> logger,
        string sentinelDirectory,
        string? legacyInstallDirectory,
        int crashThreshold,
        int crashWindowMinutes,
        int cleanUptimeSeconds,
        int spiralCooldownSeconds = 300,
        Func<bool>? isDebuggerAttached = null)
    {
        _logger = logger;
        _sentinelPath = System.IO.Path.Combine(sentinelDirectory, SentinelFileName);

        // One-time migration seam: prefer the canonical ProgramData sentinel;
        // adopt legacy per-install sentinels (this folder's Edge-era name, then
        // install-dir paths at either name) when present. Startup-bomb defense
        // must survive the Edge -> Toolkit rename and the folder move.
        List<string> legacy = [System.IO.Path.Combine(sentinelDirectory, LegacyEdgeSentinelFileName)];
        // The install directory adds legacy paths only when it differs from the sentinel
        // directory. The comparison ignores case and trailing separators, so the canonical file is
        // never listed as its own legacy source.
        if (legacyInstallDirectory is not null
            && !string.Equals(
                System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(legacyInstallDirectory)),
                System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(sentinelDirectory)),
                StringComparison.OrdinalIgnoreCase))
        {
            legacy.Add(System.IO.Path.Combine(legacyInstallDirectory, SentinelFileName));
            legacy.Add(System.IO.Path.Combine(legacyInstallDirectory, LegacyEdgeSentinelFileName));
        }

        _legacyPaths = legacy;
        _crashThreshold = crashThreshold;
        _crashWindow = TimeSpan.FromMinutes(crashWindowMinutes);
        _cleanUptimeDelay = TimeSpan.FromSeconds(cleanUptimeSeconds);
        // A negative cool-down is clamped to zero.
        _spiralCooldown = TimeSpan.FromSeconds(Math.Max(0, spiralCooldownSeconds));

        _isDebuggerAttached = isDebuggerAttached ?? (() => Debugger.IsAttached);
    }

    /// <summary>
    /// Returns false on non-Windows platforms. Otherwise it returns true only when
    /// RegisterApplicationRestart reports S_OK (0).
    /// </summary>
    public static bool RegisterRestart(string commandLine = "", int flags = 0)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return false;
        }

        return RegisterApplicationRestart(commandLine, flags) == 0;
    }

    /// <summary>
    /// Did the previous run die unclean within the crash-spiral window?
    /// Computed inside <see cref="RecordStartup"/> from sentinel state — true iff
    /// at least one prior startup timestamp is still recent.
    /// </summary>
    public bool IsDirtyShutdown => _isDirtyShutdown;

    /// <summary>
    /// Returns false only for a detected spiral; every other path, including errors, lets startup
    /// continue. With threshold 5 and window 10 min, five entries in the last 10 minutes return
    /// false. Four entries get this boot appended, so five are saved.
    /// </summary>
    public bool RecordStartup()
    {
        // Under an attached debugger no relauncher is armed, so skip BOTH the
        // spiral check and the sentinel write: test traffic must not count.
        if (_isDebuggerAttached())
        {
            _logger.LogInformation(
                "Debugger attached — crash-spiral brake disabled and this boot is not recorded "
                + "(no relauncher is armed under a debugger); launch the exe directly to exercise it");
            return true;
        }

        try
        {
            var sentinel = LoadSentinel();
            var cutoff = DateTime.UtcNow - _crashWindow;
            // Entries older than the window are dropped here and therefore vanish at the next
            // save.
            var recentStartups = sentinel.Where(t => t >= cutoff).ToList();

            // Any recent startup means the prior run did NOT exit cleanly (clean
            // exits clear the sentinel via MarkCleanRestart / ClearSentinelAfterCleanUptimeAsync).
            _isDirtyShutdown = recentStartups.Count > 0;

            // A spiral returns before saving, so this boot is not appended. The caller waits
            // SpiralCooldown and then calls ClearSpiralAndRecordBoot.
            if (recentStartups.Count >= _crashThreshold)
            {
                _logger.LogCritical(
                    "Crash spiral detected: {Count} startups within {Window} minutes. Threshold is {Threshold}. Holding {Cooldown}s before starting anyway.",
                    recentStartups.Count, _crashWindow.TotalMinutes, _crashThreshold, _spiralCooldown.TotalSeconds);
                return false;
            }

            recentStartups.Add(DateTime.UtcNow);
            SaveSentinel(recentStartups);

            _logger.LogInformation(
                "Startup recorded in crash sentinel ({Count} recent entries within {Window}m window; dirtyShutdown={Dirty})",
                recentStartups.Count, _crashWindow.TotalMinutes, _isDirtyShutdown);
            return true;
        }
        catch (Exception ex)
        {
            // Unreadable or corrupt sentinel state fails open. IsDirtyShutdown then keeps its
            // prior value.
            _logger.LogWarning(ex, "Crash sentinel check failed — continuing startup");
            return true;
        }
    }

    /// <summary>Cool-down applied between detecting a crash spiral and
    /// continuing anyway.</summary>
    public TimeSpan SpiralCooldown => _spiralCooldown;

    /// <summary>
    /// Reset the sentinel to a single just-now entry and continue startup.
    /// Called after a forced crash-spiral cool-down: the sentinel
    /// must be written BEFORE the slow startup work begins, otherwise a KILL
    /// during that work would re-trigger the spiral detection on the next
    /// launch. Clean exits still clear via <see cref="MarkCleanRestart"/> /
    /// <see cref="ClearSentinelAfterCleanUptimeAsync"/>.
    /// </summary>
    public void ClearSpiralAndRecordBoot()
    {
        try
        {
            // Replaces the whole history with one entry, so the next boot starts far below the
            // threshold.
            SaveSentinel([DateTime.UtcNow]);
            _logger.LogWarning("Crash-spiral cool-down complete; sentinel reset and startup is continuing");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not reset crash sentinel after cool-down — continuing startup anyway");
        }
    }

    public void MarkCleanRestart()
    {
        try
        {
            // Only the canonical file is removed here; legacy files stay until
            // ClearSentinelAfterCleanUptimeAsync runs.
            if (File.Exists(_sentinelPath))
            {
                File.Delete(_sentinelPath);
                _logger.LogInformation("Crash sentinel cleared on user-initiated restart");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not delete crash sentinel on clean restart — next boot may apply wdapi drain sleep");
        }
    }

    public async Task ClearSentinelAfterCleanUptimeAsync(CancellationToken ct)
    {
        try
        {
            // If cancelled before the delay elapses, the sentinel stays, so this run still counts
            // toward the window.
            await Task.Delay(_cleanUptimeDelay, ct);
            if (File.Exists(_sentinelPath))
            {
                File.Delete(_sentinelPath);
                _logger.LogInformation("Crash sentinel cleared after {Seconds}s of clean uptime",
                    _cleanUptimeDelay.TotalSeconds);
            }

            foreach (var legacy in _legacyPaths)
            {
                if (File.Exists(legacy))
                {
                    TryDeleteLegacy(legacy);
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Clean uptime wait cancelled — sentinel retained");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear crash sentinel");
        }
    }

    private List<DateTime> LoadSentinel()
    {
        if (File.Exists(_sentinelPath))
        {
            // An existing canonical file always wins over legacy files. A JSON null yields an
            // empty list, while corrupt JSON throws into RecordStartup's catch.
            return JsonSerializer.Deserialize<List<DateTime>>(File.ReadAllText(_sentinelPath)) ?? [];
        }

        // Legacy paths are tried in list order. The first readable one is adopted, and unreadable
        // ones are skipped.
        foreach (var legacy in _legacyPaths)
        {
            if (!File.Exists(legacy))
            {
                continue;
            }

            try
            {
                var adopted = JsonSerializer.Deserialize<List<DateTime>>(File.ReadAllText(legacy)) ?? [];
                _logger.LogInformation(
                    "Migrating {Count} entries from legacy sentinel {Legacy} to canonical {Canonical}",
                    adopted.Count, System.IO.Path.GetFileName(legacy), SentinelFileName);

                // Best-effort cleanup of the adopted legacy file so later reads find
                // the canonical file directly; if this fails every boot re-adopts
                // harmlessly (current boot is appended before the first save).
                TryDeleteLegacy(legacy);

                return adopted;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read legacy sentinel {Legacy}; treating as empty",
                    System.IO.Path.GetFileName(legacy));
            }
        }

        return [];
    }

    private void TryDeleteLegacy(string legacyPath)
    {
        try
        {
            File.Delete(legacyPath);
        }
        catch (Exception ex)
        {
            // Non-fatal: the canonical file now takes precedence, so a legacy
            // leftover is harmless. Logged as debug because an undeletable
            // legacy file (e.g. admin-owned InstallDir) must not spam boots.
            _logger.LogDebug(ex, "Could not delete legacy sentinel {Legacy} after migration; the canonical file now takes precedence",
                System.IO.Path.GetFileName(legacyPath));
        }
    }

    private void SaveSentinel(List<DateTime> entries)
    {
        var dir = System.IO.Path.GetDirectoryName(_sentinelPath);
        if (dir is not null)
        {
            // The ProgramData subfolder may not exist before the first save.
            Directory.CreateDirectory(dir);
        }

        var json = JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true });
        // Overwrites the whole file with the current in-window list.
        File.WriteAllText(_sentinelPath, json);
    }
}
