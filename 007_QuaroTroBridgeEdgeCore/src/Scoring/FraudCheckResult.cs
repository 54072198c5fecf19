using QuaroTro.Bridge.Edge.Core.Identity;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

/// <summary>
/// Describes the output of a single <see cref="IFraudCheck"/> implementation.
/// </summary>
/// <remarks>
/// <para>
/// Each check returns its score and declares whether the check is applicable for the current
/// licence jurisdiction via <see cref="IsApplicable"/>.
/// </para>
/// <para>
/// <see cref="IsDemoCardSentinel"/> marks the demo-card bypass check's "pass" signal.
/// </para>
/// </remarks>
public sealed record FraudCheckResult(
    float Score,
    float Weight,
    bool IsApplicable,
    bool IsDemoCardSentinel = false,
    string? DetailJson = null,
    bool HasHardFail = false)
{
    /// <summary>
    /// Singleton representing a check that produced no meaningful assessment for the current run.
    /// </summary>
    public static FraudCheckResult NotApplicable { get; } = new(0f, 0f, false);
}
