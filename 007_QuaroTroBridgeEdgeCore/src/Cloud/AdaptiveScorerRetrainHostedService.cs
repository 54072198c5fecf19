using System.Data.Common;
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using QuaroTro.Bridge.Edge.Core.Scoring;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud
{
    /// <summary>
    /// Periodic logistic-regression retrain over the unified feedback store,
    /// fitting the labels collected from operator feedback on the device.
    ///
    /// Cadence:
    ///   - 15-min initial delay so the service finishes boot before this
    ///     consumes I/O on anything.
    ///   - 6-hour steady-state interval thereafter — the I/O cost is dominated
    ///     by the rolling-buffer JSONL parse + SQLite scan.
    ///
    /// Skip behaviour:
    ///   - If <see cref="IAdaptiveScorer.CurrentSource"/> is "cloud" we are
    ///     authoritative from the hub and a local fit would only overwrite it.
    ///   - If the trainer produces no model, skip silently.
    ///   - Hosted-service failures NEVER crash the host — every tick is wrapped in
    ///     try/catch and logged.
    /// </summary>
    public sealed class AdaptiveScorerRetrainHostedService : BackgroundService
    {
        /// <summary>Initial delay before the first tick — give the host time to settle.</summary>
        public static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(15);

        /// <summary>Steady-state interval between retrain ticks.</summary>
        public static readonly TimeSpan RetrainInterval = TimeSpan.FromHours(6);

        private readonly ISessionDatabase _database;
        private readonly IAdaptiveScorer _adaptiveScorer;
        private readonly ILogger<AdaptiveScorerRetrainHostedService> _logger;
        private readonly string _fleetScoringPath;
        private readonly TimeSpan _initialDelay;
        private readonly TimeSpan _interval;

        /// <summary>
        /// Production constructor for DI, using the ProgramData fleet buffer path and the 15-minute
        /// / 6-hour cadence.
        /// </summary>
        public AdaptiveScorerRetrainHostedService(
            ISessionDatabase database,
            IAdaptiveScorer adaptiveScorer,
            ILogger<AdaptiveScorerRetrainHostedService> logger)
            : this(database, adaptiveScorer, logger, DefaultFleetPath(), InitialDelay, RetrainInterval)
        {
        }

        // Test-only constructor so we can drive shorter intervals without touching the
        // production defaults. Keeps the public ctor stable for DI.
        internal AdaptiveScorerRetrainHostedService(
            ISessionDatabase database,
            IAdaptiveScorer adaptiveScorer,
            ILogger<AdaptiveScorerRetrainHostedService> logger,
            string fleetScoringPath,
            TimeSpan initialDelay,
            TimeSpan interval)
        {
            _database = database;
            _adaptiveScorer = adaptiveScorer;
            _logger = logger;
            _fleetScoringPath = fleetScoringPath;
            _initialDelay = initialDelay;
            _interval = interval;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation(
                "AdaptiveScorerRetrainHostedService started, initialDelay={InitialDelay}, interval={Interval}",
                _initialDelay,
                _interval);

            try
            {
                // A cancellation during the initial delay ends the service before any retrain
                // runs.
                await Task.Delay(_initialDelay, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // The delay comes after each tick, so ticks are spaced by the interval plus the
            // retrain time rather than run at fixed clock times.
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    TryRetrainOnce();
                }
                catch (Exception ex)
                {
                    // Last-line-of-defence — every retrain method already swallows
                    // its own SQLite/IO errors, but if something we didn't expect
                    // surfaces here we MUST NOT crash the BackgroundService because
                    // that takes out the whole host. Log and keep going.
                    _logger.LogWarning(
                        ex,
                        "AdaptiveScorer local retrain tick failed");
                }

                try
                {
                    // Cancellation during the wait ends the loop quietly instead of faulting
                    // ExecuteAsync.
                    await Task.Delay(_interval, stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// One synchronous retrain pass — collects labeled feedback from local
        /// SQLite + the fleet rolling buffer, calls the trainer, and applies the
        /// model if it produced one. Internal for test driving; the hosted
        /// service wraps it in a try/catch + delay loop.
        ///
        /// Returns true if a new model was applied, false for "skip / not enough
        /// data".
        /// </summary>
        internal bool TryRetrainOnce()
        {
            // The comparison ignores case, so "Cloud" and "CLOUD" also block a local overwrite.
            if (string.Equals(_adaptiveScorer.CurrentSource, "cloud", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogDebug(
                    "AdaptiveScorer local retrain skipped — Cloud model is loaded");
                return false;
            }

            // Pull labels from BOTH sources — union is what we hand the trainer.
            var samples = new List<FraudFeedbackEntry>(capacity: 256);
            // Both loaders swallow their own errors. A failing source just contributes no samples,
            // so training can proceed on the other source alone.
            LoadLocalSqliteSamples(samples);
            LoadFleetFileSamples(samples);

            // Pick a monotonic version. Floor at 1.
            var nextVersion = Math.Max(1, _adaptiveScorer.ModelVersion + 1);
            // A null result means no model was produced, such as too little usable data; the
            // current model stays in place.
            var trained = AdaptiveScorerTrainer.TryTrain(samples, nextVersion, _logger);
            if (trained is null)
            {
                return false;
            }

            _adaptiveScorer.ApplyModel(trained);
            _logger.LogInformation(
                "AdaptiveScorer local retrain applied version={Version} samples={Samples}",
                trained.Version,
                samples.Count);
            return true;
        }

        /// <summary>
        /// Pull the recent scoring_feedback rows from local SQLite and run them
        /// through the trainer's parser. SQLite errors are converted to
        /// warnings + return — we'd rather train on a partial set than abort.
        /// </summary>
        private void LoadLocalSqliteSamples(List<FraudFeedbackEntry> sink)
        {
            try
            {
                // Only the newest 500 rows (highest id first) are read, which caps the local
                // sample size per tick.
                using var connection = _database.OpenConnection();
                using var command = connection.CreateCommand();
                command.CommandText = """
                    SELECT payload_json
                    FROM fraud_feedback
                    WHERE channel = 'scoring_feedback'
                    ORDER BY id DESC
                    LIMIT 500;
                    """;
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // GetString throws on a NULL payload_json; the catch below then ends the read,
                    // keeping only the rows already added.
                    var payloadJson = reader.GetString(0);
                    // Rows the trainer's parser rejects are skipped one by one rather than
                    // aborting the whole read.
                    if (AdaptiveScorerTrainer.TryParseEntry(payloadJson, out var entry) && entry is not null)
                    {
                        sink.Add(entry);
                    }
                }
            }
            catch (SqliteException ex)
            {
                _logger.LogWarning(ex, "Failed to read local scoring_feedback for retrain");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unexpected failure reading local scoring_feedback");
            }
        }

        /// <summary>
        /// Pull the fleet rolling buffer and merge in the same shape.
        ///
        /// File format: each line is either a JSON array of entries or a single
        /// JSON object. We tolerate both shapes.
        /// </summary>
        private void LoadFleetFileSamples(List<FraudFeedbackEntry> sink)
        {
            try
            {
                if (!File.Exists(_fleetScoringPath))
                {
                    return;
                }

                // Lines are streamed rather than loaded all at once. One malformed JSON array line
                // throws out of the loop, so later lines are dropped, but entries already added
                // are kept.
                foreach (var line in File.ReadLines(_fleetScoringPath))
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    var trimmed = line.Trim();
                    if (trimmed.StartsWith('['))
                    {
                        using var doc = JsonDocument.Parse(trimmed);
                        // A line starting with '[' that parses to something other than an array is
                        // skipped.
                        if (doc.RootElement.ValueKind != JsonValueKind.Array)
                        {
                            continue;
                        }

                        foreach (var element in doc.RootElement.EnumerateArray())
                        {
                            // Each array element is re-serialized to raw text so it goes through
                            // the same parser as a single-object line.
                            if (AdaptiveScorerTrainer.TryParseEntry(element.GetRawText(), out var entry) && entry is not null)
                            {
                                sink.Add(entry);
                            }
                        }

                        continue;
                    }

                    if (AdaptiveScorerTrainer.TryParseEntry(trimmed, out var singleEntry) && singleEntry is not null)
                    {
                        sink.Add(singleEntry);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read fleet scoring_feedback for retrain");
            }
        }

        /// <summary>Default location of the fleet scoring feedback buffer.</summary>
        private static string DefaultFleetPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "QuaroTro",
                "fraud_fleet",
                "scoring_feedback.jsonl");
        }
    }
}
