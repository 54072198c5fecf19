/*
 * Keeps IR fleet baselines keyed by jurisdiction and scanner family in a concurrent dictionary.
 * The constructor fills it from a JSON file, and Apply merges profiles from a cloud feedback
 * download. Apply skips malformed entries, overwrites matching keys, and rewrites the whole file
 * only when at least one entry was taken. Reads and writes both build keys through Key, so lookups
 * match no matter how callers space or case the inputs. Load, parse and persist failures are
 * logged rather than thrown.
 */
using System.Collections.Concurrent;
using System.Globalization;
using QuaroTro.Bridge.Edge.Core.Cloud;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace QuaroTro.Bridge.Edge.Core.Scoring.Ir;

/// <summary>
/// Per-fleet IR baselines downloaded from cloud — read-only on the edge.
/// </summary>
public sealed class IrFleetBaselineStore : IFleetFeedbackConsumer, IIrFleetBaselines
{
    /// <summary>
    /// The ignore-case comparer also makes the scanner-family half of the key case-insensitive,
    /// even though Key only upper-cases the jurisdiction.
    /// </summary>
    private readonly ConcurrentDictionary<string, IrFleetProfile> _profiles = new(
        StringComparer.OrdinalIgnoreCase);
    private readonly ILogger<IrFleetBaselineStore> _logger;
    private readonly string _path;
    /// <summary>
    /// Stops concurrent Apply calls from writing the file at the same time; the dictionary needs no
    /// lock of its own.
    /// </summary>
    private readonly object _persistLock = new();

    /// <summary>
    /// The null naming policy keeps the C# property names unless a JsonPropertyName attribute sets
    /// one, as it does on the profile and on PersistedState.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOpts = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = true,
    };

    private sealed class PersistedState
    {
        [System.Text.Json.Serialization.JsonPropertyName("profiles")]
        public Dictionary<string, IrFleetProfile> Profiles { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("updated_utc")]
        public string UpdatedUtc { get; set; }
    }

    public IrFleetBaselineStore(ILogger<IrFleetBaselineStore> logger)
        : this(logger, DefaultPath())
    {
    }

    /// <summary>
    /// Loading runs in the constructor, so a missing, empty or unreadable file leaves an empty
    /// store that is still usable.
    /// </summary>
    internal IrFleetBaselineStore(ILogger<IrFleetBaselineStore> logger, string path)
    {
        _logger = logger;
        _path = path;
        TryLoad();
    }

    public static string DefaultPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaroTro",
            "ir_fleet_baselines.json");

    /// <summary>
    /// Returns null both for blank inputs and for keys with no profile, so callers must handle a
    /// missing baseline.
    /// </summary>
    public IrFleetProfile GetProfile(string jurisdiction, string scannerFamily)
    {
        if (string.IsNullOrWhiteSpace(jurisdiction) || string.IsNullOrWhiteSpace(scannerFamily))
        {
            return null;
        }

        return _profiles.TryGetValue(Key(jurisdiction, scannerFamily), out var p)
            ? p
            : null;
    }

    /// <summary>
    /// Returns a copy, so later Apply writes do not show up in a dictionary that a caller is still
    /// enumerating.
    /// </summary>
    public IReadOnlyDictionary<string, IrFleetProfile> Snapshot() =>
        new Dictionary<string, IrFleetProfile>(_profiles, StringComparer.OrdinalIgnoreCase);

    public void Apply(FeedbackDownloadResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A failed or empty download leaves the existing profiles untouched; nothing is ever
        // cleared.
        if (!result.Success || string.IsNullOrWhiteSpace(result.IrProfilesJson))
        {
            return;
        }

        try
        {
            using var doc = JsonDocument.Parse(result.IrProfilesJson);
            // A root that is not an array is ignored without a log entry.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            int applied = 0;
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var j = ReadString(item, "jurisdiction");
                var f = ReadString(item, "scanner_family");
                if (string.IsNullOrWhiteSpace(j) || string.IsNullOrWhiteSpace(f))
                {
                    continue;
                }

                // An entry whose jurisdiction equals "UNKNOWN" in any case is never stored.
                if (string.Equals(j, "UNKNOWN", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // ReadInt returns 0 for a missing or unparsable count, so such entries are
                // skipped. For example, "12" as a string is read as 12, but 12.5 fails
                // TryGetInt32, gives 0, and the entry is dropped.
                int samples = ReadInt(item, "sample_count");
                if (samples <= 0)
                {
                    continue;
                }

                // Replaces the whole profile for the key; any average missing from the entry
                // becomes 0.0, not the old value.
                _profiles[Key(j, f)] = new IrFleetProfile
                {
                    SampleCount = samples,
                    AvgConsistency = ReadDouble(item, "avg_consistency"),
                    AvgCorrelation = ReadDouble(item, "avg_correlation"),
                    AvgIrMean = ReadDouble(item, "avg_ir_mean"),
                    AvgIrStd = ReadDouble(item, "avg_ir_std"),
                };
                applied++;
            }

            // A payload in which every entry was skipped does not rewrite the file.
            if (applied > 0)
            {
                TryPersist();
                _logger.LogInformation("Applied {Count} fleet IR profiles from cloud download", applied);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to apply fleet IR profiles from download payload");
        }
    }

    private void TryPersist()
    {
        lock (_persistLock)
        {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Writes every profile in memory, including those loaded at startup, together with a
            // round-trip ISO 8601 UTC stamp.
            var state = new PersistedState
            {
                Profiles = _profiles.ToDictionary(
                    kvp => kvp.Key,
                    kvp => kvp.Value,
                    StringComparer.OrdinalIgnoreCase),
                UpdatedUtc = DateTime.UtcNow.ToString("O"),
            };

            File.WriteAllText(_path, JsonSerializer.Serialize(state, WriteOpts));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist fleet IR baselines to {File}", Path.GetFileName(_path));
        }
        }
    }

    private void TryLoad()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return;
            }

            var json = File.ReadAllText(_path);
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            // Uses default options, so the property names in the file must match the attributes
            // exactly; the values are then copied into the ignore-case dictionary.
            var state = JsonSerializer.Deserialize<PersistedState>(json);
            if (state?.Profiles == null)
            {
                return;
            }

            foreach (var kvp in state.Profiles)
            {
                // Stored keys are taken as-is rather than passed through Key again, because they
                // were built by Key when they were written.
                _profiles[kvp.Key] = kvp.Value;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load fleet IR baselines from {File}; starting fresh", Path.GetFileName(_path));
        }
    }

    private static string Key(string jurisdiction, string scannerFamily)
    {
        // Example: ("on ", " fam1") becomes "ON|fam1".
        return jurisdiction.Trim().ToUpperInvariant() + "|" + scannerFamily.Trim();
    }

    private static string ReadString(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return el.GetString();
    }

    /// <summary>
    /// Accepts a JSON number or an invariant-culture numeric string and returns 0.0 otherwise; for
    /// example, "1,5" fails because Float does not allow a comma.
    /// </summary>
    private static double ReadDouble(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var el))
        {
            return 0.0;
        }

        if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var d))
        {
            return d;
        }

        if (el.ValueKind == JsonValueKind.String
            && double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
        {
            return d;
        }

        return 0.0;
    }

    private static int ReadInt(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var el))
        {
            return 0;
        }

        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var i))
        {
            return i;
        }

        if (el.ValueKind == JsonValueKind.String
            && int.TryParse(el.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
        {
            return i;
        }

        return 0;
    }
}
