/*
 * Captures a training candidate for each session that the decision step parked in manual review,
 * but only while the fraud-feedback opt-in allows it. Record filters on the verdict first and the
 * user setting second, then builds the five-component scoring vector with
 * FraudVerdictFeatureBuilder and hands one ScoringCandidateSample to the injected sink. The sample
 * carries a UTC round-trip timestamp from the injected clock, the normalised jurisdiction, an
 * optional rounded fraud score and the review reasons as strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud.ML;

/// <summary>
/// Default <see cref="IScoringCandidateRecorder"/>: records a
/// <see cref="ScoringCandidateSample"/> for every session the Decision Engine
/// parked in <see cref="DecisionVerdict.ManualReview"/>.
/// </summary>
public sealed class ScoringCandidateRecorder : IScoringCandidateRecorder
{
    private readonly IScoringCandidateSink _sink;
    private readonly ILogger<ScoringCandidateRecorder> _logger;
    private readonly TimeProvider _clock;
    private readonly IOptionsMonitor<UserSettings>? _userSettings;

    public ScoringCandidateRecorder(
        IScoringCandidateSink sink,
        ILogger<ScoringCandidateRecorder> logger,
        IOptionsMonitor<UserSettings>? userSettings = null,
        TimeProvider? clock = null)
    {
        _sink = sink;
        _logger = logger;
        _userSettings = userSettings;
        _clock = clock ?? TimeProvider.System;
    }

    public void Record(ScanSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        var decision = session.Decision;
        // The verdict filter runs before the settings lookup, so sessions that were not sent to
        // review never touch the options monitor.
        if (decision is null || decision.Verdict != DecisionVerdict.ManualReview)
        {
            return;
        }

        // Same training opt-in as the verdict path — with the
        // toggle off no candidate is captured at all.
        if (_userSettings is not null && !_userSettings.CurrentValue.FraudFeedbackEnabled)
        {
            // With no settings monitor injected, this check is skipped and capture proceeds.
            return;
        }

        // The feature build and the sink call share one guard, so a failure in either is logged as
        // a warning and never reaches the caller.
        try
        {
            var features = FraudVerdictFeatureBuilder.BuildScoringFeatures(session);
            if (features is null)
            {
                return;
            }

            // FraudScore is null when the evidence has no score; otherwise it is rounded to three
            // decimals, so 42.123456 is stored as 42.123.
            _sink.Add(new ScoringCandidateSample
            {
                SessionId = session.SessionId,
                Ts = _clock.GetUtcNow().UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
                Features = features,
                Jurisdiction = NormalizeJurisdiction(session.Jurisdiction?.Code),
                FraudScore = decision.Evidence.HasFraudScore
                    ? Math.Round((double)decision.Evidence.FraudScore, 3)
                    : null,
                Reasons = ReasonNames(decision.Reasons)
            });
        }
        catch (Exception ex)
        {
            // Best-effort: candidate capture never blocks the review result.
            _logger.LogWarning(ex, "Failed to record review candidate for session {SessionId}",
                session.SessionId);
        }
    }

    /// <summary>
    /// Whitespace-only or null codes become null; " us-ca " becomes "US-CA".
    /// </summary>
    private static string? NormalizeJurisdiction(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }
        return code.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// An empty reason list yields null rather than an empty array; each name is the enum member's
    /// ToString, for example "OcrDisagreement".
    /// </summary>
    private static IReadOnlyList<string>? ReasonNames(IReadOnlyList<ReviewReason> reasons)
    {
        if (reasons.Count == 0)
        {
            return null;
        }
        var names = new string[reasons.Count];
        for (var i = 0; i < reasons.Count; i++)
        {
            names[i] = reasons[i].ToString();
        }
        return names;
    }
}
