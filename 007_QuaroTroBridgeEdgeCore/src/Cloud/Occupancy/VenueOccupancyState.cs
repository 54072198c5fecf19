/*
 * Keeps the latest venue occupancy snapshot for the edge in memory. It writes the snapshot to a
 * JSON file on every Apply and reads that file back during construction, so a restart begins from
 * the last applied value. Reads go through a lock, and Changed is raised after each Apply or Clear
 * so listeners can refresh. File access is serialized on a separate lock. Any I/O or JSON failure
 * is logged rather than thrown, which leaves the in-memory value as it was.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud.Occupancy;

/// <summary>
/// Edge cache of last successful occupancy GET/adjust/reset. Persisted to disk and restored on start.
/// </summary>
public sealed class VenueOccupancyState
{
    private readonly string _persistPath;
    private readonly ILogger<VenueOccupancyState>? _logger;
    /// <summary>
    /// _gate guards only the _snapshot field, and _persistLock serializes file access, so Snapshot
    /// readers never wait on disk writes.
    /// </summary>
    private readonly object _gate = new();
    private readonly object _persistLock = new();
    private VenueOccupancySnapshot? _snapshot;

    public VenueOccupancyState()
        : this(ResolveDefaultPersistPath(), logger: null) { }

    public VenueOccupancyState(ILogger<VenueOccupancyState> logger)
        : this(ResolveDefaultPersistPath(), logger) { }

    /// <summary>
    /// The public constructors pass the default path, while this one accepts any path. The restore
    /// runs before anyone can subscribe to Changed, so loading raises no event.
    /// </summary>
    internal VenueOccupancyState(string persistPath, ILogger<VenueOccupancyState>? logger = null)
    {
        _persistPath = persistPath;
        _logger = logger;
        LoadPersistedSnapshot();
    }

    public event EventHandler? Changed;

    public VenueOccupancySnapshot? Snapshot
    {
        get
        {
            lock (_gate)
                return _snapshot;
        }
    }

    public bool IsDockWidgetVisible
    {
        get
        {
            var s = Snapshot;
            return s is { Settings.Enabled: true, Settings.ShowOnDock: true };
        }
    }

    public void Apply(VenueOccupancySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (_gate)
            _snapshot = snapshot;

        // The write happens after the in-memory swap and outside _gate. Changed fires whether or
        // not the write succeeded.
        PersistSnapshot(snapshot);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Clear the in-memory snapshot.</summary>
    public void Clear()
    {
        // Only memory is cleared. The file on disk stays, so the next construction restores the
        // last applied snapshot.
        lock (_gate)
            _snapshot = null;

        Changed?.Invoke(this, EventArgs.Empty);
    }

    internal static string ResolveDefaultPersistPath()
    {
        // The default location is a fixed subfolder of the machine-wide application data folder.
        var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(root, "QuaroTro", "venue-occupancy.json");
    }

    private void LoadPersistedSnapshot()
    {
        try
        {
            lock (_persistLock)
            {
                // A missing or blank file, a JSON null, or a record whose ToSnapshot returns null
                // all leave the state empty until a live snapshot is applied.
                if (!File.Exists(_persistPath))
                    return;

                var json = File.ReadAllText(_persistPath);
                if (string.IsNullOrWhiteSpace(json))
                    return;

                var persisted = JsonSerializer.Deserialize<PersistedVenueOccupancy>(json, PersistOptions);
                if (persisted is null)
                    return;

                var snapshot = persisted.ToSnapshot();
                if (snapshot is null)
                    return;

                lock (_gate)
                    _snapshot = snapshot;
            }

            _logger?.LogInformation(
                "Restored last venue occupancy snapshot from disk (count={Count})",
                Snapshot?.CurrentCount);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to restore persisted venue occupancy from {Path}; waiting for live GET", Path.GetFileName(_persistPath));
        }
    }

    private void PersistSnapshot(VenueOccupancySnapshot snapshot)
    {
        try
        {
            lock (_persistLock)
            {
                var dir = Path.GetDirectoryName(_persistPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var dto = PersistedVenueOccupancy.FromSnapshot(snapshot);
                var json = JsonSerializer.Serialize(dto, PersistOptions);
                // The JSON is written to a ".tmp" sibling first and then swapped over the target,
                // with Replace if the target exists and Move if not. A failed write therefore
                // never leaves a half-written target file.
                var tempPath = _persistPath + ".tmp";
                File.WriteAllText(tempPath, json);
                if (File.Exists(_persistPath))
                    File.Replace(tempPath, _persistPath, null);
                else
                    File.Move(tempPath, _persistPath);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to persist venue occupancy snapshot to {Path}", Path.GetFileName(_persistPath));
        }
    }

    private static readonly JsonSerializerOptions PersistOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
