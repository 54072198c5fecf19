/*
 * Holds a replaceable scoring model and turns it into per-check weight multipliers clamped to
 * 0.5–2. The model is loaded from a JSON file at construction, replaced and written back by
 * ApplyModel, and read by GetWeightMultipliers, with a lock guarding the shared model reference.
 * Multipliers come from explicit per-check values when present, otherwise from a five-weight
 * vector normalized by NormalizeToMultipliers. A jurisdiction entry can then override individual
 * checks.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

public sealed class AdaptiveScorerModel
{
    public int Version { get; init; }
    public string? TrainedAtUtc { get; init; }
    public float Intercept { get; init; }
    public float[] Weights { get; init; } = Array.Empty<float>();
    public string[] FeatureOrder { get; init; } = Array.Empty<string>();

    public Dictionary<string, float>? CheckMultipliers { get; init; }

    /// <summary>
    /// For a nested jurisdiction model only its CheckMultipliers are consulted; its other fields
    /// are ignored.
    /// </summary>
    public Dictionary<string, AdaptiveScorerModel>? ByJurisdiction { get; init; }

    public string? Source { get; init; }
}

public sealed class AdaptiveScorer : IAdaptiveScorer
{
    public const float MinMultiplier = 0.5f;
    public const float MaxMultiplier = 2f;

    private readonly ILogger<AdaptiveScorer> _logger;
    private readonly string _modelPath;

    private readonly object _gate = new();
    /// <summary>
    /// Version 0 means no model was loaded: with no multipliers and no weights, every check gets
    /// multiplier 1.
    /// </summary>
    private AdaptiveScorerModel _model = new() { Version = 0 };

    /// <summary>
    /// Every name starts at 1, so any check the model leaves out keeps a neutral weight. The last
    /// three names can change only through explicit multipliers.
    /// </summary>
    private static readonly string[] DefaultCheckNames =
    {
        "FieldComparer",
        "TemplateFraudCheck",
        "TamperHeuristic",
        "IrPixelAnalyzer",
        "UvZoneAnalyzer",
        "GenuineLayout",
        "IrChannelPresence",
        "UvChannelPresence",
        "IrUvCrossCheck"
    };
    public AdaptiveScorer(ILogger<AdaptiveScorer> logger) : this(logger, DefaultModelPath())
    {
    }

    internal AdaptiveScorer(ILogger<AdaptiveScorer> logger, string modelPath)
    {
        _logger = logger;
        _modelPath = modelPath;
        TryLoadFromDisk();
    }

    public int ModelVersion
    {
        get
        {
            lock (_gate)
                return _model.Version;
        }
    }

    public string? CurrentSource
    {
        get
        {
            lock (_gate)
                return _model.Source;
        }
    }

    public IReadOnlyDictionary<string, float> GetWeightMultipliers(string? jurisdictionCode)
    {
        AdaptiveScorerModel snapshot;
        // Only the reference is read under the lock. ApplyModel swaps in a new object instead of
        // editing the old one, so the snapshot can be used without the lock.
        lock (_gate)
            snapshot = _model;

        var result = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        foreach (var name in DefaultCheckNames)
            result[name] = 1f;

        // Explicit multipliers take precedence and may add names beyond the defaults; the weight
        // vector is ignored in that case.
        if (snapshot.CheckMultipliers is { Count: > 0 })
        {
            foreach (var kvp in snapshot.CheckMultipliers)
                result[kvp.Key] = Clamp(kvp.Value);
        }
        else if (snapshot.Weights is { Length: int n } && n == 5)
        {
            var normalized = NormalizeToMultipliers(snapshot.Weights);
            result["FieldComparer"] = normalized[0];
            result["UvZoneAnalyzer"] = normalized[1];
            result["IrPixelAnalyzer"] = normalized[2];
            result["GenuineLayout"] = normalized[3];
            result["TamperHeuristic"] = normalized[4];
            result["TemplateFraudCheck"] = normalized[3];
        }

        // The jurisdiction code is trimmed and then matched with the dictionary's own comparer,
        // whereas result keys ignore case.
        if (!string.IsNullOrWhiteSpace(jurisdictionCode)
            && snapshot.ByJurisdiction is not null
            && snapshot.ByJurisdiction.TryGetValue(jurisdictionCode.Trim(), out var jurOverride)
            && jurOverride.CheckMultipliers is { Count: > 0 })
        {
            foreach (var kvp in jurOverride.CheckMultipliers)
                result[kvp.Key] = Clamp(kvp.Value);
        }

        return new ReadOnlyDictionary<string, float>(result);
    }

    public void ApplyModel(AdaptiveScorerModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        // Saving inside the lock keeps concurrent ApplyModel calls from interleaving file writes.
        // A failed write is logged, and the new model still takes effect in memory.
        lock (_gate)
        {
            _model = model;
            TrySaveLocked(model);
        }

        _logger.LogInformation(
            "AdaptiveScorer model applied version={Version} checks={Count}",
            model.Version,
            model.CheckMultipliers?.Count ?? model.Weights?.Length ?? 0);
    }

    private void TryLoadFromDisk()
    {
        // A missing file is skipped without logging. Any read or parse failure is logged and
        // leaves the default model in place.
        try
        {
            if (!File.Exists(_modelPath))
                return;

            var json = File.ReadAllText(_modelPath);
            var model = JsonSerializer.Deserialize<AdaptiveScorerModel>(json);
            if (model is null)
                return;

            lock (_gate)
                _model = model;

            _logger.LogInformation(
                "AdaptiveScorer loaded version={Version} from {File}",
                model.Version,
                Path.GetFileName(_modelPath));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AdaptiveScorer failed to load model file");
        }
    }

    private void TrySaveLocked(AdaptiveScorerModel model)
    {
        try
        {
            var dir = Path.GetDirectoryName(_modelPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            var payload = JsonSerializer.Serialize(model, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(_modelPath, payload);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AdaptiveScorer failed to persist model file");
        }
    }

    /// <summary>
    /// Absolute weights are scaled so that their mean maps to 1, then clamped. For weights
    /// [4,1,0,0,0] the sum is 5, giving 4, 1, 0, 0, 0 before clamping and 2, 1, 0.5, 0.5, 0.5
    /// after. A sum near zero yields all 1.
    /// </summary>
    internal static float[] NormalizeToMultipliers(float[] weights)
    {
        var abs = new float[weights.Length];
        float sum = 0;
        for (var i = 0; i < weights.Length; i++)
        {
            abs[i] = MathF.Abs(weights[i]);
            sum += abs[i];
        }

        if (sum <= 1e-6f)
        {
            for (var i = 0; i < abs.Length; i++)
                abs[i] = 1f;
            return abs;
        }

        for (var i = 0; i < abs.Length; i++)
            abs[i] = Clamp(abs[i] / sum * weights.Length);

        return abs;
    }

    private static float Clamp(float value) => MathF.Max(MinMultiplier, MathF.Min(MaxMultiplier, value));

    private static string DefaultModelPath()
    {
        // Uses the machine-wide application data folder, so every user of the machine shares one
        // model file.
        var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(root, "QuaroTro", "fraud_models", "adaptive_weights.json");
    }
}
