/*
 * Runs the device's periodic machine-learning feedback exchange with the cloud. After an initial
 * delay, each pass drains pending rows from every producer into one batch and uploads it. It then
 * downloads fleet feedback newer than the saved download watermark and passes it to each consumer,
 * and optionally refreshes the fraud model. Both watermarks live in one state record that is
 * loaded from the store at the start of a pass and saved once at the end, but only if the upload
 * or the download succeeded. FlushUploadAsync repeats only the upload half for shutdown, under a
 * time limit, and never throws.
 */
using System.Globalization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Periodic ML feedback sync loop. Uploads locally captured feedback
/// (scoring / tamper / layout / UV telemetry / UV profiles / IR telemetry /
/// OCR quality / scoring candidates / portrait outcome) to the cloud, pulls
/// fleet feedback back down and hands it to the registered consumers.
/// </summary>
public sealed class MLSyncHostedService : BackgroundService
{
    /// <summary>
    /// With these defaults the first pass runs five minutes after start. Each later pass starts
    /// thirty minutes after the previous one finishes. For example, a pass at 0:05 that takes one
    /// minute is followed by a pass at 0:36.
    /// </summary>
    public static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan SyncInterval = TimeSpan.FromMinutes(30);

    private readonly MLFeedbackSyncService _sync;
    private readonly IMLSyncStateStore _stateStore;
    private readonly IReadOnlyList<IFraudFeedbackProducer> _producers;
    private readonly IReadOnlyList<IFleetFeedbackConsumer> _fleetConsumers;
    private readonly FraudModelDownloadService? _fraudModelDownload;
    private readonly ILogger<MLSyncHostedService> _logger;
    private readonly TimeSpan _initialDelay;
    private readonly TimeSpan _syncInterval;
    private readonly CloudClientOptions? _cloudOptions;

    /// <summary>
    /// Counts passes in a row that made no upload or download progress. It resets to zero on any
    /// progressing pass and is left unchanged when a pass is skipped for activation.
    /// </summary>
    public int ConsecutiveFailures { get; private set; }

    /// <summary>
    /// Stays at DateTime.MinValue until the first pass that makes progress.
    /// </summary>
    public DateTime LastSyncUtc { get; private set; } = DateTime.MinValue;

    public MLSyncHostedService(
        MLFeedbackSyncService sync,
        IMLSyncStateStore stateStore,
        IEnumerable<IFraudFeedbackProducer> producers,
        ILogger<MLSyncHostedService> logger,
        IEnumerable<IFleetFeedbackConsumer>? fleetConsumers = null,
        FraudModelDownloadService? fraudModelDownload = null,
        IOptions<CloudClientOptions>? cloudOptions = null)
        : this(sync, stateStore, producers, logger, fleetConsumers, fraudModelDownload,
               InitialDelay, SyncInterval, cloudOptions?.Value)
    {
    }

    /// <summary>
    /// Takes the delays directly so callers inside the assembly can run with short intervals. A
    /// null cloudOptions turns off the activation check in SyncOnceAsync.
    /// </summary>
    internal MLSyncHostedService(
        MLFeedbackSyncService sync,
        IMLSyncStateStore stateStore,
        IEnumerable<IFraudFeedbackProducer> producers,
        ILogger<MLSyncHostedService> logger,
        IEnumerable<IFleetFeedbackConsumer>? fleetConsumers,
        FraudModelDownloadService? fraudModelDownload,
        TimeSpan initialDelay,
        TimeSpan syncInterval,
        CloudClientOptions? cloudOptions = null)
    {
        _sync = sync;
        _stateStore = stateStore;
        // The producer sequence is copied once, so later passes reuse the same producer instances
        // and order.
        _producers = producers.ToList();
        // A null consumer sequence becomes an empty list, so the download step then only advances
        // the watermark.
        _fleetConsumers = fleetConsumers?.ToList() ?? new List<IFleetFeedbackConsumer>();
        _fraudModelDownload = fraudModelDownload;
        _logger = logger;
        _initialDelay = initialDelay;
        _syncInterval = syncInterval;
        _cloudOptions = cloudOptions;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "MLSyncHostedService started, initialDelay={InitialDelay}, interval={Interval}, producers={Count}",
            _initialDelay, _syncInterval, _producers.Count);

        try
        {
            // If the service is stopped during the initial delay, it returns without running any
            // pass.
            await Task.Delay(_initialDelay, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            // SyncOnceAsync rethrows OperationCanceledException, so a stop that arrives during a
            // pass leaves the loop through that exception rather than through the break below.
            await SyncOnceAsync(stoppingToken);
            try
            {
                await Task.Delay(_syncInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    internal async Task SyncOnceAsync(CancellationToken ct)
    {
        // While the serial is empty, the pass returns before loading state, so neither watermark
        // nor ConsecutiveFailures changes.
        if (_cloudOptions != null && _cloudOptions.NormalizedSerial.IsEmpty)
        {
            _logger.LogInformation(
                "MLSyncHostedService skipping sync — awaiting activation (BG-20)");
            return;
        }

        MLSyncState state;
        try
        {
            state = _stateStore.Load();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ML sync state load failed; treating as empty");
            // Both watermarks null means producers drain from their beginning and the download
            // asks for everything since the minimum date.
            state = new MLSyncState(null, null);
        }

        // Set by a successful upload or download. It decides below whether state is saved and
        // which counter is updated.
        bool anyProgress = false;

        try
        {
            // Taken before draining so rows created afterwards stay after the watermark.
            string uploadedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            // BuildBatch checks the token between producers. A cancellation there reaches the
            // rethrow below instead of being logged as a failure.
            DrainedBatch batch = BuildBatch(state.LastUploadUtc, ct);
            if (batch.IsEmpty)
            {
                _logger.LogDebug("ML feedback upload skipped: no producers had pending rows");
            }
            else
            {
                FeedbackUploadResult upload = await _sync.UploadFeedbackAsync(batch.Batch, ct);
                if (upload.Success)
                {
                    // The watermark is the local clock taken before draining, not the newest
                    // row's time, so rows created while draining or uploading stay after it.
                    state = state with { LastUploadUtc = uploadedUtc };
                    anyProgress = true;
                    // Every producer that drained without throwing is marked, including those that
                    // had nothing in this batch. One producer throwing does not stop the others
                    // from being marked.
                    foreach (IFraudFeedbackProducer producer in _producers)
                    {
                        // The null-conditional keeps this safe for a DrainedBatch whose
                        // FailedProducers was never set. BuildBatch itself always sets it.
                        if (batch.FailedProducers?.Contains(producer) == true)
                        {
                            continue;
                        }

                        try
                        {
                            producer.MarkUploaded(uploadedUtc, ct);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(
                                ex,
                                "Producer {Channel} threw while marking uploaded rows", producer.Channel);
                        }
                    }

                    _logger.LogInformation(
                        "ML feedback upload ok; watermark advanced (channels={Channels})",
                        batch.PresentChannelList);
                }
                else
                {
                    _logger.LogDebug(
                        "ML feedback upload not ok; retaining watermark ({Error})", upload.ErrorMessage);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that shutdown is not counted as an upload failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ML feedback upload threw");
        }

        try
        {
            // The download reads state after the upload step, but the upload only changes
            // LastUploadUtc, so the two watermarks stay independent.
            DateTime since = ParseSince(state.LastDownloadUtc);
            FeedbackDownloadResult download = await _sync.DownloadFeedbackAsync(since, ct);
            if (download.Success)
            {
                anyProgress = true;
                // Every consumer receives the same result object. A consumer that throws is logged
                // and the rest still run.
                foreach (IFleetFeedbackConsumer consumer in _fleetConsumers)
                {
                    try
                    {
                        consumer.Apply(download);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(
                            ex,
                            "Fleet feedback consumer {Consumer} threw", consumer.GetType().Name);
                    }
                }

                // A blank ServerUtc keeps the old watermark, so the next pass requests the same
                // window again.
                if (!string.IsNullOrWhiteSpace(download.ServerUtc))
                {
                    state = state with { LastDownloadUtc = download.ServerUtc };
                }
            }
            else
            {
                _logger.LogDebug("ML feedback download not ok ({Error})", download.ErrorMessage);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ML feedback download threw");
        }

        // The model refresh runs whatever the upload and download results were. Its outcome never
        // sets anyProgress and never touches the saved state.
        if (_fraudModelDownload != null)
        {
            try
            {
                await _fraudModelDownload.SyncAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Fleet AdaptiveScorer model download threw");
            }
        }

        if (anyProgress)
        {
            // One save writes both watermarks. If only one side made progress, the other watermark
            // is written back unchanged.
            _stateStore.Save(state);
            LastSyncUtc = DateTime.UtcNow;
            ConsecutiveFailures = 0;
        }
        else
        {
            // A pass with an empty batch and a failed download counts as a failure even though
            // nothing needed uploading.
            ConsecutiveFailures++;
        }
    }

    /// <summary>
    /// Shutdown path that uploads only. It skips the activation check and the download, and it
    /// leaves LastSyncUtc and ConsecutiveFailures unchanged. A timeout, cancellation or any other
    /// error is logged and swallowed, so the caller always returns within about the timeout.
    /// </summary>
    public async Task FlushUploadAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        // The linked source fires on whichever comes first: the caller's token or the timeout set
        // below. For example, with a ten-second timeout and a caller token that never fires,
        // draining and uploading are cut off after ten seconds.
        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            linkedCts.CancelAfter(timeout);

            // Unlike SyncOnceAsync, a load failure here is not replaced by empty state; it ends
            // the flush through the general catch below.
            MLSyncState state = _stateStore.Load();
            string uploadedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            DrainedBatch batch = BuildBatch(state.LastUploadUtc, linkedCts.Token);
            if (batch.IsEmpty)
            {
                _logger.LogDebug("Shutdown flush skipped: no pending ML feedback");
                return;
            }

            FeedbackUploadResult upload = await _sync.UploadFeedbackAsync(batch.Batch, linkedCts.Token);
            if (!upload.Success)
            {
                _logger.LogDebug("Shutdown flush upload not ok ({Error})", upload.ErrorMessage);
                return;
            }

            // The watermark and the producer marks follow the same rules as in SyncOnceAsync, so a
            // flush and a periodic pass leave the same state for the same upload.
            state = state with { LastUploadUtc = uploadedUtc };
            foreach (IFraudFeedbackProducer producer in _producers)
            {
                if (batch.FailedProducers?.Contains(producer) == true)
                {
                    continue;
                }

                try
                {
                    producer.MarkUploaded(uploadedUtc, linkedCts.Token);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(
                        ex,
                        "Producer {Channel} threw while marking uploaded rows on shutdown", producer.Channel);
                }
            }

            _stateStore.Save(state);
            _logger.LogInformation(
                "Shutdown flush uploaded ML feedback (channels={Channels})",
                batch.PresentChannelList);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug(
                "Shutdown flush cancelled or timed out after {Timeout}", timeout);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Shutdown flush threw");
        }
        finally
        {
            linkedCts.Dispose();
        }
    }

    /// <summary>
    /// Collects the nine channel slots from all producers. Each slot stays null unless its producer
    /// returned a non-empty array. Producers that threw are returned in FailedProducers so callers
    /// can skip marking them.
    /// </summary>
    private DrainedBatch BuildBatch(string? lastUploadUtc, CancellationToken ct)
    {
        string? scoring = null;
        string? tamper = null;
        string? layout = null;
        string? uvTelemetry = null;
        string? uvProfiles = null;
        string? irTelemetry = null;
        string? ocrQuality = null;
        string? scoringCandidates = null;
        string? portraitOutcome = null;
        var failed = new List<IFraudFeedbackProducer>();

        foreach (IFraudFeedbackProducer producer in _producers)
        {
            ct.ThrowIfCancellationRequested();

            string? json;
            try
            {
                json = producer.DrainPendingJson(lastUploadUtc, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Producer {Channel} threw while draining; skipping this tick", producer.Channel);
                // A producer that throws while draining loses only its own channel this pass, and
                // is not marked uploaded, so its pending rows are retried on a later pass.
                failed.Add(producer);
                continue;
            }

            // Null, blank and "[]" results leave their slot null, so a producer with nothing
            // pending adds no channel to the batch.
            if (!IsNonEmptyArray(json))
            {
                continue;
            }

            // If two producers share a channel, the later one in list order fills the slot. A
            // channel value with no case here is dropped.
            switch (producer.Channel)
            {
                case FraudFeedbackChannel.ScoringFeedback:
                    scoring = json;
                    break;
                case FraudFeedbackChannel.TamperFeedback:
                    tamper = json;
                    break;
                case FraudFeedbackChannel.LayoutSamples:
                    layout = json;
                    break;
                case FraudFeedbackChannel.UvTelemetry:
                    uvTelemetry = json;
                    break;
                case FraudFeedbackChannel.UvProfiles:
                    uvProfiles = json;
                    break;
                case FraudFeedbackChannel.IrTelemetry:
                    irTelemetry = json;
                    break;
                case FraudFeedbackChannel.OcrQuality:
                    ocrQuality = json;
                    break;
                case FraudFeedbackChannel.ScoringCandidates:
                    scoringCandidates = json;
                    break;
                case FraudFeedbackChannel.PortraitOutcome:
                    portraitOutcome = json;
                    break;
            }
        }

        return new DrainedBatch(new FraudFeedbackBatch(
            scoring, tamper, layout, uvTelemetry, uvProfiles,
            irTelemetry, ocrQuality, scoringCandidates, portraitOutcome)) { FailedProducers = failed };
    }

    /// <summary>
    /// Only an exact empty array after trimming outer whitespace counts as empty. "  []  " returns
    /// false, while "[ ]" does not match "[]" and returns true.
    /// </summary>
    private static bool IsNonEmptyArray(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        return !json.AsSpan().Trim().SequenceEqual("[]".AsSpan());
    }

    /// <summary>
    /// Turns the stored download watermark into a UTC time. A null, blank or unparsable value falls
    /// back to the minimum date, which asks the cloud for everything.
    /// </summary>
    private static DateTime ParseSince(string? isoString)
    {
        if (string.IsNullOrWhiteSpace(isoString))
        {
            return DateTime.MinValue.ToUniversalTime();
        }

        // The first parse keeps an explicit zone such as a trailing Z or an offset. A string
        // without a zone parses as Unspecified, so it is parsed again as UTC instead of being read
        // in local time.
        if ((DateTime.TryParse(isoString, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsed)
                && parsed.Kind != DateTimeKind.Unspecified)
            || DateTime.TryParse(isoString, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed))
        {
            return parsed.ToUniversalTime();
        }

        return DateTime.MinValue.ToUniversalTime();
    }

    /// <summary>
    /// Pairs the upload batch with the producers that failed to drain. It lets both callers decide
    /// emptiness and build a log label without re-checking producers.
    /// </summary>
    private readonly struct DrainedBatch
    {
        public DrainedBatch(FraudFeedbackBatch batch)
        {
            Batch = batch;
        }

        public FraudFeedbackBatch Batch { get; }

        public List<IFraudFeedbackProducer>? FailedProducers { get; init; }

        /// <summary>
        /// True only when all nine slots are null, and in that case both callers skip the upload.
        /// </summary>
        public bool IsEmpty =>
            Batch.ScoringFeedbackJson == null
            && Batch.TamperFeedbackJson == null
            && Batch.LayoutSamplesJson == null
            && Batch.UvTelemetryJson == null
            && Batch.UvProfilesJson == null
            && Batch.IrTelemetryJson == null
            && Batch.OcrQualityJson == null
            && Batch.ScoringCandidatesJson == null
            && Batch.PortraitOutcomeJson == null;

        /// <summary>
        /// Lists the present slots in a fixed order for logging. For example, only scoring and OCR
        /// data gives "scoring,ocr", and no data gives "(none)".
        /// </summary>
        public string PresentChannelList
        {
            get
            {
                var channels = new List<string>(9);
                if (Batch.ScoringFeedbackJson != null) channels.Add("scoring");
                if (Batch.TamperFeedbackJson != null) channels.Add("tamper");
                if (Batch.LayoutSamplesJson != null) channels.Add("layout");
                if (Batch.UvTelemetryJson != null) channels.Add("uv_tel");
                if (Batch.UvProfilesJson != null) channels.Add("uv_prof");
                if (Batch.IrTelemetryJson != null) channels.Add("ir_tel");
                if (Batch.OcrQualityJson != null) channels.Add("ocr");
                if (Batch.ScoringCandidatesJson != null) channels.Add("candidates");
                if (Batch.PortraitOutcomeJson != null) channels.Add("portrait");
                return channels.Count != 0 ? string.Join(",", channels) : "(none)";
            }
        }
    }
}
