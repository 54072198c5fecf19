using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Configuration;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Local calibration-corpus governor driven by <see cref="PostUploadCleanupOptions"/>: every Nth
/// session (chosen by a stable hash of its id, so retries agree) is retained, and the corpus
/// directory (one folder per session) is trimmed by age, session count and disk budget.
/// </summary>
public sealed class CalibrationRetentionGovernor : ICalibrationRetentionGovernor
{
    private readonly PostUploadCleanupOptions _options;
    private readonly ILogger _logger;
    private readonly TimeProvider _timeProvider;

    public CalibrationRetentionGovernor(PostUploadCleanupOptions options, ILogger logger, TimeProvider timeProvider)
    {
        _options = options;
        _logger = logger;
        _timeProvider = timeProvider;
    }

    /// <summary>32-bit FNV-1a of the id's UTF-16 code units; the same id always hashes alike.</summary>
    public static uint StableHash(string value)
    {
        var hash = 2166136261u;
        foreach (var c in value)
        {
            hash = (hash ^ c) * 16777619u;
        }

        return hash;
    }

    public bool ShouldRetain(string sessionId)
        => _options.RetainRawForCalibration
           && !string.IsNullOrEmpty(sessionId)
           && StableHash(sessionId) % (uint)_options.EffectiveCalibrationSampleEveryNth == 0;

    public void EnforceQuotas()
    {
        var root = _options.ResolveCalibrationDirectory();
        if (!Directory.Exists(root))
            return;

        try
        {
            var cutoff = _timeProvider.GetUtcNow().UtcDateTime.AddHours(-_options.EffectiveCalibrationRetentionHours);
            var sessions = new DirectoryInfo(root).GetDirectories()
                .Select(d => (Dir: d, Bytes: d.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)))
                .OrderBy(s => s.Dir.LastWriteTimeUtc)
                .ToList();

            var totalBytes = sessions.Sum(s => s.Bytes);
            var removed = 0;
            foreach (var (dir, bytes) in sessions)
            {
                var remaining = sessions.Count - removed;
                var overAge = dir.LastWriteTimeUtc < cutoff;
                if (!overAge
                    && remaining <= _options.EffectiveMaxCalibrationSessions
                    && totalBytes <= _options.EffectiveMaxCalibrationBytes)
                {
                    break;
                }

                dir.Delete(recursive: true);
                removed++;
                totalBytes -= bytes;
            }

            if (removed > 0)
            {
                _logger.LogInformation("Calibration corpus trimmed: {Removed} session(s) removed, {Remaining} kept", removed, sessions.Count - removed);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Calibration corpus quota enforcement failed");
        }
    }
}
