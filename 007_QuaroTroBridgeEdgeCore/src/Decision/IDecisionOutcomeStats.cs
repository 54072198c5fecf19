using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Decision;

/// <summary>
/// Returns the verdict distribution for the week in one call.
/// </summary>
public interface IDecisionOutcomeStats
{
    WeeklyVerdictDistribution GetWeeklyDistribution();
}
