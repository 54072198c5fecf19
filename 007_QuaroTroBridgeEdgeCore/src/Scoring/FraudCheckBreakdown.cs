/*
 * Immutable record of one fraud check's score, weight, applicability, elapsed milliseconds, status
 * and optional failure or JSON details.
 */
namespace QuaroTro.Bridge.Edge.Core.Scoring;

public sealed record FraudCheckBreakdown(
    string Name,
    float Score,
    float Weight,
    bool Applicable,
    long ElapsedMs,
    FraudCheckStatus Status,
    string? FailureReason = null,
    string? DetailJson = null);
