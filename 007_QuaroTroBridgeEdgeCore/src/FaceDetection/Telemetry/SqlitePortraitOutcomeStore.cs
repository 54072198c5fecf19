using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection.Telemetry;

/// <summary>
/// The outbox for <see cref="PortraitOutcomeSample"/> rows on the shared session DB,
/// tagged with the <c>portrait_outcome</c> channel. Storage, buffering and draining
/// are inherited from the base store.
///
/// <para><see cref="DrainClearsImmediately"/> is <c>true</c>: these rows are
/// diagnostic-only, so they are cleared as soon as they are drained rather than
/// held through a downstream failure.</para>
/// </summary>
public sealed class SqlitePortraitOutcomeStore
    : SqliteFraudFeedbackStore, IPortraitOutcomeSink
{
    /// <summary>This store services the detector-portrait diagnostic channel.</summary>
    public override FraudFeedbackChannel Channel => FraudFeedbackChannel.PortraitOutcome;

    /// <summary>
    /// The logger is typed to this class and handed to the base store, which owns the database
    /// handle and all row storage.
    /// </summary>
    public SqlitePortraitOutcomeStore(
        ISessionDatabase database,
        ILogger<SqlitePortraitOutcomeStore> logger)
        : base(database, logger)
    {
    }

    /// <summary>
    /// Every row inserted through this store carries this tag, which keeps its rows apart from
    /// other channels sharing the session database.
    /// </summary>
    protected override string ChannelTag => "portrait_outcome";

    /// <inheritdoc />
    protected override bool DrainClearsImmediately => true;

    /// <summary>
    /// Rows go through the base store's buffered insert, so the sample is not necessarily on disk
    /// when this returns.
    /// </summary>
    public void Add(PortraitOutcomeSample sample)
    {
        // A null sample is dropped without a row or an error, so callers can pass an absent
        // outcome straight through.
        if (sample == null)
        {
            return;
        }

        // The row is stored with the sample's jurisdiction selector and recording time.
        string json = JsonSerializer.Serialize(sample, WireOptions);
        // The serialized body and the two column values come from the same sample, so a row's
        // jurisdiction and time always match its JSON.
        InsertRow(json, sample.Jurisdiction, sample.RecordedAtUtc);
    }
}
