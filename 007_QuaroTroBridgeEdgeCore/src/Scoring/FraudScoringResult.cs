/*
 * Immutable overall fraud result carrying the score and jurisdiction, with optional tamper
 * analysis and per-check breakdown, plus two flags that default to false.
 */
using QuaroTro.Bridge.Edge.Core.Jurisdiction;
using QuaroTro.Bridge.Edge.Core.Scoring.Tamper;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

public sealed record FraudScoringResult(
    float Score,
    JurisdictionResult Jurisdiction,
    TamperAnalysisResult? TamperAnalysis = null,
    IReadOnlyList<FraudCheckBreakdown>? Breakdown = null,
    bool IsDemoCardSentinel = false,
    bool IsFraudFloorFromDegradedOcr = false);
