using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaroTro.Bridge.Edge.Core.Scoring.Templates;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;

namespace QuaroTro.Bridge.Edge.Core.Cloud.ML;

#region FraudFeedbackMigrationService

/// <summary>
/// Hosted service that backfills the legacy scoring, tamper and layout-sample JSONL files into the
/// fraud_feedback table once per boot, then renames each file so later boots skip it.
/// </summary>
public sealed class FraudFeedbackMigrationService : IHostedService
{
    private const string MigratedExtension = ".migrated";

    private readonly ISessionDatabase _database;
    private readonly string _fraudModelsRoot;
    private readonly string _fraudTemplateSamplesRoot;
    private readonly MigrationMarkerStore? _markers;
    private readonly ILogger<FraudFeedbackMigrationService> _logger;
    private CancellationTokenSource? _cts;
    private Task? _backfillTask;

    public FraudFeedbackMigrationService(
        ISessionDatabase database,
        ILogger<FraudFeedbackMigrationService> logger,
        MigrationMarkerStore? markers = null)
        : this(
            database,
            fraudModelsRoot: FraudFeedbackLogStore.DefaultRoot(),
            fraudTemplateSamplesRoot: FileBasedLayoutSampleStore.DefaultRoot(),
            logger,
            markers)
    {
    }

    internal FraudFeedbackMigrationService(
        ISessionDatabase database,
        string fraudModelsRoot,
        string fraudTemplateSamplesRoot,
        ILogger<FraudFeedbackMigrationService> logger,
        MigrationMarkerStore? markers = null)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _fraudModelsRoot = fraudModelsRoot
            ?? throw new ArgumentNullException(nameof(fraudModelsRoot));
        _fraudTemplateSamplesRoot = fraudTemplateSamplesRoot
            ?? throw new ArgumentNullException(nameof(fraudTemplateSamplesRoot));
        _markers = markers;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The pass runs on a background task so StartAsync returns at once and host startup is not
        // held up by file I/O.
        _backfillTask = Task.Run(() => RunAsync(_cts.Token), _cts.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancel first so the per-line token checks stop the pass before we wait on it.
        _cts?.Cancel();
        if (_backfillTask is not null)
        {
            try
            {
                // Bounded by the host's shutdown timeout. We do not block on
                // disk I/O past cancellation (each per-file pass polls the
                // token before/after the read), so this returns promptly.
                await _backfillTask.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Stop() cancelled us — expected.
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Fraud-feedback migration did not finish cleanly during shutdown");
            }
        }
        // Disposed only after the wait, because the running pass still reads the token until it
        // observes cancellation.
        _cts?.Dispose();
    }

    /// <summary>
    /// Performs one pass: reads every live JSONL/sample file under the
    /// cloud-ML training roots, INSERTs each row, then renames each
    /// successfully-ingested file to <c>.migrated</c>.
    /// </summary>
    internal async Task RunAsync(CancellationToken ct)
    {
        try
        {
            // The table must exist before any INSERT; an exception here lands in the catch below
            // and leaves the marker unset.
            _database.EnsureSchema();

            var totalRows = 0;
            var migratedFiles = 0;

            // scoring_feedback.jsonl — channel=scoring_feedback, jurisdiction
            // is NULL because the file carries no per-jurisdiction partitioning.
            var (rows, files) = await MigrateChannelFileAsync(
                Path.Combine(_fraudModelsRoot, "scoring_feedback.jsonl"),
                channel: "scoring_feedback",
                jurisdiction: null,
                tsExtractor: TryReadTsField,
                ct).ConfigureAwait(false);
            totalRows += rows;
            migratedFiles += files;

            // tamper_feedback.jsonl — same shape, different channel.
            (rows, files) = await MigrateChannelFileAsync(
                Path.Combine(_fraudModelsRoot, "tamper_feedback.jsonl"),
                channel: "tamper_feedback",
                jurisdiction: null,
                tsExtractor: TryReadTsField,
                ct).ConfigureAwait(false);
            totalRows += rows;
            migratedFiles += files;

            // Per-jurisdiction layout samples. The jurisdiction component is
            // taken from the file name. The captured-at field inside each
            // line is `CapturedAtUtc`, not `ts`.
            (rows, files) = await MigrateLayoutSamplesAsync(ct).ConfigureAwait(false);
            totalRows += rows;
            migratedFiles += files;

            // A boot with nothing left to migrate logs nothing, so repeated starts stay quiet.
            if (migratedFiles > 0)
            {
                _logger.LogInformation(
                    "Phase-4 fraud-feedback migration complete: files={Files}, rows={Rows}",
                    migratedFiles, totalRows);
            }

            // Record first-completion regardless of whether we had anything
            // to migrate — the marker is about "did the service run cleanly",
            // not "did it move data". Errors above leave it un-marked so the
            // next boot retries.
            _markers?.MarkFirstCompleted("fraud_feedback", DateTime.UtcNow);
        }
        catch (OperationCanceledException)
        {
            // App-shutdown cancellation; not an error.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Fraud-feedback migration aborted; will retry on next start");
        }
    }

    /// <summary>
    /// Backfills <c>layout_samples</c> from the per-jurisdiction JSONL files
    /// written by <see cref="FileBasedLayoutSampleStore"/>. The filename is
    /// <c>{slug(jurisdiction)}_{slug(documentType)}.jsonl</c>; we take the
    /// part before the last underscore as the jurisdiction. We deliberately
    /// do NOT parse the document-type — only the captured timestamp is needed.
    /// </summary>
    private async Task<(int Rows, int Files)> MigrateLayoutSamplesAsync(CancellationToken ct)
    {
        // A missing samples directory means there is nothing to backfill; this is not an error and
        // the marker still gets set.
        if (!Directory.Exists(_fraudTemplateSamplesRoot))
        {
            return (0, 0);
        }

        string[] files;
        try
        {
            // Only the top directory is scanned; JSONL files in subfolders are never migrated.
            files = Directory.GetFiles(
                _fraudTemplateSamplesRoot,
                "*.jsonl",
                SearchOption.TopDirectoryOnly);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to enumerate layout-sample JSONL files at {Path}", _fraudTemplateSamplesRoot);
            return (0, 0);
        }

        var totalRows = 0;
        var migratedFiles = 0;
        foreach (var file in files)
        {
            // Polled between files so shutdown does not wait for the whole directory to finish.
            ct.ThrowIfCancellationRequested();
            var fileNameNoExt = Path.GetFileNameWithoutExtension(file);
            // For example "us-ca_driver-license" yields the jurisdiction "us-ca"; a name with no
            // usable underscore stores NULL.
            var jurisdiction = ExtractLayoutJurisdiction(fileNameNoExt);
            var (rows, migrated) = await MigrateOneFileAsync(
                file,
                channel: "layout_samples",
                jurisdiction: jurisdiction,
                tsExtractor: TryReadCapturedAtUtcField,
                ct).ConfigureAwait(false);
            totalRows += rows;
            if (migrated) migratedFiles++;
        }
        return (totalRows, migratedFiles);
    }

    /// <summary>
    /// Handles the per-file backfill for one channel and returns (rows,
    /// fileMigrated). Returns (0, 0) when the source file does not exist.
    /// </summary>
    private async Task<(int Rows, int Files)> MigrateChannelFileAsync(
        string sourcePath,
        string channel,
        string? jurisdiction,
        Func<string, string?> tsExtractor,
        CancellationToken ct)
    {
        // A missing file counts as zero rows and zero files, so each channel file may be absent on
        // its own.
        if (!File.Exists(sourcePath))
        {
            return (0, 0);
        }
        var (rows, migrated) = await MigrateOneFileAsync(
            sourcePath, channel, jurisdiction, tsExtractor, ct).ConfigureAwait(false);
        return (rows, migrated ? 1 : 0);
    }

    /// <summary>
    /// Ingests a single JSONL file into <c>fraud_feedback</c>, then
    /// renames it to <c>{path}.migrated</c>. The whole file is read into
    /// memory once and each line is inserted with one command.
    ///
    /// <para>Each INSERT is guarded by a <c>WHERE NOT EXISTS</c> check on
    /// <c>(channel, payload_json, captured_at_utc)</c>, so re-scanning a file
    /// that was partly ingested before does not duplicate rows.</para>
    /// </summary>
    private async Task<(int Rows, bool Migrated)> MigrateOneFileAsync(
        string sourcePath,
        string channel,
        string? jurisdiction,
        Func<string, string?> tsExtractor,
        CancellationToken ct)
    {
        var migratedPath = sourcePath + MigratedExtension;
        // The check runs on every file, so a leftover source is left untouched whenever its
        // .migrated twin exists.
        if (File.Exists(migratedPath))
        {
            // Already done on a previous boot but the source file is somehow
            // back (manual copy?). Do NOT re-insert — double counting is what
            // the migrated marker exists to prevent.
            return (0, false);
        }

        string[] lines;
        try
        {
            // A read failure skips only this file; the others in the pass still run.
            lines = await File.ReadAllLinesAsync(sourcePath, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to read fraud-feedback source {Path}; leaving in place", sourcePath);
            return (0, false);
        }

        var inserted = 0;
        // One connection and one prepared command serve every line of the file; only the parameter
        // values change per line.
        using var connection = _database.OpenConnection();

        using var insert = connection.CreateCommand();
        insert.CommandText = """
INSERT INTO fraud_feedback (channel, jurisdiction, payload_json, captured_at_utc)
SELECT $channel, $jurisdiction, $payload_json, $captured_at_utc
WHERE NOT EXISTS (
    SELECT 1 FROM fraud_feedback
     WHERE channel = $channel
       AND payload_json = $payload_json
       AND captured_at_utc = $captured_at_utc
);
""";
        insert.Parameters.Add("$channel", SqliteType.Text);
        insert.Parameters.Add("$jurisdiction", SqliteType.Text);
        insert.Parameters.Add("$payload_json", SqliteType.Text);
        insert.Parameters.Add("$captured_at_utc", SqliteType.Text);

        foreach (var rawLine in lines)
        {
            ct.ThrowIfCancellationRequested();
            // Blank lines are skipped before parsing, so they never reach the timestamp log below.
            if (string.IsNullOrWhiteSpace(rawLine))
            {
                continue;
            }

            // The trimmed text is what gets stored and compared, so the same row with different
            // surrounding whitespace still dedupes.
            var trimmed = rawLine.Trim();
            var ts = tsExtractor(trimmed);
            // A line without a usable timestamp is dropped, not inserted with NULL; the NOT EXISTS
            // match on captured_at_utc needs a value.
            if (string.IsNullOrEmpty(ts))
            {
                _logger.LogDebug(
                    "Skipping fraud-feedback line in {Path}: missing timestamp field", sourcePath);
                continue;
            }

            insert.Parameters["$channel"].Value = channel;
            // SQLite needs DBNull rather than a C# null to bind a NULL parameter.
            insert.Parameters["$jurisdiction"].Value = (object?)jurisdiction ?? DBNull.Value;
            insert.Parameters["$payload_json"].Value = trimmed;
            insert.Parameters["$captured_at_utc"].Value = ts;

            var rows = await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            // Zero affected rows means NOT EXISTS found an identical row already, so duplicates
            // are not counted as inserted.
            if (rows > 0)
            {
                inserted++;
            }
        }

        // Rename only after all rows were inserted; the rename is the
        // "I am done" barrier. If we crash between the INSERTs and the
        // rename, the next boot re-scans the same JSONL and the NOT EXISTS
        // guard skips already-landed rows — so the leftover file is safe
        // to retry.
        var renamed = false;
        try
        {
            // overwrite is true because the existence check above ran before the read, and the
            // target may have appeared since.
            File.Move(sourcePath, migratedPath, overwrite: true);
            renamed = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to rename migrated fraud-feedback file {Path}; will retry next start",
                sourcePath);
        }

        // A failed rename still reports its inserted rows but not a migrated file; the next boot
        // rescans and inserts nothing new.
        return (inserted, renamed);
    }

    /// <summary>
    /// Best-effort <c>ts</c> extraction from a JSONL line. Returns null on
    /// any error so the caller can skip the line without aborting the file.
    /// </summary>
    private static string? TryReadTsField(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("ts", out var tsElem))
            {
                return null;
            }
            // A numeric or null ts yields null, which drops the line.
            return tsElem.ValueKind == JsonValueKind.String
                ? tsElem.GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Best-effort <c>CapturedAtUtc</c> extraction from a layout-sample JSONL
    /// line. Returns null on any error. The layout-sample schema uses
    /// PascalCase <c>CapturedAtUtc</c>; we project that to the ISO-8601
    /// string the <c>captured_at_utc</c> column expects.
    /// </summary>
    private static string? TryReadCapturedAtUtcField(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("CapturedAtUtc", out var tsElem))
            {
                return null;
            }
            if (tsElem.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            var raw = tsElem.GetString();
            if (string.IsNullOrEmpty(raw))
            {
                return null;
            }
            // Normalise to the "O" round-trip form.
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            {
                return DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
                    .ToString("O", CultureInfo.InvariantCulture);
            }
            // Fall back to the original string if it's not parseable — the
            // dedupe check is still applied.
            return raw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Extracts the jurisdiction component from a layout-sample file name
    /// (without extension). The on-disk name is <c>{slug(jurisdiction)}_{slug(documentType)}</c>,
    /// so the jurisdiction is the substring before the last underscore.
    /// Returns null if the file name does not match the convention.
    /// </summary>
    private static string? ExtractLayoutJurisdiction(string fileNameNoExt)
    {
        if (string.IsNullOrEmpty(fileNameNoExt))
        {
            return null;
        }
        var lastUnderscore = fileNameNoExt.LastIndexOf('_');
        // Zero means the name begins with the underscore, so there is no prefix; -1 means there is
        // no underscore at all.
        if (lastUnderscore <= 0)
        {
            return null;
        }
        // The original jurisdiction string can not be reconstructed from the
        // slug, so we keep the slug as the stored value.
        var prefix = fileNameNoExt[..lastUnderscore];
        return string.IsNullOrEmpty(prefix) ? null : prefix;
    }
}

#endregion
