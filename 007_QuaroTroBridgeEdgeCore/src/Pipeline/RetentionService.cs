using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Storage;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Local data retention. Every <see cref="RetentionOptions.CleanupInterval"/> (first pass after
/// <see cref="RetentionOptions.StartupDelay"/>, or on demand from "Clean Data Now") it deletes the
/// session folders that were uploaded and captured more than
/// <see cref="RetentionOptions.RetentionDays"/> ago, together with their index rows, and samples the
/// local footprint the health checks report: bytes, folders, un-uploaded sessions and the oldest
/// of those. Sessions not yet uploaded are never deleted.
/// </summary>
public sealed class RetentionService : BackgroundService
{
    private static readonly string[] UploadedMarkerNames = { ".uploaded", ".uploaded.txt" };

    private readonly ISessionDatabase _database;
    private readonly SessionFolderEnumerator _folders;
    private readonly ISessionStore _store;
    private readonly IOptionsMonitor<RetentionOptions> _options;
    private readonly ILogger<RetentionService> _logger;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Serializes timed sweeps and operator sweeps, so two sweeps never walk or delete the same
    /// folders at once.
    /// </summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);
    private long _deletedCount;

    public RetentionService(
        ISessionDatabase database,
        SessionFolderEnumerator folders,
        ISessionStore store,
        IOptionsMonitor<RetentionOptions> options,
        ILogger<RetentionService> logger,
        TimeProvider? timeProvider = null)
    {
        _database = database;
        _folders = folders;
        _store = store;
        _options = options;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
        StartedAtUtc = _timeProvider.GetUtcNow().UtcDateTime;
    }

    public DateTime StartedAtUtc { get; }

    public DateTime? LastSweepAtUtc { get; private set; }

    public DateTime? LastDeletionAtUtc { get; private set; }

    /// <summary>Session folders deleted since start.</summary>
    public long DeletedCount => Interlocked.Read(ref _deletedCount);

    public DateTime? FootprintSampledAtUtc { get; private set; }

    public long? SessionFootprintBytes { get; private set; }

    public int? SessionFolderCount { get; private set; }

    public int? UnuploadedSessionCount { get; private set; }

    public DateTime? OldestUnuploadedAtUtc { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(Positive(_options.CurrentValue.StartupDelay), stoppingToken).ConfigureAwait(false);
            while (!stoppingToken.IsCancellationRequested)
            {
                // Only failures other than cancellation are swallowed here, so the loop keeps
                // running after them.
                try
                {
                    await RunOnceAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Retention sweep failed; retrying next interval");
                }

                // Options are re-read before every wait, so a changed interval applies from the
                // next wait.
                await Task.Delay(Positive(_options.CurrentValue.CleanupInterval), stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>One sweep; returns how many session folders were deleted.</summary>
    /// <param name="ct">Stops the sweep between folders.</param>
    /// <param name="requestedByOperator">True for a sweep an operator asked for (logged as such).</param>
    public async Task<int> RunOnceAsync(CancellationToken ct, bool requestedByOperator = false)
    {
        // The wait for a running sweep honours ct, so a cancelled caller gives up without
        // sweeping.
        await _runGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The file walk runs on the thread pool, so the caller's thread is not held during the
            // walk.
            return await Task.Run(() => Sweep(ct, requestedByOperator), ct).ConfigureAwait(false);
        }
        finally
        {
            _runGate.Release();
        }
    }

    private int Sweep(CancellationToken ct, bool requestedByOperator)
    {
        var now = _timeProvider.GetUtcNow().UtcDateTime;
        // RetentionDays below 1 counts as 1, so no setting can delete captures less than a day
        // old. With 30, an uploaded folder captured 31 days ago is removed.
        var cutoff = now.AddDays(-Math.Max(1, _options.CurrentValue.RetentionDays));
        var deletedIds = new List<string>();
        long bytes = 0;
        int folders = 0, unuploaded = 0;
        DateTime? oldestUnuploaded = null;

        foreach (var hit in _folders.EnumerateSessionFolders())
        {
            // A cancellation here skips DeleteIndexRows. Folders already deleted stay deleted, but
            // their index rows remain.
            ct.ThrowIfCancellationRequested();
            // A missing or unreadable metadata file falls back to the folder's creation time.
            var capturedAt = ReadCapturedAtUtc(hit.MetaJsonPath) ?? Directory.GetCreationTimeUtc(hit.FolderPath);
            // Either marker file name counts as uploaded.
            var uploaded = UploadedMarkerNames.Any(m => File.Exists(Path.Combine(hit.FolderPath, m)));
            // A folder that fails to delete falls through and is counted as kept.
            if (uploaded && capturedAt < cutoff && TryDeleteFolder(hit.FolderPath))
            {
                deletedIds.Add(Path.GetFileName(hit.FolderPath));
                continue;
            }

            folders++;
            bytes += FolderBytes(hit.FolderPath);
            if (!uploaded)
            {
                unuploaded++;
                if (oldestUnuploaded is null || capturedAt < oldestUnuploaded)
                    oldestUnuploaded = capturedAt;
            }
        }

        // This runs even when nothing was deleted. Its second statement also drops any uploaded
        // row older than the cutoff, whatever the state of that row's folder.
        DeleteIndexRows(deletedIds, cutoff);

        // Footprint values are published only after the walk ends, so readers see the previous
        // sweep's numbers until then.
        LastSweepAtUtc = now;
        if (deletedIds.Count > 0)
        {
            LastDeletionAtUtc = now;
            // Interlocked, because DeletedCount is read from other threads.
            Interlocked.Add(ref _deletedCount, deletedIds.Count);
        }

        SessionFootprintBytes = bytes;
        SessionFolderCount = folders;
        UnuploadedSessionCount = unuploaded;
        OldestUnuploadedAtUtc = oldestUnuploaded;
        FootprintSampledAtUtc = now;

        _logger.LogInformation(
            "Retention sweep{Manual}: deleted {Deleted} session folder(s) captured before {Cutoff:O}; {Folders} kept ({Bytes} bytes, {Unuploaded} not uploaded)",
            requestedByOperator ? " (operator)" : string.Empty, deletedIds.Count, cutoff, folders, bytes, unuploaded);
        return deletedIds.Count;
    }

    private void DeleteIndexRows(List<string> deletedIds, DateTime cutoff)
    {
        try
        {
            using var connection = _database.OpenConnection();
            using var transaction = connection.BeginTransaction();
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "DELETE FROM sessions WHERE session_id = $id;";
                var id = cmd.Parameters.Add("$id", Microsoft.Data.Sqlite.SqliteType.Text);
                foreach (var sessionId in deletedIds)
                {
                    id.Value = sessionId;
                    cmd.ExecuteNonQuery();
                }
            }

            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "DELETE FROM sessions WHERE is_uploaded = 1 AND captured_at_utc < $cutoff;";
                // The cutoff is bound as fixed-width UTC text with milliseconds and a Z suffix.
                cmd.Parameters.AddWithValue("$cutoff", cutoff.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
                cmd.ExecuteNonQuery();
            }

            // A failure before Commit rolls back both deletes, but folders removed in this sweep
            // stay removed.
            transaction.Commit();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Retention could not prune the session index");
        }
    }

    private bool TryDeleteFolder(string folder)
    {
        try
        {
            Directory.Delete(folder, recursive: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the folder name is logged, not its full path.
            _logger.LogWarning(ex, "Retention could not delete {Folder}", Path.GetFileName(folder));
            return false;
        }
    }

    private DateTime? ReadCapturedAtUtc(string metaJsonPath)
    {
        try
        {
            using var doc = JsonDocument.Parse(_store.ReadText(metaJsonPath));
            // Null for a missing, non-string or unparsable captured_at_utc value, and for any of
            // the caught read or parse failures.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("captured_at_utc", out var value)
                   && value.ValueKind == JsonValueKind.String
                   && DateTime.TryParse(value.GetString(), CultureInfo.InvariantCulture,
                       DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
                ? parsed
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    private static long FolderBytes(string folder)
    {
        try
        {
            // Counts every file below the folder. After a caught failure the folder counts as 0
            // bytes but is still counted as a folder.
            return new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// A zero or negative delay becomes one minute, so the loop never spins without waiting.
    /// </summary>
    private static TimeSpan Positive(TimeSpan value) => value > TimeSpan.Zero ? value : TimeSpan.FromMinutes(1);
}
