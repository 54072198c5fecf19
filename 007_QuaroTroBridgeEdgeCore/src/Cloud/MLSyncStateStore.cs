using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Default <see cref="IMLSyncStateStore"/> that persists the
/// upload + download watermarks to a small JSON file under
/// <c>%ProgramData%\QuaroTro\fraud_models\ml_sync_state.json</c>.
/// </summary>
public sealed class MLSyncStateStore : IMLSyncStateStore
{
    /// <summary>
    /// A null naming policy keeps the C# property names, so the file's keys must match
    /// MLSyncState's members exactly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
    };

    private readonly string _statePath;
    private readonly ILogger<MLSyncStateStore> _logger;
    /// <summary>
    /// The lock orders reads and writes within this instance only; it does nothing for other
    /// instances or processes sharing the file.
    /// </summary>
    private readonly object _ioLock = new();

    /// <summary>
    /// DI-wired path-default constructor. Always reads
    /// <see cref="DefaultStatePath"/>; tests construct via the
    /// path-override overload below.
    /// </summary>
    public MLSyncStateStore(ILogger<MLSyncStateStore> logger)
        : this(DefaultStatePath(), logger)
    {
    }

    /// <summary>Test-only constructor that pins the state file path so each
    /// test gets a fresh isolated directory rather than sharing the real
    /// ProgramData watermark file across runs.</summary>
    internal MLSyncStateStore(string statePath, ILogger<MLSyncStateStore> logger)
    {
        _statePath = statePath;
        _logger = logger;
    }

    /// <summary>
    /// Resolves the canonical state-file path.
    /// </summary>
    public static string DefaultStatePath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaroTro",
            "fraud_models",
            "ml_sync_state.json");

    /// <summary>
    /// Never throws. A missing, blank, null-literal or corrupt file each give an empty state, which
    /// makes uploads and downloads start over from the beginning.
    /// </summary>
    public MLSyncState Load()
    {
        lock (_ioLock)
        {
            try
            {
                if (!File.Exists(_statePath))
                {
                    return new MLSyncState(null, null);
                }

                string json = File.ReadAllText(_statePath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new MLSyncState(null, null);
                }

                return JsonSerializer.Deserialize<MLSyncState>(json, JsonOpts)
                       ?? new MLSyncState(null, null);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "ml_sync_state.json unreadable; treating as fresh install");
                return new MLSyncState(null, null);
            }
        }
    }

    /// <summary>
    /// Never throws, so a failed write is invisible to callers. The hosted service still resets
    /// ConsecutiveFailures even if the watermark did not persist.
    /// </summary>
    public void Save(MLSyncState state)
    {
        lock (_ioLock)
        {
            try
            {
                string? dir = Path.GetDirectoryName(_statePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                string json = JsonSerializer.Serialize(state, JsonOpts);
                // The file is overwritten in place, so an interrupted write can leave a partial
                // file, which Load then reads as a fresh install.
                File.WriteAllText(_statePath, json);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Failed to persist ml_sync_state.json");
            }
        }
    }
}
