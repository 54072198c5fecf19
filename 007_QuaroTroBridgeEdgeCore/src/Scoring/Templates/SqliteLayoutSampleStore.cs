using System.Threading;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scoring.Templates;

/// <summary>
/// SQLite-backed <see cref="ILayoutSampleStore"/> — the offline queue for layout samples awaiting
/// upload. The queue mechanics live in <see cref="SqliteFraudFeedbackStore"/>.
/// </summary>
public sealed class SqliteLayoutSampleStore : SqliteFraudFeedbackStore, ILayoutSampleStore
{
    public SqliteLayoutSampleStore(ISessionDatabase database, ILogger<SqliteLayoutSampleStore> logger)
        : base(database, logger)
    {
    }

    /// <summary>
    /// The channel and tag separate this queue's rows from other feedback channels that share the
    /// base-class queue mechanics.
    /// </summary>
    public override FraudFeedbackChannel Channel => FraudFeedbackChannel.LayoutSamples;
    protected override string ChannelTag => "layout_samples";

    public void Append(LayoutSample sample)
    {
        // A null sample is silently ignored rather than queued.
        if (sample is null) return;
        var json = System.Text.Json.JsonSerializer.Serialize(sample, WireOptions);
        // The jurisdiction and the UTC capture time are stored beside the JSON payload, in
        // addition to being inside it.
        InsertRow(json, sample.Jurisdiction, FormatUtc(sample.CapturedAtUtc));
    }

    // Overload that drains without a cancellation token.
    public string? DrainPendingJson(string? lastUploadUtc) =>
        DrainPendingJson(lastUploadUtc, CancellationToken.None);
}
