using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud.ML;

/// <summary>
/// SQLite-backed <see cref="IScoringCandidateSink"/>. The producer side
/// of the cloud-side scoring training loop — each sample drops one row
/// into <c>fraud_feedback</c> under the <c>scoring_candidates</c> channel.
/// </summary>
public sealed class SqliteScoringCandidateStore : SqliteFraudFeedbackStore, IScoringCandidateSink
{
    public SqliteScoringCandidateStore(
        ISessionDatabase database,
        ILogger<SqliteScoringCandidateStore> logger)
        : base(database, logger)
    {
    }

    /// <inheritdoc />
    public override FraudFeedbackChannel Channel => FraudFeedbackChannel.ScoringCandidates;

    protected override string ChannelTag => "scoring_candidates";

    /// <inheritdoc />
    public void Add(ScoringCandidateSample sample)
    {
        // A null sample is dropped quietly, in keeping with the side-channel rule that producers
        // never throw into the scan path.
        if (sample is null) return;
        var payloadJson = JsonSerializer.Serialize(sample, WireOptions);
        // Ts becomes captured_at_utc, which sets the drain order. It is compared as text, so it
        // must be in one sortable format, such as the ISO-8601 "O" form, for that order to follow
        // time.
        InsertRow(payloadJson, sample.Jurisdiction, sample.Ts);
    }
}

/// <summary>
/// SQLite-backed <see cref="IScoringFeedbackStore"/>. The producer side
/// of the training loop in the opposite direction — operator
/// verdicts (<c>scoring_feedback</c>) drain alongside candidates so
/// cloud-side retrain has the labels it needs.
/// </summary>
public sealed class SqliteScoringFeedbackStore : SqliteFraudFeedbackStore, IScoringFeedbackStore, IFraudFeedbackLog
{
    public SqliteScoringFeedbackStore(
        ISessionDatabase database,
        ILogger<SqliteScoringFeedbackStore> logger)
        : base(database, logger)
    {
    }

    /// <inheritdoc />
    public override FraudFeedbackChannel Channel => FraudFeedbackChannel.ScoringFeedback;

    protected override string ChannelTag => "scoring_feedback";

    /// <inheritdoc />
    public void Append(FraudFeedbackEntry entry)
    {
        // Null entries are ignored rather than thrown on, for the same reason as the candidate
        // sink.
        if (entry is null) return;
        var payloadJson = JsonSerializer.Serialize(entry, WireOptions);
        // Scoring-feedback rows carry no jurisdiction.
        InsertRow(payloadJson, jurisdiction: null, capturedAtUtc: entry.Ts);
    }

    /// <summary>
    /// This adds an overload without a token, for the IFraudFeedbackLog contract. It delegates to
    /// the base drain with no way to cancel.
    /// </summary>
    public string? DrainPendingJson(string lastUploadUtc)
        => DrainPendingJson(lastUploadUtc, CancellationToken.None);
}

/// <summary>
/// SQLite-backed <see cref="ITamperFeedbackStore"/>. The producer side
/// for tamper-confirmed verdicts.
/// </summary>
public sealed class SqliteTamperFeedbackStore : SqliteFraudFeedbackStore, ITamperFeedbackStore, IFraudFeedbackLog
{
    public SqliteTamperFeedbackStore(
        ISessionDatabase database,
        ILogger<SqliteTamperFeedbackStore> logger)
        : base(database, logger)
    {
    }

    /// <inheritdoc />
    public override FraudFeedbackChannel Channel => FraudFeedbackChannel.TamperFeedback;

    protected override string ChannelTag => "tamper_feedback";

    /// <inheritdoc />
    public void Append(FraudFeedbackEntry entry)
    {
        if (entry is null) return;
        var payloadJson = JsonSerializer.Serialize(entry, WireOptions);
        // Tamper rows are inserted the same way as scoring feedback, with no jurisdiction and the
        // entry's Ts as capture time. They differ only in their channel tag.
        InsertRow(payloadJson, jurisdiction: null, capturedAtUtc: entry.Ts);
    }

    public string? DrainPendingJson(string lastUploadUtc)
        => DrainPendingJson(lastUploadUtc, CancellationToken.None);
}
