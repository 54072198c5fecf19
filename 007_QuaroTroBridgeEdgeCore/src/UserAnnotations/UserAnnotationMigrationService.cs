/*
 * Moves user flags and notes from per-key JSON files under the annotations folder into the SQLite
 * tables, as a background task started with the host. StartAsync launches RunAsync and returns at
 * once, and StopAsync cancels it and waits. RunAsync checks the folder, ensures the schema, lists
 * the JSON files and hands them to MigrateFilesAsync. That method inserts each row only if an
 * equal row is absent, then renames the file with a ".migrated" suffix so later starts skip it.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.UserAnnotations;

public sealed class UserAnnotationMigrationService : IHostedService
{
    /// <summary>
    /// Snake-case names with case-insensitive matching, so keys such as flag_type or timestamp_utc
    /// bind to the entry records.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    private const string AnnotationsDirectoryName = "user_annotations";
    private const string MigratedExtension = ".migrated";

    private readonly ISessionDatabase _database;
    private readonly string _basePath;
    private readonly MigrationMarkerStore? _markers;
    private readonly ILogger<UserAnnotationMigrationService> _logger;
    private CancellationTokenSource? _cts;
    private Task? _backfillTask;

    public UserAnnotationMigrationService(
        ISessionDatabase database,
        IOptions<SessionStorageOptions> storageOptions,
        ILogger<UserAnnotationMigrationService> logger,
        MigrationMarkerStore? markers = null)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _logger = logger;
        _markers = markers;
        var configured = storageOptions.Value.BasePath;
        // An empty or whitespace BasePath falls back to the default path, so migration still finds
        // a folder when nothing is configured.
        _basePath = !string.IsNullOrWhiteSpace(configured)
            ? configured
            : SessionStorageOptions.ResolveDefaultBasePath();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The linked source lets either host cancellation or StopAsync stop the backfill;
        // returning a completed task keeps host startup from waiting on the migration.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _backfillTask = Task.Run(() => RunAsync(_cts.Token), _cts.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _cts?.Cancel();
        if (_backfillTask is not null)
        {
            // The wait is bounded by the shutdown token; if that fires first, the
            // OperationCanceledException is swallowed and the backfill is left to observe its own
            // cancellation.
            try { await _backfillTask.WaitAsync(cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _logger.LogWarning(ex, "User-annotation migration did not finish cleanly during shutdown"); }
        }
        _cts?.Dispose();
    }

    /// <summary>
    /// Cancellation ends the run silently. Any other failure is logged and skips the marker, and
    /// files that keep their .json name are picked up again on the next start.
    /// </summary>
    internal async Task RunAsync(CancellationToken ct)
    {
        try
        {
            var directory = Path.Combine(_basePath, AnnotationsDirectoryName);
            if (!Directory.Exists(directory))
            {
                _logger.LogDebug(
                    "User-annotations directory {Path} does not exist; skipping migration",
                    directory);
                // Returns before the marker is recorded, as does the empty-folder case below.
                return;
            }

            // Must run before MigrateFilesAsync, whose commands insert into user_flags and
            // user_notes.
            _database.EnsureSchema();

            string[] sources;
            try
            {
                sources = Directory.GetFiles(directory, "*.json", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to enumerate user-annotation JSON files at {Path}", directory);
                return;
            }

            if (sources.Length == 0) return;

            // The counts include only rows actually inserted and files actually renamed, so a
            // rerun over already-imported data logs nothing.
            var (migratedFiles, migratedFlags, migratedNotes) = await MigrateFilesAsync(sources, ct).ConfigureAwait(false);
            if (migratedFiles > 0)
            {
                _logger.LogInformation(
                    "Phase-3 user-annotation migration complete: files={Files}, flags={Flags}, notes={Notes}",
                    migratedFiles, migratedFlags, migratedNotes);
            }

            // Reached after the loop whether or not some files were skipped as malformed or failed
            // to rename.
            _markers?.MarkFirstCompleted(AnnotationsDirectoryName, DateTime.UtcNow);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "User-annotation migration aborted; will retry on next start");
        }
    }

    /// <summary>
    /// Matches the legacy file shape; either list may be absent, in which case it stays null and is
    /// skipped.
    /// </summary>
    private sealed class AnnotationFileDto
    {
        public List<UserFlagEntry>? Flags { get; set; }
        public List<UserNoteEntry>? Notes { get; set; }
    }

    private async Task<(int Files, int Flags, int Notes)> MigrateFilesAsync(
        string[] sources,
        CancellationToken ct)
    {
        int files = 0, flags = 0, notes = 0;

        // One connection and two commands serve every file; parameters are declared once and only
        // their values change per row.
        using var connection = _database.OpenConnection();
        using var insertFlag = connection.CreateCommand();
        // NOT EXISTS makes reruns idempotent. IFNULL treats a null reason and an empty one as
        // equal, and added_by is not compared, so a duplicate that differs only in staff name is
        // not inserted.
        insertFlag.CommandText = @"
INSERT INTO user_flags (annotation_key, flag_kind, reason, added_by, added_at_utc)
SELECT $key, $flag_kind, $reason, $added_by, $added_at_utc
WHERE NOT EXISTS (
    SELECT 1 FROM user_flags
     WHERE annotation_key = $key
       AND flag_kind = $flag_kind
       AND IFNULL(reason,'') = IFNULL($reason,'')
       AND added_at_utc = $added_at_utc
);";
        insertFlag.Parameters.Add("$key", SqliteType.Text);
        insertFlag.Parameters.Add("$flag_kind", SqliteType.Text);
        insertFlag.Parameters.Add("$reason", SqliteType.Text);
        insertFlag.Parameters.Add("$added_by", SqliteType.Text);
        insertFlag.Parameters.Add("$added_at_utc", SqliteType.Text);

        using var insertNote = connection.CreateCommand();
        insertNote.CommandText = @"
INSERT INTO user_notes (annotation_key, body, added_by, added_at_utc)
SELECT $key, $body, $added_by, $added_at_utc
WHERE NOT EXISTS (
    SELECT 1 FROM user_notes
     WHERE annotation_key = $key
       AND body = $body
       AND added_at_utc = $added_at_utc
);";
        insertNote.Parameters.Add("$key", SqliteType.Text);
        insertNote.Parameters.Add("$body", SqliteType.Text);
        insertNote.Parameters.Add("$added_by", SqliteType.Text);
        insertNote.Parameters.Add("$added_at_utc", SqliteType.Text);

        foreach (var source in sources)
        {
            ct.ThrowIfCancellationRequested();

            // The file name without extension becomes the annotation key, e.g. "abc.json" is
            // stored under key "abc".
            var stem = Path.GetFileNameWithoutExtension(source);
            if (string.IsNullOrWhiteSpace(stem)) continue;
            // A sibling with the .migrated suffix means this file was already handled, so it is
            // skipped.
            if (File.Exists(source + MigratedExtension))
                continue;

            AnnotationFileDto? parsed;
            try
            {
                using var stream = File.OpenRead(source);
                parsed = await JsonSerializer.DeserializeAsync<AnnotationFileDto>(stream, JsonOpts, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The file is not renamed, so it is parsed again on every start until it is fixed
                // or removed.
                _logger.LogWarning(ex, "Skipping malformed user-annotation file {Path}; leaving in place", source);
                continue;
            }

            if (parsed?.Flags is { Count: > 0 } flagList)
            {
                foreach (var flag in flagList)
                {
                    if (flag is null) continue;

                    insertFlag.Parameters["$key"].Value = stem;
                    // JSON may omit flag_type, so a missing kind is stored as an empty string
                    // rather than dropping the flag.
                    insertFlag.Parameters["$flag_kind"].Value = flag.FlagType ?? string.Empty;
                    insertFlag.Parameters["$reason"].Value = (object?)flag.Description ?? DBNull.Value;
                    insertFlag.Parameters["$added_by"].Value = (object?)flag.StaffName ?? DBNull.Value;
                    insertFlag.Parameters["$added_at_utc"].Value = SqliteUserAnnotationStore.FormatUtc(flag.TimestampUtc);
                    if (await insertFlag.ExecuteNonQueryAsync(ct).ConfigureAwait(false) > 0) flags++;
                }
            }

            if (parsed?.Notes is { Count: > 0 } noteList)
            {
                foreach (var note in noteList)
                {
                    // Unlike flags, notes without text are skipped entirely.
                    if (note is null || string.IsNullOrEmpty(note.Text)) continue;

                    insertNote.Parameters["$key"].Value = stem;
                    insertNote.Parameters["$body"].Value = note.Text;
                    insertNote.Parameters["$added_by"].Value = (object?)note.Author ?? DBNull.Value;
                    insertNote.Parameters["$added_at_utc"].Value = SqliteUserAnnotationStore.FormatUtc(note.TimestampUtc);
                    if (await insertNote.ExecuteNonQueryAsync(ct).ConfigureAwait(false) > 0) notes++;
                }
            }

            try
            {
                // The rename happens only after every row is inserted. If the process stops in
                // between, the rerun repeats the inserts and NOT EXISTS drops the duplicates.
                File.Move(source, source + MigratedExtension, overwrite: true);
                files++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to rename migrated user-annotation file {Path}; will retry next start", source);
            }
        }

        return (files, flags, notes);
    }
}
