/*
 * Pairs an overall health state with per-check results and a timestamp.
 */
using System;
using System.Collections.Generic;

namespace QuaroTro.Bridge.Edge.Core.Health
{
    public sealed record AggregateHealthReport(HealthState OverallState, IReadOnlyDictionary<string, HealthCheckResult> Entries, DateTime CheckedAtUtc)
    {
        public bool IsHealthy => OverallState == HealthState.Healthy;
        /// <summary>
        /// Uses &gt;=, so any state ordered above Degraded also counts.
        /// </summary>
        public bool IsDegraded => OverallState >= HealthState.Degraded;
    }
}
