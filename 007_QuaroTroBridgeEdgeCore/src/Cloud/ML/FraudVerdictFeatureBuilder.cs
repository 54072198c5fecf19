using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scoring;
using QuaroTro.Bridge.Edge.Core.Scoring.Tamper;

namespace QuaroTro.Bridge.Edge.Core.Cloud.ML;

/// <summary>
/// Builds the scoring + tamper logistic-regression feature vectors from a
/// <see cref="ScanSession"/>.
///
/// <list type="bullet">
///   <item>The scoring vector has five components: field comparison,
///         UV zone, IR pixel, layout and tamper aggregate. Each is read
///         from the named fraud-check row when it is applicable, with a
///         fallback on the decision evidence otherwise.</item>
///   <item>The tamper vector has five components taken from the session's
///         tamper analysis. When no usable analysis exists but the decision
///         carries a vendor security/checksum reason, the first component is
///         <c>fraudScore / 100</c> and the rest are zero.</item>
/// </list>
/// </summary>
public static class FraudVerdictFeatureBuilder
{
    /// <summary>
    /// Builds the scoring feature vector from a finished session's
    /// <see cref="DecisionOutcome"/> and fraud-check rows.
    /// Returns null when the session has no <c>DecisionOutcome</c> stamped —
    /// the caller skips the append in that case.
    /// </summary>
    public static double[]? BuildScoringFeatures(ScanSession session)
    {
        // Scoring features for a logistic-regression model; the order fieldComparer, uvZone,
        // irPixel, layout, tamperAggregate is the vector layout and must not change.
        ArgumentNullException.ThrowIfNull(session);

        var decision = session.Decision;
        if (decision is null)
        {
            return null;
        }

        var evidence = decision.Evidence;

        // OCR disagreement falls back to the ReviewReason flag when the
        // FieldComparer row is absent.
        var fieldComparer = ResolveCheckUnitScore(session, "FieldComparer")
            ?? (HasOcrDisagreement(decision) ? 1.0 : 0.0);
        // When the UV / IR row is missing or not applicable, the
        // Evidence.HasUvImages / HasIrImages fallback applies.
        var uvZone = ResolveCheckUnitScore(session, "UvZoneAnalyzer")
            ?? (evidence.HasUvImages ? 0.0 : 1.0);
        var irPixel = ResolveCheckUnitScore(session, "IrPixelAnalyzer")
            ?? (evidence.HasIrImages ? 0.0 : 1.0);
        // Layout risk: GenuineLayout row, then TemplateFraudCheck row, then
        // Evidence.FraudScore / 100.
        var layout = ResolveCheckUnitScore(session, "GenuineLayout")
            ?? ResolveCheckUnitScore(session, "TemplateFraudCheck")
            ?? Math.Clamp(evidence.FraudScore / 100.0, 0.0, 1.0);
        var tamperAggregate = ClampUnit(session.TamperAnalysis?.TamperScore);
        // A genuine score of exactly zero is indistinguishable from a missing one here, so both
        // fall through to the TamperHeuristic row.
        if (tamperAggregate <= 0.0)
        {
            // No session tamper score; fall back to the named
            // tamper-heuristic check row.
            tamperAggregate = ResolveCheckUnitScore(session, "TamperHeuristic") ?? 0.0;
        }

        return new[]
        {
            fieldComparer,
            uvZone,
            irPixel,
            layout,
            tamperAggregate
        };
    }

    /// <summary>
    /// Resolves a normalised 0..1 score from the named
    /// <see cref="FraudCheckBreakdown"/> row in the session's
    /// FraudBreakdown collection. Returns <c>null</c> when the row is
    /// missing or marked not-applicable so the caller can apply its own
    /// fallback.
    /// </summary>
    private static double? ResolveCheckUnitScore(ScanSession session, string checkName)
    {
        var breakdown = session.FraudBreakdown;
        if (breakdown is null)
        {
            return null;
        }

        for (var i = 0; i < breakdown.Count; i++)
        {
            var item = breakdown[i];
            // The first applicable row whose name matches case-insensitively wins; not-applicable
            // rows are skipped as if absent.
            if (item.Applicable
                && string.Equals(item.Name, checkName, StringComparison.OrdinalIgnoreCase))
            {
                // Row scores are 0..100; 250 clamps to 1.0 and -5 clamps to 0.0.
                return Math.Clamp(item.Score / 100.0, 0.0, 1.0);
            }
        }
        return null;
    }

    /// <summary>
    /// Builds the tamper feature vector — the sub-signals
    /// ([Tamper, Sharpness, PhotoBoundary, Compression, TextConsistency]).
    /// The <c>TamperScore</c> component is taken from the session's tamper
    /// analysis, not recomputed. Returns null when the session has no
    /// <c>DecisionOutcome</c> stamped, or when no tamper signal was produced
    /// by any tier.
    /// </summary>
    public static double[]? BuildTamperFeatures(ScanSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        var decision = session.Decision;
        if (decision is null)
        {
            return null;
        }

        var analysis = session.TamperAnalysis;
        // Clean and Unavailable verdicts give no tamper sample; only a flagged analysis yields the
        // full five-signal vector.
        if (analysis is not null && analysis.Verdict
            is not TamperVerdict.Clean
            and not TamperVerdict.Unavailable)
        {
            return new[]
            {
                ClampUnit(analysis.TamperScore),
                ClampUnit(analysis.SharpnessAnomalyScore),
                ClampUnit(analysis.PhotoBoundaryScore),
                ClampUnit(analysis.CompressionArtifactScore),
                ClampUnit(analysis.TextConsistencyScore)
            };
        }

        // Fallback: no usable tamper analysis but the DecisionOutcome
        // flagged vendor security / checksum outcomes. Surface the fraud
        // score as the first component; the rest are zero-padded.
        if (!HasVendorTamperSignal(decision))
        {
            return null;
        }

        // Only the first slot carries a value, for example FraudScore 80 gives [0.8, 0, 0, 0, 0].
        var v2Fallback = Math.Clamp(decision.Evidence.FraudScore / 100.0, 0.0, 1.0);
        return new[]
        {
            v2Fallback, 0.0, 0.0, 0.0, 0.0
        };
    }

    private static bool HasOcrDisagreement(DecisionOutcome decision)
    {
        for (var i = 0; i < decision.Reasons.Count; i++)
        {
            if (decision.Reasons[i] == ReviewReason.OcrDisagreement)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when the session contains a usable tamper signal from any tier:
    /// the session's <see cref="TamperAnalysisResult"/>, or a vendor
    /// security/checksum outcome on the decision.
    /// </summary>
    public static bool HasTamperSignal(ScanSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        var analysis = session.TamperAnalysis;
        // This must keep the same verdict filter as BuildTamperFeatures, so both agree on when a
        // tamper signal exists.
        if (analysis is not null && analysis.Verdict
            is not TamperVerdict.Clean
            and not TamperVerdict.Unavailable)
        {
            return true;
        }

        var decision = session.Decision;
        return decision is not null && HasVendorTamperSignal(decision);
    }

    private static bool HasVendorTamperSignal(DecisionOutcome decision)
    {
        for (var i = 0; i < decision.Reasons.Count; i++)
        {
            if (decision.Reasons[i] == ReviewReason.VendorSecurityCheck)
            {
                return true;
            }
            if (decision.Reasons[i] == ReviewReason.VendorChecksumMismatch)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A missing sub-score becomes 0.0, and values outside 0..1 are clamped.
    /// </summary>
    private static double ClampUnit(double? value) =>
        value is null ? 0.0 : Math.Clamp(value.Value, 0.0, 1.0);
}
