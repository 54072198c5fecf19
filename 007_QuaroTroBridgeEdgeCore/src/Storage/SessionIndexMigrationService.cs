using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Pipeline;

namespace QuaroTro.Bridge.Edge.Core.Storage;

public sealed class SessionIndexMigrationService : Microsoft.Extensions.Hosting.IHostedService
{
    /// <summary>
    /// Internal visibility exposes this name outside the class. Renaming it changes which file
    /// marks the walk as done, so the walk reruns.
    /// </summary>
    internal const string FolderWalkMarkerFileName = ".session_index_v1";
    private const string NameSearchBackfillMarkerFileName = ".session_index_namesearch_v1";
    private const string PrimaryReasonBackfillMarkerFileName = ".session_index_primary_reason_v1";

    private readonly ISessionDatabase _database;
    private readonly string _basePath;
    private readonly ISessionIndexWriter? _indexWriter;
    private readonly SessionFolderEnumerator _folderEnumerator;
    private readonly ISessionStore _store;
    private readonly Microsoft.Extensions.Logging.ILogger<SessionIndexMigrationService> _logger;
    private System.Threading.CancellationTokenSource? _cts;
    private System.Threading.Tasks.Task? _backfillTask;

    public SessionIndexMigrationService(
        ISessionDatabase database,
        IOptions<SessionStorageOptions> storageOptions,
        Microsoft.Extensions.Logging.ILogger<SessionIndexMigrationService> logger,
        ISessionIndexWriter? indexWriter = null,
        SessionFolderEnumerator? folderEnumerator = null,
        ISessionStore? store = null)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _logger = logger;
        _indexWriter = indexWriter;
        // DPAPI-decryption is mandatory to extract dob/region/sex from meta.json on legacy sessions;
        // a plaintext store here would silently produce null fields.
        _store = store ?? DpapiSessionStore.CreateUnlogged();

        // A blank configured path falls back to the default root. Markers and the folder walk both
        // use the resolved path.
        var configured = storageOptions.Value.BasePath;
        _basePath = !string.IsNullOrWhiteSpace(configured)
            ? configured
            : SessionStorageOptions.ResolveDefaultBasePath();
        // The default enumerator is built on the resolved path, so the walk and the marker files
        // refer to the same root.
        _folderEnumerator = folderEnumerator ?? new SessionFolderEnumerator(
            Options.Create(new SessionStorageOptions { BasePath = _basePath }),
            Microsoft.Extensions.Logging.Abstractions.NullLogger<SessionFolderEnumerator>.Instance);
    }

    public System.Threading.Tasks.Task StartAsync(System.Threading.CancellationToken cancellationToken)
    {
        // The linked source lets StopAsync cancel the backfill even when the host's start token
        // never fires.
        _cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Passing the token to Task.Run means a cancel before the task starts yields a cancelled
        // task, which StopAsync absorbs.
        _backfillTask = System.Threading.Tasks.Task.Run(
            () => RunAsync(_cts.Token),
            _cts.Token);
        // Returns at once so host startup does not wait for the folder walk.
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public async System.Threading.Tasks.Task StopAsync(System.Threading.CancellationToken cancellationToken)
    {
        _cts?.Cancel();
        if (_backfillTask is not null)
        {
            // Wait for the backfill only as long as the host's stop token
            // allows. The worst case of giving up early is a partially-seeded
            // index, which the marker logic re-attempts on next startup.
            try
            {
                // If the host's stop token fires first, the backfill may still be running when
                // this method returns.
                await _backfillTask.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (System.OperationCanceledException) { /* expected on shutdown */ }
            catch (System.Exception exc)
            {
                // Reached when the backfill task faulted instead of being cancelled.
                _logger.LogWarning(exc, "Session-index backfill did not finish cleanly during shutdown");
            }
        }
        _cts?.Dispose();
    }

    internal async System.Threading.Tasks.Task RunAsync(System.Threading.CancellationToken ct)
    {
        try
        {
            // Returning before any marker is written means every pass runs again once the path
            // exists.
            if (!System.IO.Directory.Exists(_basePath))
            {
                _logger.LogDebug("Session base path {Path} does not exist; skipping index backfill", _basePath);
                return;
            }

            // Ensure schema before any reads/writes — the connection opener also
            // ensures this on demand, but doing it explicitly makes the
            // dependency obvious and allows the marker file write to fail loudly
            // if the DB volume is unwritable.
            _database.EnsureSchema();

            // Three independent idempotent passes. Each writes its own marker
            // file so a partial run, kill, or schema-bump on one doesn't force
            // the others to rerun on next startup.
            //   1. Folder-walk INSERT-OR-IGNORE for the v1 index.
            //   2. name_search backfill for legacy rows (transactional,
            //      targeted UPDATE under a NULL+values predicate).
            //   3. primary_reason backfill for legacy rows.
            await RunFolderWalkBackfillAsync(ct).ConfigureAwait(false);
            // Runs after the folder walk. Rows inserted by the walk already carry name_search from
            // BindRow, so this pass only finds rows that were written without it.
            await RunNameSearchBackfillAsync(ct).ConfigureAwait(false);
            // Each pass checks its own marker, so a failure here leaves the earlier markers in
            // place. The exception then skips the prune, through RunAsync's catch.
            await RunPrimaryReasonBackfillAsync(ct).ConfigureAwait(false);

            // Prune orphan index rows for folders that no longer exist on disk,
            // but only when the parent root is reachable: if the basePath
            // directory no longer exists at all, skip outright rather than
            // deleting the whole index.
            await PruneOrphanRowsAsync(ct).ConfigureAwait(false);
        }
        catch (System.OperationCanceledException)
        {
            // shutdown raced the backfill; the next start re-runs it.
        }
        catch (System.Exception exc)
        {
            _logger.LogWarning(exc, "Session-index backfill aborted; will retry on next start");
        }
    }

    private async System.Threading.Tasks.Task PruneOrphanRowsAsync(System.Threading.CancellationToken ct)
    {
        // Without an index writer, orphan rows are never pruned at startup.
        if (_indexWriter is null) return;

        var reachableRoots = BuildReachableRoots();
        // With no reachable root the prune is skipped entirely. Passing an empty root list could
        // make every indexed folder look missing and empty the index.
        if (reachableRoots.Count == 0) return;

        try
        {
            await _indexWriter.PruneMissingFoldersAsync(reachableRoots, ct).ConfigureAwait(false);
        }
        catch (System.OperationCanceledException)
        {
            // Cancellation is rethrown so RunAsync treats it as shutdown. Any other prune failure
            // is only logged.
            throw;
        }
        catch (System.Exception exc)
        {
            _logger.LogWarning(exc, "Startup orphan-row prune failed; retention will reconcile on its next sweep");
        }
    }

    private System.Collections.Generic.List<string> BuildReachableRoots()
    {
        var roots = new System.Collections.Generic.List<string>();
        try
        {
            if (System.IO.Directory.Exists(_basePath))
            {
                roots.Add(_basePath);
            }
        }
        catch (System.Exception exc)
        {
            // A failed probe leaves the list empty, which disables the prune for this start.
            _logger.LogDebug(exc, "Could not probe the session root for reachability during startup prune");
        }
        return roots;
    }

    private async System.Threading.Tasks.Task RunFolderWalkBackfillAsync(System.Threading.CancellationToken ct)
    {
        var markerPath = System.IO.Path.Combine(_basePath, FolderWalkMarkerFileName);
        if (System.IO.File.Exists(markerPath))
        {
            _logger.LogDebug("Session index marker present at {Marker}; folder-walk backfill already done", markerPath);
            return;
        }

        // Walk the tree once. Each hit returns the immediate session folder
        // path; we then look up its `meta.json` directly to decide whether
        // this is a real session.
        // Upstream caps BasePath at 3 levels deep
        // (<root>/<YYYY>/<MM>/<QuaroTro_<YYYYMMDD_HHmmss>>); 6 is a safety
        // margin so a future shard layer doesn't silently skip the backfill.
        var folders = _folderEnumerator.EnumerateSessionFolders(maxDepth: 6)
            .Select(hit => hit.FolderPath);

        int inserted = 0;
        int skipped = 0;

        // One connection and one transaction cover the whole walk. A large tree means one long
        // write transaction.
        using var connection = _database.OpenConnection();
        // The walk + INSERT-OR-IGNORE loop runs inside one transaction. The
        // marker is written only after the commit, so a crash mid-backfill
        // is observable as "no marker → re-run on next start."
        using var tx = (SqliteTransaction)await connection.BeginTransactionAsync(ct);
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
INSERT OR IGNORE INTO sessions (
    session_id, captured_at_utc, verdict, scanner_family, folder_path,
    id_number, first_name, last_name, sex, document_type, nationality,
    date_of_birth, issuing_state, is_uploaded, name_search, primary_reason
) VALUES (
    $session_id, $captured_at_utc, $verdict, $scanner_family, $folder_path,
    $id_number, $first_name, $last_name, $sex, $document_type, $nationality,
    $date_of_birth, $issuing_state, $is_uploaded, $name_search, $primary_reason
);
""";
        // Parameters are defined once and rebound for each row. BindRow must set every one, or
        // values from the previous row would carry over.
        DefineParameters(cmd);

        foreach (var directoryPath in folders)
        {
            ct.ThrowIfCancellationRequested();

            var row = TryReadFolder(directoryPath);
            if (row is null)
            {
                skipped++;
                continue;
            }

            BindRow(cmd, row);
            var rowsAffected = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            // INSERT OR IGNORE reports 0 rows when session_id already exists, so existing rows are
            // counted as skipped and are never overwritten.
            if (rowsAffected > 0) inserted++;
            else skipped++;
        }

        // Cancellation or an exception before this line disposes the transaction uncommitted, so
        // nothing from the walk is kept and no marker is written.
        await tx.CommitAsync(ct).ConfigureAwait(false);

        try
        {
            // Only the marker's existence is checked on later starts. Its contents are
            // informational.
            await System.IO.File.WriteAllTextAsync(
                markerPath,
                $"completed_at_utc={System.DateTime.UtcNow:O}\ninserted={inserted}\nskipped={skipped}\n",
                ct).ConfigureAwait(false);
        }
        catch (System.Exception exc)
        {
            _logger.LogWarning(exc, "Wrote session index but failed to persist marker {Marker}; backfill may run again on next start", markerPath);
        }

        _logger.LogInformation(
            "Session-index backfill complete: inserted={Inserted}, skipped={Skipped} from {Path}",
            inserted, skipped, _basePath);
    }

    /// <summary>
    /// Populate <c>name_search</c> for legacy rows that were inserted
    /// without one. Idempotent under its own marker. Targeted: only
    /// updates rows where <c>name_search IS NULL</c> AND at least one of
    /// first/last is non-null. Strictly additive — no other column is touched.
    /// </summary>
    private async System.Threading.Tasks.Task RunNameSearchBackfillAsync(System.Threading.CancellationToken ct)
    {
        var markerPath = System.IO.Path.Combine(_basePath, NameSearchBackfillMarkerFileName);
        if (System.IO.File.Exists(markerPath))
        {
            _logger.LogDebug("name_search backfill marker present at {Marker}; skipping", markerPath);
            return;
        }

        int updated = 0;

        using (var connection = _database.OpenConnection())
        {
            using var tx = (SqliteTransaction)await connection.BeginTransactionAsync(ct);

            // Read the legacy candidates and update each one as it is read.
            using (var select = connection.CreateCommand())
            {
                select.Transaction = tx;
                select.CommandText = """
SELECT session_id, first_name, last_name
  FROM sessions
 WHERE name_search IS NULL
   AND (first_name IS NOT NULL OR last_name IS NOT NULL);
""";
                using var update = connection.CreateCommand();
                update.Transaction = tx;
                update.CommandText = """
UPDATE sessions SET name_search = $name_search WHERE session_id = $session_id;
""";
                update.Parameters.Add("$name_search", SqliteType.Text);
                update.Parameters.Add("$session_id", SqliteType.Text);

                // The reader stays open while updates run on the same connection and transaction.
                // This is unlike the primary_reason pass, which buffers its candidates first.
                using var reader = await select.ExecuteReaderAsync(ct).ConfigureAwait(false);
                // Rows whose names yield an empty search key are skipped, so
                // no empty value is ever written.
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    var sessionId = reader.GetString(0);
                    var first = reader.IsDBNull(1) ? null : reader.GetString(1);
                    var last  = reader.IsDBNull(2) ? null : reader.GetString(2);
                    var computed = SessionIndexRow.ComputeNameSearch(first, last);
                    // An empty key leaves the row NULL. The marker is still written afterwards, so
                    // such rows are not retried on later starts.
                    if (computed.Length == 0) continue;

                    // Parameters are reused across rows, and both are set on every iteration.
                    update.Parameters["$name_search"].Value = computed;
                    update.Parameters["$session_id"].Value = sessionId;
                    var rows = await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                    if (rows > 0) updated++;
                }
            }

            await tx.CommitAsync(ct).ConfigureAwait(false);
        }

        try
        {
            await System.IO.File.WriteAllTextAsync(
                markerPath,
                $"completed_at_utc={System.DateTime.UtcNow:O}\nupdated={updated}\n",
                ct).ConfigureAwait(false);
        }
        catch (System.Exception exc)
        {
            _logger.LogWarning(exc,
                "Completed name_search backfill but failed to persist marker {Marker}; will rerun on next start",
                markerPath);
        }

        // Logs only when rows changed. Marker-only runs stay quiet.
        if (updated > 0)
        {
            _logger.LogInformation(
                "Phase-1 name_search backfill populated {Updated} legacy session rows",
                updated);
        }
    }

    /// <summary>
    /// Populate <c>primary_reason</c> for legacy rows that lack it.
    /// Reads each row's <c>meta.json</c> via DPAPI under the <c>primary_reason</c>
    /// key. Idempotent under its own marker file. Targeted: only updates rows
    /// where <c>primary_reason IS NULL</c> AND the meta.json yields a
    /// non-null token. Strictly additive — no other column is touched.
    ///
    /// <para>Rows without a meta.json value keep <c>primary_reason=NULL</c>;
    /// the dashboard renderer handles that state.</para>
    /// </summary>
    private async System.Threading.Tasks.Task RunPrimaryReasonBackfillAsync(System.Threading.CancellationToken ct)
    {
        var markerPath = System.IO.Path.Combine(_basePath, PrimaryReasonBackfillMarkerFileName);
        if (System.IO.File.Exists(markerPath))
        {
            _logger.LogDebug("primary_reason backfill marker present at {Marker}; skipping", markerPath);
            return;
        }

        int updated = 0;
        int skipped = 0;

        using (var connection = _database.OpenConnection())
        {
            using var tx = (SqliteTransaction)await connection.BeginTransactionAsync(ct);

            // Collect candidates into memory first so the per-row decrypt loop
            // doesn't keep a SELECT statement open against the same connection
            // it UPDATEs through.
            var candidates = new System.Collections.Generic.List<(string SessionId, string FolderPath)>();
            using (var select = connection.CreateCommand())
            {
                select.Transaction = tx;
                select.CommandText = """
SELECT session_id, folder_path
  FROM sessions
 WHERE primary_reason IS NULL;
""";
                using var reader = await select.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    var sessionId = reader.GetString(0);
                    var folderPath = reader.IsDBNull(1) ? null : reader.GetString(1);
                    // Rows with no folder path are neither read nor counted in skipped, and they
                    // stay NULL.
                    if (string.IsNullOrEmpty(folderPath)) continue;
                    candidates.Add((sessionId, folderPath));
                }
            }

            if (candidates.Count > 0)
            {
                using var update = connection.CreateCommand();
                update.Transaction = tx;
                update.CommandText = """
UPDATE sessions SET primary_reason = $primary_reason WHERE session_id = $session_id;
""";
                update.Parameters.Add("$primary_reason", SqliteType.Text);
                update.Parameters.Add("$session_id", SqliteType.Text);

                foreach (var (sessionId, folderPath) in candidates)
                {
                    // Cancelling mid-loop drops all updates, because the commit below is never
                    // reached.
                    ct.ThrowIfCancellationRequested();

                    var decrypted = TryReadPrimaryReason(folderPath);
                    if (decrypted is null)
                    {
                        // No meta.json or no primary_reason token — leave NULL.
                        skipped++;
                        continue;
                    }

                    update.Parameters["$primary_reason"].Value = decrypted;
                    update.Parameters["$session_id"].Value = sessionId;
                    var rows = await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                    if (rows > 0) updated++;
                }
            }

            await tx.CommitAsync(ct).ConfigureAwait(false);
        }

        try
        {
            await System.IO.File.WriteAllTextAsync(
                markerPath,
                $"completed_at_utc={System.DateTime.UtcNow:O}\nupdated={updated}\nskipped={skipped}\n",
                ct).ConfigureAwait(false);
        }
        catch (System.Exception exc)
        {
            _logger.LogWarning(exc,
                "Completed primary_reason backfill but failed to persist marker {Marker}; will rerun on next start",
                markerPath);
        }

        // Logs only when at least one candidate was examined.
        if (updated > 0 || skipped > 0)
        {
            _logger.LogInformation(
                "Phase-G primary_reason backfill: updated={Updated}, skipped={Skipped}",
                updated, skipped);
        }
    }

    /// <summary>
    /// Lightweight meta.json reader for the backfill — only extracts the
    /// <c>primary_reason</c> top-level string. Full-row backfill uses
    /// <see cref="TryReadFolder"/>; this path stays one decrypt + one
    /// JsonDocument.Parse.
    /// </summary>
    private string? TryReadPrimaryReason(string directoryPath)
    {
        var metaPath = System.IO.Path.Combine(directoryPath, "meta.json");
        // A missing meta.json is a normal skip and logs nothing.
        if (!System.IO.File.Exists(metaPath)) return null;
        try
        {
            var json = _store.ReadText(metaPath);
            if (string.IsNullOrWhiteSpace(json)) return null;

            using var doc = JsonDocument.Parse(json, JsonOptions);
            var root = doc.RootElement;
            var token = GetString(root, "primary_reason");
            // The literal "None", compared case-sensitively, counts as no reason, so the column
            // stays NULL rather than holding that token. This must stay in step with the same
            // check in TryReadFolder.
            if (string.Equals(token, "None", StringComparison.Ordinal)) return null;
            return token;
        }
        catch (System.Exception exc)
        {
            _logger.LogDebug(exc,
                "primary_reason backfill skipping unreadable meta.json under {Folder}",
                System.IO.Path.GetFileName(directoryPath));
            return null;
        }
    }

    /// <summary>
    /// Read <c>meta.json</c> (DPAPI-decrypting if needed) and project the
    /// fields the index row needs. Returns null if the folder lacks a meta
    /// file, the file is empty, or the JSON is malformed — the caller
    /// counts that as a skip.
    /// </summary>
    private SessionIndexRow? TryReadFolder(string directoryPath)
    {
        var metaPath = System.IO.Path.Combine(directoryPath, "meta.json");
        if (!System.IO.File.Exists(metaPath)) return null;
        try
        {
            var json = _store.ReadText(metaPath);
            if (string.IsNullOrWhiteSpace(json)) return null;

            using var doc = JsonDocument.Parse(json, JsonOptions);
            var root = doc.RootElement;

            // Unknown-scan sessions are dropped from the index entirely.
            if (UnknownScanClassifier.IsUnknownScan(root)) return null;

            // Without a session_id key, the folder name becomes the id and the INSERT OR IGNORE
            // key.
            var sessionId = GetString(root, "session_id") ?? System.IO.Path.GetFileName(directoryPath);
            var verdict = GetString(root, "verdict") ?? "Unknown";
            var scannerFamily = GetString(root, "scanner_family") ?? "Unknown";

            // Fallback order is captured_at_utc, then scanned_at_utc, then scan_date, then the
            // meta file's last-write time. The result is never null, but may reflect file copying
            // rather than capture time.
            var capturedAt = GetDateTime(root, "captured_at_utc")
                ?? GetDateTime(root, "scanned_at_utc")
                ?? GetDateTime(root, "scan_date")
                ?? System.IO.File.GetLastWriteTimeUtc(metaPath);

            // Identity columns come from top-level keys, with the
            // `barcode_*` keys as fallbacks.
            var idNumber = GetString(root, "id_number") ?? GetString(root, "barcode_id_number");
            var firstName = GetString(root, "first_name") ?? GetString(root, "barcode_first_name");
            var lastName = GetString(root, "last_name") ?? GetString(root, "barcode_last_name");
            var sex = GetString(root, "sex") ?? GetString(root, "barcode_sex");
            var documentType = GetString(root, "document_type") ?? GetString(root, "barcode_document_type");
            var nationality = GetString(root, "nationality") ?? GetString(root, "barcode_nationality");
            var dateOfBirth = GetDateOnly(root, "dob") ?? GetDateOnly(root, "barcode_dob");
            // Issuing state is read from id_state, falling back to barcode_jurisdiction, so the
            // key names differ from the column name.
            var issuingState = GetString(root, "id_state") ?? GetString(root, "barcode_jurisdiction");

            // Either marker file name marks the session as uploaded. Only their existence is
            // checked.
            var isUploaded = System.IO.File.Exists(System.IO.Path.Combine(directoryPath, ".uploaded"))
                || System.IO.File.Exists(System.IO.Path.Combine(directoryPath, ".uploaded.txt"));

            // Pull the cached primary_reason from meta.json so the backfill
            // populates it for legacy rows in the same pass.
            var primaryReason = GetString(root, "primary_reason");
            // Same "None" rule as TryReadPrimaryReason, so rows inserted here and rows backfilled
            // later agree on what counts as no reason.
            if (string.Equals(primaryReason, "None", StringComparison.Ordinal)) primaryReason = null;

            return new SessionIndexRow(
                SessionId: sessionId,
                CapturedAtUtc: capturedAt,
                Verdict: verdict,
                ScannerFamily: scannerFamily,
                FolderPath: directoryPath,
                IdNumber: idNumber,
                FirstName: firstName,
                LastName: lastName,
                Sex: sex,
                DocumentType: documentType,
                Nationality: nationality,
                DateOfBirth: dateOfBirth,
                IssuingState: issuingState,
                IsUploaded: isUploaded,
                ProfileId: null,
                PrimaryReason: primaryReason);
        }
        catch (System.Exception exc)
        {
            _logger.LogDebug(exc, "Skipping unreadable session folder {Folder}", System.IO.Path.GetFileName(directoryPath));
            return null;
        }
    }

    private static void DefineParameters(SqliteCommand cmd)
    {
        cmd.Parameters.Add("$session_id", SqliteType.Text);
        cmd.Parameters.Add("$captured_at_utc", SqliteType.Text);
        cmd.Parameters.Add("$verdict", SqliteType.Text);
        cmd.Parameters.Add("$scanner_family", SqliteType.Text);
        cmd.Parameters.Add("$folder_path", SqliteType.Text);
        cmd.Parameters.Add("$id_number", SqliteType.Text);
        cmd.Parameters.Add("$first_name", SqliteType.Text);
        cmd.Parameters.Add("$last_name", SqliteType.Text);
        cmd.Parameters.Add("$sex", SqliteType.Text);
        cmd.Parameters.Add("$document_type", SqliteType.Text);
        cmd.Parameters.Add("$nationality", SqliteType.Text);
        cmd.Parameters.Add("$date_of_birth", SqliteType.Text);
        cmd.Parameters.Add("$issuing_state", SqliteType.Text);
        cmd.Parameters.Add("$is_uploaded", SqliteType.Integer);
        cmd.Parameters.Add("$name_search", SqliteType.Text);
        cmd.Parameters.Add("$primary_reason", SqliteType.Text);
    }

    private static void BindRow(SqliteCommand cmd, SessionIndexRow row)
    {
        cmd.Parameters["$session_id"].Value = row.SessionId;
        // Uses the same UTC formatting as SessionIndexWriter, so rows from this pass sort and
        // compare alongside rows it writes.
        cmd.Parameters["$captured_at_utc"].Value = SessionIndexWriter.FormatUtc(row.CapturedAtUtc);
        cmd.Parameters["$verdict"].Value = row.Verdict;
        cmd.Parameters["$scanner_family"].Value = row.ScannerFamily;
        cmd.Parameters["$folder_path"].Value = row.FolderPath;
        cmd.Parameters["$id_number"].Value = (object?)row.IdNumber ?? System.DBNull.Value;
        cmd.Parameters["$first_name"].Value = (object?)row.FirstName ?? System.DBNull.Value;
        cmd.Parameters["$last_name"].Value = (object?)row.LastName ?? System.DBNull.Value;
        cmd.Parameters["$sex"].Value = (object?)row.Sex ?? System.DBNull.Value;
        cmd.Parameters["$document_type"].Value = (object?)row.DocumentType ?? System.DBNull.Value;
        cmd.Parameters["$nationality"].Value = (object?)row.Nationality ?? System.DBNull.Value;
        // Dates are written as invariant yyyy-MM-dd, for example 1990-05-04, so text comparison
        // matches date order.
        cmd.Parameters["$date_of_birth"].Value = row.DateOfBirth.HasValue
            ? (object)row.DateOfBirth.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : System.DBNull.Value;
        cmd.Parameters["$issuing_state"].Value = (object?)row.IssuingState ?? System.DBNull.Value;
        cmd.Parameters["$is_uploaded"].Value = row.IsUploaded ? 1 : 0;
        var computedNameSearch = SessionIndexRow.ComputeNameSearch(row.FirstName, row.LastName);
        // An empty key is stored as NULL, never as "". This keeps the `name_search IS NULL`
        // predicate of the backfill the only definition of "missing".
        cmd.Parameters["$name_search"].Value = computedNameSearch.Length == 0
            ? (object)System.DBNull.Value
            : computedNameSearch;
        cmd.Parameters["$primary_reason"].Value = (object?)row.PrimaryReason ?? System.DBNull.Value;
    }

    private static string? GetString(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var element)) return null;
        // Non-string values such as numbers or null yield null, not their text.
        return element.ValueKind == JsonValueKind.String ? element.GetString() : null;
    }

    private static System.DateTime? GetDateTime(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var element)) return null;
        if (element.ValueKind == JsonValueKind.String &&
            System.DateTime.TryParse(element.GetString(), out var dt))
        {
            // A string with no offset parses as Local or Unspecified, and ToUniversalTime treats
            // both as machine-local time. For example, "2024-03-01T10:00:00" on a UTC+2 host is
            // stored as 08:00 UTC. Values with "Z" or an offset keep their instant. This parse
            // uses the current culture, not the invariant one.
            return dt.Kind == System.DateTimeKind.Utc ? dt : dt.ToUniversalTime();
        }
        return null;
    }

    private static System.DateOnly? GetDateOnly(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var element)) return null;
        if (element.ValueKind != JsonValueKind.String) return null;
        var raw = element.GetString();
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // The invariant culture fixes how ambiguous forms such as 04/05/1990 are read, independent
        // of host locale.
        if (System.DateOnly.TryParse(raw, CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
        {
            return d;
        }
        // Fall back to a full datetime value and strip the time.
        if (System.DateTime.TryParse(raw, CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
        {
            return System.DateOnly.FromDateTime(dt);
        }
        return null;
    }

    /// <summary>
    /// Lenient parsing accepts trailing commas and comments in meta.json. Both readers share these
    /// options.
    /// </summary>
    private static readonly JsonDocumentOptions JsonOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };
}
