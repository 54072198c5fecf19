using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Cloud;

namespace QuaroTro.Bridge.Edge.Core.Scoring.Uv;

/// <summary>
/// Accumulates per-jurisdiction UV peak samples and produces live-learned
/// thresholds. After <see cref="MinSamples"/> samples for a jurisdiction, the
/// median is used; fleet profiles (received from cloud) are fed in via
/// <see cref="SetFleetProfile"/> and are used when no local profile exists.
///
/// Implements <see cref="IFraudFeedbackProducer"/> + <see cref="IFleetFeedbackConsumer"/>
/// so the buffered local profiles upload/download through the DI-enumerated
/// collections. The uploaded payload carries LOCAL profiles only -- fleet profiles
/// must not round-trip back up and create a feedback loop. Local and fleet
/// profiles are persisted to disk and reloaded on startup.
/// </summary>
public sealed class UvBaselineTracker : IFraudFeedbackProducer, IFleetFeedbackConsumer, IUvBaselineProfiles
{
    /// <summary>
    /// Number of samples required per jurisdiction before the tracker computes
    /// a stable learned profile. Below this threshold the jurisdiction is
    /// treated as unknown.
    /// </summary>
    public const int MinSamples = 25;

    /// <summary>
    /// Maximum number of samples retained per jurisdiction. Older samples are
    /// discarded FIFO to keep the median responsive to recent conditions.
    /// </summary>
    public const int MaxSamples = 200;

    private readonly ILogger<UvBaselineTracker> _logger;
    private readonly string _baselinePath;
    public UvBaselineTracker(ILogger<UvBaselineTracker> logger)
        : this(logger, DefaultBaselinePath())
    {
    }

    /// <summary>
    /// Sample windows are keyed by the normalized code, so "ca " and "CA" share one window. The
    /// ignore-case comparer is a second guard against case mismatches.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<UvBaselineSample>> _samples = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, LearnedProfile> _localProfiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, LearnedProfile> _fleetProfiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serializes whole-file writes. Without it, two threads recomputing at once could interleave
    /// writes to the same file.
    /// </summary>
    private readonly object _persistLock = new();

    internal UvBaselineTracker(ILogger<UvBaselineTracker> logger, string baselinePath)
    {
        _logger = logger;
        _baselinePath = baselinePath;
        TryLoad();
    }

    public FraudFeedbackChannel Channel => FraudFeedbackChannel.UvProfiles;

    public void MarkUploaded(string uploadedAtUtc, CancellationToken ct) { }

    /// <summary>
    /// Canonical on-disk location for persisted UV baselines under ProgramData.
    /// </summary>
    public static string DefaultBaselinePath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaroTro", "uv_baselines.json");

    /// <summary>
    /// Append a single observation to the running sample window for the given
    /// jurisdiction. When the window crosses <see cref="MinSamples"/>, the
    /// median profile is recomputed and persisted.
    /// </summary>
    /// <param name="jurisdiction">
    /// Jurisdiction code (e.g., "CA", "US-CA", "CA-ON"). Stored case-insensitively.
    /// </param>
    public void AccumulateSample(string jurisdiction, double noiseFloor, double peak)
    {
        if (string.IsNullOrWhiteSpace(jurisdiction))
        {
            return;
        }

        var key = Normalize(jurisdiction);
        // The list itself is the lock object for its jurisdiction, so different jurisdictions
        // never block each other.
        var window = _samples.GetOrAdd(key, _ => []);

        bool recompute;
        lock (window)
        {
            // The window is held at MaxSamples. At 200 samples, the oldest is removed before the
            // new one is added, so the median always covers the latest 200 scans.
            if (window.Count >= MaxSamples)
            {
                window.RemoveAt(0);
            }

            window.Add(new UvBaselineSample { NoiseFloor = noiseFloor, Peak = peak });
            // The decision is taken under the lock, but the recompute runs outside it. This keeps
            // sorting and file I/O off the per-jurisdiction lock.
            recompute = window.Count >= MinSamples;
        }

        if (recompute)
        {
            RecomputeProfile(key);
        }
    }

    /// <summary>
    /// Return the best-available learned profile for <paramref name="jurisdiction"/>.
    /// Local profiles take precedence over fleet-wide profiles. Returns
    /// <c>null</c> when neither source has a profile for that jurisdiction.
    /// </summary>
    public LearnedProfile? GetLearnedProfile(string jurisdiction)
    {
        if (string.IsNullOrWhiteSpace(jurisdiction))
        {
            return null;
        }

        var key = Normalize(jurisdiction);
        // A local profile wins over a fleet profile even when the fleet profile has more samples.
        if (_localProfiles.TryGetValue(key, out var local))
        {
            return local;
        }

        if (_fleetProfiles.TryGetValue(key, out var fleet))
        {
            return fleet;
        }

        return null;
    }

    /// <summary>
    /// Snapshot of locally-computed profiles, suitable for upload to the cloud
    /// feedback endpoint. Returns a defensive copy.
    /// </summary>
    public IReadOnlyDictionary<string, LearnedProfile> LocalProfilesSnapshot() =>
        new Dictionary<string, LearnedProfile>(_localProfiles, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Snapshot of fleet profiles received from the cloud. Returns a defensive
    /// copy.
    /// </summary>
    public IReadOnlyDictionary<string, LearnedProfile> FleetProfilesSnapshot() =>
        new Dictionary<string, LearnedProfile>(_fleetProfiles, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Number of buffered samples for the given jurisdiction. Returns 0 for
    /// unknown jurisdictions.
    /// </summary>
    public int SampleCount(string jurisdiction)
    {
        if (string.IsNullOrWhiteSpace(jurisdiction))
        {
            return 0;
        }

        if (!_samples.TryGetValue(Normalize(jurisdiction), out var window))
        {
            return 0;
        }

        lock (window)
        {
            return window.Count;
        }
    }

    /// <summary>
    /// Apply a fleet-wide profile received from the cloud and persist it.
    /// </summary>
    public void SetFleetProfile(string jurisdiction, double noiseFloor, double peak, int sampleCount)
    {
        if (string.IsNullOrWhiteSpace(jurisdiction))
        {
            return;
        }

        // This is a last-writer-wins overwrite. A later download with the same jurisdiction
        // replaces the earlier one, and each call rewrites the whole file.
        _fleetProfiles[Normalize(jurisdiction)] = new LearnedProfile
        {
            MedianNoiseFloor = noiseFloor,
            MedianPeak = peak,
            SampleCount = sampleCount
        };
        TryPersist();
    }

    public void Apply(FeedbackDownloadResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // A failed or empty download leaves existing fleet profiles untouched rather than clearing
        // them.
        if (!result.Success || string.IsNullOrWhiteSpace(result.UvProfilesJson))
        {
            return;
        }

        try
        {
            using var doc = JsonDocument.Parse(result.UvProfilesJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            var applied = 0;
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // Entries without a string jurisdiction are skipped one by one, so a single bad
                // row does not reject the rest of the batch.
                var jurisdiction = item.TryGetProperty("jurisdiction", out var jEl) && jEl.ValueKind == JsonValueKind.String
                    ? jEl.GetString()
                    : null;

                if (string.IsNullOrWhiteSpace(jurisdiction))
                {
                    continue;
                }

                // Missing or non-numeric fields read as 0 rather than failing. Only the peak is
                // checked afterwards.
                var noiseFloor = ReadDouble(item, "median_noise_floor");
                var peak = ReadDouble(item, "median_peak");
                var sampleCount = ReadInt(item, "sample_count");

                // A non-positive peak (including the 0 that ReadDouble returns for a missing
                // field) is skipped rather than stored as a profile.
                if (peak <= 0)
                {
                    continue;
                }

                SetFleetProfile(jurisdiction, noiseFloor, peak, sampleCount);
                applied++;
            }

            _logger.LogInformation("Applied {Count} fleet UV profiles from cloud download", applied);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to apply fleet UV profiles from download payload");
        }
    }

    public string? DrainPendingJson(string? lastUploadUtc, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Only local profiles are uploaded, so fleet data received from the cloud is never sent
        // back up. Unlike the telemetry buffer, nothing is cleared here: every call resends the
        // full current set.
        if (_localProfiles.IsEmpty)
        {
            return null;
        }

        // Rows are sorted by key with an ordinal comparer so identical profile sets serialize to
        // identical JSON.
        var rows = _localProfiles
            .OrderBy(static kvp => kvp.Key, StringComparer.Ordinal)
            .Select(kvp => new FleetRow(
                Jurisdiction: kvp.Key,
                MedianNoiseFloor: kvp.Value.MedianNoiseFloor,
                MedianPeak: kvp.Value.MedianPeak,
                SampleCount: kvp.Value.SampleCount))
            .ToArray();

        if (rows.Length == 0)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Serialize(rows, WireOpts);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to serialize UV profiles batch");
            return null;
        }
    }

    private void RecomputeProfile(string key)
    {
        if (!_samples.TryGetValue(key, out var window))
        {
            return;
        }

        UvBaselineSample[] snapshot;
        lock (window)
        {
            // This is re-checked under the lock because the window may have changed since
            // AccumulateSample decided to recompute.
            if (window.Count < MinSamples)
            {
                return;
            }
            // The snapshot is copied so the medians are computed outside the lock while other
            // threads keep appending.
            snapshot = [.. window];
        }

        var noiseFloors = snapshot.Select(s => s.NoiseFloor);
        var peaks = snapshot.Select(s => s.Peak);

        // Noise-floor and peak medians are taken independently, so the pair need not come from the
        // same scan.
        _localProfiles[key] = new LearnedProfile
        {
            MedianNoiseFloor = Median(noiseFloors),
            MedianPeak = Median(peaks),
            SampleCount = snapshot.Length
        };

        TryPersist();
    }

    private void TryPersist()
    {
        lock (_persistLock)
        {
            try
            {
                // Both maps are written together on every persist. A single file holds the
                // complete state, and TryLoad restores both.
                var payload = new PersistedState
                {
                    Local = _localProfiles.ToDictionary(
                        static kvp => kvp.Key,
                        static kvp => kvp.Value,
                        StringComparer.OrdinalIgnoreCase),
                    Fleet = _fleetProfiles.ToDictionary(
                        static kvp => kvp.Key,
                        static kvp => kvp.Value,
                        StringComparer.OrdinalIgnoreCase),
                    UpdatedUtc = DateTime.UtcNow.ToString("O")
                };

                var directory = Path.GetDirectoryName(_baselinePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // This is a direct overwrite, not a write-then-rename. A failure is logged and the
                // in-memory profiles stay authoritative until the next persist.
                File.WriteAllText(_baselinePath, JsonSerializer.Serialize(payload, WriteOpts));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to persist UV baselines to {Path}", _baselinePath);
            }
        }
    }

    private void TryLoad()
    {
        try
        {
            // A missing, blank or unreadable file leaves the tracker empty. The constructor never
            // throws because of the file.
            if (!File.Exists(_baselinePath))
            {
                return;
            }

            var raw = File.ReadAllText(_baselinePath);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            var state = JsonSerializer.Deserialize<PersistedState>(raw);
            if (state is null)
            {
                return;
            }

            if (state.Local is not null)
            {
                foreach (var kvp in state.Local)
                {
                    // Keys are re-normalized on load, so a hand-edited or older file with
                    // lowercase keys still matches lookups.
                    _localProfiles[Normalize(kvp.Key)] = kvp.Value;
                }
            }

            if (state.Fleet is not null)
            {
                foreach (var kvp in state.Fleet)
                {
                    _fleetProfiles[Normalize(kvp.Key)] = kvp.Value;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load UV baselines from {Path}; starting fresh", _baselinePath);
        }
    }

    private static double Median(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        if (sorted.Length == 0)
        {
            // An empty input returns 0. RecomputeProfile never reaches this because it requires at
            // least MinSamples entries.
            return 0d;
        }

        // For an even count the two middle values are averaged: [1, 3, 5, 9] gives (3 + 5) / 2 =
        // 4. For an odd count the middle value is taken: [1, 3, 5] gives 3.
        var mid = sorted.Length / 2;
        if (sorted.Length % 2 != 0)
        {
            return sorted[mid];
        }
        return (sorted[mid - 1] + sorted[mid]) / 2.0;
    }

    private static double ReadDouble(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var el))
        {
            return 0d;
        }
        return el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var value) ? value : 0d;
    }

    private static int ReadInt(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var el))
        {
            return 0;
        }
        // Non-integer or out-of-range counts such as 2.5 or 3e10 read as 0.
        return el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var value) ? value : 0;
    }

    private static string Normalize(string key) => key.Trim().ToUpperInvariant();

    /// <summary>
    /// A null naming policy means only the JsonPropertyName attributes shape the output. The disk
    /// file is indented and the wire payload is compact.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOpts = new() { PropertyNamingPolicy = null, WriteIndented = true };
    private static readonly JsonSerializerOptions WireOpts = new() { PropertyNamingPolicy = null, WriteIndented = false };

    internal sealed class UvBaselineSample
    {
        public double NoiseFloor { get; set; }
        public double Peak { get; set; }
    }

    /// <summary>
    /// Per-jurisdiction learned peak profile.
    /// </summary>
    public sealed class LearnedProfile
    {
        [JsonPropertyName("median_noise_floor")]
        public double MedianNoiseFloor { get; set; }

        [JsonPropertyName("median_peak")]
        public double MedianPeak { get; set; }

        [JsonPropertyName("sample_count")]
        public int SampleCount { get; set; }
    }


    private sealed record FleetRow(
        [property: JsonPropertyName("jurisdiction")] string Jurisdiction,
        [property: JsonPropertyName("median_noise_floor")] double MedianNoiseFloor,
        [property: JsonPropertyName("median_peak")] double MedianPeak,
        [property: JsonPropertyName("sample_count")] int SampleCount);

    private sealed class PersistedState
    {
        [JsonPropertyName("local")]
        public Dictionary<string, LearnedProfile>? Local { get; set; }

        [JsonPropertyName("fleet")]
        public Dictionary<string, LearnedProfile>? Fleet { get; set; }

        [JsonPropertyName("updated_utc")]
        public string? UpdatedUtc { get; set; }
    }
}
