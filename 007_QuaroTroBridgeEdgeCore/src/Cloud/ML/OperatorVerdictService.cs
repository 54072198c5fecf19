using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Diagnostics;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud.ML;

/// <summary>
/// Default <see cref="IOperatorVerdictService"/>. Appends one row per verdict
/// to <see cref="IScoringFeedbackStore"/> when scoring features can be built
/// and one row to <see cref="ITamperFeedbackStore"/> when the session carries
/// a tamper signal. The label mapping is
/// <c>Operator.Accept → 0</c>, <c>Operator.Reject → 1</c>.
/// </summary>
public sealed class OperatorVerdictService : IOperatorVerdictService
{
    /// <summary>
    /// Audit event type tagged on every operator-verdict row so investigators
    /// can filter the log by this string. Stable — flipping it breaks audit
    /// queries.
    /// </summary>
    internal const string OverrideAuditEventType = "OperatorVerdict";

    private readonly IScoringFeedbackStore _scoring;
    private readonly ITamperFeedbackStore _tamper;
    private readonly ILogger<OperatorVerdictService> _logger;
    private readonly TimeProvider _clock;
    private readonly IAuditHistoryStore? _auditHistory;
    private readonly IOptionsMonitor<UserSettings>? _userSettings;
    private readonly DoorAuthenticityMetrics? _doorMetrics;

    public OperatorVerdictService(
        IScoringFeedbackStore scoring,
        ITamperFeedbackStore tamper,
        ILogger<OperatorVerdictService> logger,
        TimeProvider? clock = null,
        IAuditHistoryStore? auditHistory = null,
        IOptionsMonitor<UserSettings>? userSettings = null,
        DoorAuthenticityMetrics? doorMetrics = null)
    {
        _scoring = scoring;
        _tamper = tamper;
        _logger = logger;
        _clock = clock ?? TimeProvider.System;
        _auditHistory = auditHistory;
        _userSettings = userSettings;
        _doorMetrics = doorMetrics;
    }

    /// <summary>
    /// Feature rows go to both stores with the same label and timestamp; nothing is rethrown to the
    /// caller.
    /// </summary>
    public void Record(ScanSession session, OperatorVerdict verdict)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Gate every downstream write on the Training-feature-collection
        // opt-in. Null options means an API/test harness without DI mount —
        // treat as "write" so those callers don't have to wire a fake options
        // monitor just to exercise the serialization path.
        if (_userSettings is not null && !_userSettings.CurrentValue.FraudFeedbackEnabled)
        {
            _logger.LogDebug(
                "Skipping operator verdict {Verdict} for session {SessionId}: FraudFeedbackEnabled=false",
                verdict,
                session.SessionId);
            return;
        }

        // Operator::Accept → label 0; Operator::Reject → label 1.
        var label = verdict == OperatorVerdict.Reject ? 1 : 0;
        // Round-trip "O" format keeps full precision and the UTC "Z" suffix, for example
        // "2024-05-01T12:00:00.0000000Z".
        var ts = _clock.GetUtcNow().UtcDateTime.ToString("O");

        // Accept/reject-after-review metrics. Only counted when the session
        // was actually routed to manual review by the Decision Engine.
        if (session.Decision?.Verdict == DecisionVerdict.ManualReview)
        {
            if (verdict == OperatorVerdict.Accept)
            {
                _doorMetrics?.RecordAcceptAfterReview();
            }
            else
            {
                _doorMetrics?.RecordRejectAfterReview();
            }
        }

        try
        {
            // Jurisdiction is uppercased here, whereas the migration stores layout-sample slugs
            // exactly as found in file names.
            var jurisdiction = NormalizeJurisdiction(session.Jurisdiction?.Code);
            var scannerFamily = session.ScannerFamily.ToString();

            var scoringFeatures = FraudVerdictFeatureBuilder.BuildScoringFeatures(session);
            // Null is returned only when the session has no DecisionOutcome, which is what the
            // debug message below reports.
            if (scoringFeatures is not null)
            {
                _scoring.Append(new FraudFeedbackEntry
                {
                    Features = scoringFeatures,
                    Label = label,
                    Ts = ts,
                    Jurisdiction = jurisdiction,
                    ScannerFamily = scannerFamily
                });
            }
            else
            {
                _logger.LogDebug(
                    "Skipping scoring_feedback for session {SessionId}: no DecisionOutcome",
                    session.SessionId);
            }

            var tamperFeatures = FraudVerdictFeatureBuilder.BuildTamperFeatures(session);
            // No tamper row is written for sessions without a tamper signal; that case is left
            // unlogged on purpose.
            if (tamperFeatures is not null)
            {
                _tamper.Append(new FraudFeedbackEntry
                {
                    Features = tamperFeatures,
                    Label = label,
                    Ts = ts,
                    Jurisdiction = jurisdiction,
                    ScannerFamily = scannerFamily
                });
            }

            // Audit emission — every operator verdict, regardless of
            // whether a feedback row landed.
            //
            // Best-effort: audit history is a non-essential write. Any
            // failure must not roll back the feedback appends above or
            // strand the operator UI.
            if (_auditHistory is not null)
            {
                try
                {
                    // The audit timestamp is read from the clock again, so it can differ slightly
                    // from the feedback Ts.
                    _auditHistory.Append(new AuditEntry(
                        EventType: OverrideAuditEventType,
                        SessionId: session.SessionId,
                        Detail: $"verdict={verdict}; scoring={scoringFeatures is not null}; tamper={tamperFeatures is not null}",
                        UserContext: null,
                        TimestampUtc: _clock.GetUtcNow().UtcDateTime));
                }
                catch (Exception auditEx)
                {
                    // Logged only at Debug level, because the outer warning path is kept for
                    // feedback failures.
                    _logger.LogDebug(
                        auditEx,
                        "Failed to write operator-verdict audit entry for session {SessionId}",
                        session.SessionId);
                }
            }

            _logger.LogInformation(
                "Operator verdict {Verdict} recorded for session {SessionId} (scoring={Scoring}, tamper={Tamper})",
                verdict,
                session.SessionId,
                scoringFeatures is not null,
                tamperFeatures is not null);
        }
        catch (Exception ex)
        {
            // Log-and-continue. Verdict capture is best-effort and
            // must not propagate into the operator's UI flow.
            _logger.LogWarning(ex,
                "Failed to record operator verdict for session {SessionId}", session.SessionId);
        }
    }

    /// <summary>
    /// Normalise the jurisdiction code to the canonical uppercase form
    /// (<c>"US-CA"</c>, <c>"US-TX"</c>, …).
    /// A session without a resolved jurisdiction stays null.
    /// </summary>
    private static string? NormalizeJurisdiction(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }
        return code.Trim().ToUpperInvariant();
    }
}
