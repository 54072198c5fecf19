using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

public interface IFraudCheck
{
    string Name { get; }
    /// <summary>
    /// Runs one named check against the context; the check can be cancelled.
    /// </summary>
    Task<FraudCheckResult> EvaluateAsync(FraudCheckContext context, CancellationToken ct);
}
