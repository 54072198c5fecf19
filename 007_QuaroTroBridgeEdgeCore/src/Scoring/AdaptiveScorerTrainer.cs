/*
 * Fits a logistic regression by per-sample gradient descent on five feature scores, each clamped
 * to 0–1, where label 0 means accepted and 1 means rejected. The five learned weights are turned
 * into per-check multipliers by AdaptiveScorer.NormalizeToMultipliers. TryTrain returns null
 * unless enough well-formed samples of both labels exist. TryParseEntry deserializes one feedback
 * payload case-insensitively.
 */
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

/// <summary>Local batch trainer — fits pass weights from accepted + rejected scans.</summary>
public static class AdaptiveScorerTrainer
{
    public const int MinSamples = 30;
    public const int MaxIterations = 80;
    public const float LearningRate = 0.15f;

    /// <summary>
    /// The order matters: multiplier i goes to name i, matching the FeatureOrder indices in the
    /// returned model.
    /// </summary>
    private static readonly string[] FeatureCheckNames =
    [
        "FieldComparer",
        "UvZoneAnalyzer",
        "IrPixelAnalyzer",
        "GenuineLayout",
        "TamperHeuristic",
    ];

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public static AdaptiveScorerModel? TryTrain(
        IReadOnlyList<FraudFeedbackEntry> samples,
        int nextLocalVersion,
        ILogger? logger = null)
    {
        if (samples.Count < MinSamples)
        {
            logger?.LogDebug("AdaptiveScorerTrainer skipped: samples={Count} < {Min}", samples.Count, MinSamples);
            return null;
        }

        var accepted = 0;
        var rejected = 0;
        var usable = new List<(double[] Features, int Label)>(samples.Count);
        foreach (var sample in samples)
        {
            // Samples without exactly five features or with a label other than 0 or 1 are dropped,
            // so the count is checked again after filtering.
            if (sample.Features is not { Length: 5 })
                continue;
            if (sample.Label is not (0 or 1))
                continue;

            var features = new double[5];
            for (var i = 0; i < 5; i++)
                features[i] = Math.Clamp(sample.Features[i], 0.0, 1.0);
            usable.Add((features, sample.Label));
            if (sample.Label == 0)
                accepted++;
            else
                rejected++;
        }

        // Training needs at least one sample of each label as well as MinSamples usable ones.
        if (usable.Count < MinSamples || accepted == 0 || rejected == 0)
        {
            logger?.LogDebug(
                "AdaptiveScorerTrainer skipped: usable={Usable} accept={Accept} reject={Reject}",
                usable.Count, accepted, rejected);
            return null;
        }

        var coef = new float[6];

        for (var iter = 0; iter < MaxIterations; iter++)
            foreach (var (features, label) in usable)
            {
                double z = coef[0];
                for (var j = 0; j < 5; j++)
                    z += coef[j + 1] * features[j];

                // Clamping z to ±20 keeps Math.Exp finite. For example, with all coefficients at
                // zero, z is 0 and p is 0.5; a label of 1 gives err 0.5, so the intercept rises by
                // 0.075.
                var p = 1.0 / (1.0 + Math.Exp(-Math.Clamp(z, -20.0, 20.0)));
                var err = label - p;
                // Coefficients change after every sample, so later samples in the same pass see
                // the updated values.
                coef[0] += (float)(LearningRate * err);
                for (var j = 0; j < 5; j++)
                    coef[j + 1] += (float)(LearningRate * err * features[j]);
            }

        var weights = new float[5];
        Array.Copy(coef, 1, weights, 0, 5);
        var multipliers = AdaptiveScorer.NormalizeToMultipliers(weights);

        var checkMult = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < FeatureCheckNames.Length; i++)
            checkMult[FeatureCheckNames[i]] = multipliers[i];
        // TemplateFraudCheck reuses the template_score multiplier, the same one GenuineLayout
        // gets.
        checkMult["TemplateFraudCheck"] = multipliers[3];

        // Version is at least 1 even when nextLocalVersion is zero or negative.
        return new AdaptiveScorerModel
        {
            Version = Math.Max(1, nextLocalVersion),
            TrainedAtUtc = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            Intercept = coef[0],
            Weights = weights,
            FeatureOrder = ["field_mismatch_ratio", "uv_score", "ir_score", "template_score", "tamper_score"],
            CheckMultipliers = checkMult,
            Source = "local",
        };
    }

    public static bool TryParseEntry(string payloadJson, out FraudFeedbackEntry? entry)
    {
        entry = null;
        try
        {
            entry = JsonSerializer.Deserialize<FraudFeedbackEntry>(payloadJson, JsonOpts);
            // True only when Features is non-empty; TryTrain checks for exactly five later.
            return entry?.Features is { Length: > 0 };
        }
        catch (JsonException)
        {
            // Malformed JSON leaves entry null and returns false.
            return false;
        }
    }
}
