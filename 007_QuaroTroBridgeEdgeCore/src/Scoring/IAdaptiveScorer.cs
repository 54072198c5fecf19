using System.Collections.ObjectModel;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

public interface IAdaptiveScorer
{
    int ModelVersion { get; }
    string? CurrentSource { get; }
    /// <summary>
    /// Accepts a null jurisdiction code and returns a float multiplier for each key.
    /// </summary>
    IReadOnlyDictionary<string, float> GetWeightMultipliers(string? jurisdictionCode);
    void ApplyModel(AdaptiveScorerModel model);
}
