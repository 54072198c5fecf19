using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Session-scoped chargeback audit trail.  Records are kept in memory for the process;
/// the image-bearing variant also persists DPAPI-encrypted image cells plus JSON
/// metadata under <c>&lt;base&gt;\chargebacks\&lt;y&gt;\&lt;m&gt;\&lt;d&gt;\&lt;sessionId&gt;\</c>.
///
/// THREAD SAFETY:  thread-safe for appends (list lock).  Listing returns a snapshot.
/// </summary>
public sealed class ChargebackService : IChargebackRepository
{
    private readonly ILogger<ChargebackService> _logger;
    private readonly List<ChargebackRecord> _records = [];
    private readonly object _lock = new();

    // Persistence layout: each chargeback is isolated in <date>/<sessionId>/ under the
    // chargebacks root.  Every image is DPAPI (LocalMachine scope) encrypted at rest;
    // chargeback.json carries the record (ids, name, staff, reason, timestamps) in
    // cleartext.
    private readonly string _root;
    private readonly TimeProvider _clock;
    private const string MetaFileName = "chargeback.json";
    private const string IdFrontCell  = "id_front";
    private const string IdBackCell   = "id_back";
    private const string CardFrontCell = "card_front";
    private const string CardBackCell  = "card_back";
    private const string WebcamCell    = "webcam";

    public ChargebackService(
        ILogger<ChargebackService> logger,
        IOptions<SessionStorageOptions>? storageOptions = null,
        TimeProvider? clock = null)
    {
        _logger = logger;
        _clock = clock ?? TimeProvider.System;
        var basePath = storageOptions?.Value.BasePath;
        // A blank or whitespace BasePath is treated the same as no options.
        if (string.IsNullOrWhiteSpace(basePath))
        {
            basePath = SessionStorageOptions.ResolveDefaultBasePath();
        }
        _root = Path.Combine(basePath, "chargebacks");
    }

    public IReadOnlyList<ChargebackRecord> Records
    {
        // The list is copied under the lock, so callers can enumerate it while appends or purges
        // continue.
        get { lock (_lock) return _records.ToList().AsReadOnly(); }
    }

    public ChargebackRecord RecordChargeback(string sessionId, string idNumber, string name, string reason, string staffName)
    {
        var rec = new ChargebackRecord(
            Id: Guid.NewGuid().ToString("N"),
            SessionId: sessionId,
            IdNumber: idNumber,
            Name: name,
            Reason: reason,
            StaffName: staffName,
            RecordedAtUtc: _clock.GetUtcNow().UtcDateTime,
            FolderPath: null);
        // Not persisted; this record is lost when the process exits and has no FolderPath.
        lock (_lock) _records.Add(rec);
        _logger.LogInformation("Chargeback recorded for session {SessionId} by {Staff}", sessionId, staffName);
        return rec;
    }

    // ---------------- DPAPI session folder API ----------------

    [SupportedOSPlatform("windows")]
    public async Task<ChargebackRecord> RecordChargebackWithImagesAsync(
        string sessionId,
        string idNumber,
        string name,
        string reason,
        string staffName,
        ChargebackImageSet images,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentNullException.ThrowIfNull(images);

        var recordedAt = _clock.GetUtcNow().UtcDateTime;
        // The date folders use the local calendar day while the record keeps UTC, so a chargeback
        // logged at 23:30 UTC on the 1st lands under the 2nd on a UTC+2 machine.
        // EnumerateSessionsForDate therefore takes a local date.
        var id = Guid.NewGuid().ToString("N");
        var folder = FolderFor(recordedAt, sessionId);
        lock (_lock)
        {
            // A second chargeback for the same session on the same day gets its own folder.
            if (Directory.Exists(folder)) folder += "_" + id;
            Directory.CreateDirectory(folder);
        }

        // The five cells are written one after another before the metadata. Because
        // WriteEncryptedAsync only logs and never rethrows, a record can be persisted with some
        // cells missing. Empty or null images write no file at all.
        await WriteEncryptedAsync(folder, IdFrontCell,   images.IdFront,   ct);
        await WriteEncryptedAsync(folder, IdBackCell,    images.IdBack,    ct);
        await WriteEncryptedAsync(folder, CardFrontCell, images.CardFront, ct);
        await WriteEncryptedAsync(folder, CardBackCell,  images.CardBack,  ct);
        await WriteEncryptedAsync(folder, WebcamCell,    images.Webcam,    ct);

        var rec = new ChargebackRecord(
            Id: id,
            SessionId: sessionId,
            IdNumber: idNumber,
            Name: name,
            Reason: reason,
            StaffName: staffName,
            RecordedAtUtc: recordedAt,
            FolderPath: folder);

        var metaPath = Path.Combine(folder, MetaFileName);
        var json = JsonSerializer.Serialize(rec, new JsonSerializerOptions { WriteIndented = true });
        // The metadata is written last, so a folder without chargeback.json means the images were
        // written but the record never completed. PurgeExpired then falls back to the folder's
        // creation time.
        await File.WriteAllTextAsync(metaPath, json, ct);

        // The in-memory record is added only after the disk writes finish, so a failed metadata
        // write leaves nothing in Records.
        lock (_lock) _records.Add(rec);
        _logger.LogInformation("Chargeback persisted for session {SessionId} by {Staff} -> {Folder}", sessionId, staffName, Path.GetFileName(folder));
        return rec;
    }

    [SupportedOSPlatform("windows")]
    public async Task<ChargebackImageSet> LoadDecryptedAsync(string sessionFolder, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionFolder);
        // A missing folder gives the empty set rather than an error. Individual missing or
        // undecryptable cells come back as null.
        if (!Directory.Exists(sessionFolder)) return ChargebackImageSet.Empty;

        var idFront   = await ReadEncryptedAsync(sessionFolder, IdFrontCell,   ct);
        var idBack    = await ReadEncryptedAsync(sessionFolder, IdBackCell,    ct);
        var cardFront = await ReadEncryptedAsync(sessionFolder, CardFrontCell, ct);
        var cardBack  = await ReadEncryptedAsync(sessionFolder, CardBackCell,  ct);
        var webcam    = await ReadEncryptedAsync(sessionFolder, WebcamCell,    ct);
        return new ChargebackImageSet(idFront, idBack, cardFront, cardBack, webcam);
    }

    public IEnumerable<string> EnumerateSessionsForDate(DateOnly localDate)
    {
        var dir = Path.Combine(_root,
            localDate.Year.ToString("D4"),
            localDate.Month.ToString("D2"),
            localDate.Day.ToString("D2"));
        if (!Directory.Exists(dir)) yield break;
        foreach (var d in Directory.EnumerateDirectories(dir)) yield return d;
    }

    /// <summary>
    /// Enumerate the local dates for which at least one session folder exists.
    /// Walks the
    /// <c>&lt;root&gt;/&lt;y&gt;/&lt;m&gt;/&lt;d&gt;/&lt;sessionId&gt;</c> tree one date
    /// at a time; the date is only included when the deepest level contains
    /// at least one session sub-folder.  Malformed segments (non-numeric,
    /// out-of-range, etc.) are silently skipped.
    /// </summary>
    public IReadOnlyCollection<DateOnly> EnumerateDatesWithSessions()
    {
        var results = new List<DateOnly>();
        if (!Directory.Exists(_root)) return results;

        // Layout: <root>/<YYYY>/<MM>/<DD>/<sessionId>/
        foreach (var yearDir in Directory.EnumerateDirectories(_root))
        {
            if (!int.TryParse(Path.GetFileName(yearDir), out var year)) continue;
            // This bounds the year to DateOnly's range, so the constructor below throws only for
            // day/month combinations.
            if (year < 1 || year > 9999) continue;
            foreach (var monthDir in Directory.EnumerateDirectories(yearDir))
            {
                if (!int.TryParse(Path.GetFileName(monthDir), out var month)) continue;
                if (month < 1 || month > 12) continue;
                foreach (var dayDir in Directory.EnumerateDirectories(monthDir))
                {
                    if (!int.TryParse(Path.GetFileName(dayDir), out var day)) continue;
                    if (day < 1 || day > 31) continue;
                    // Only count a date when it has at least one session sub-folder
                    // (empty date shells are skipped).
                    if (!Directory.EnumerateDirectories(dayDir).Any()) continue;
                    try
                    {
                        results.Add(new DateOnly(year, month, day));
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // A day beyond the month's length (e.g. 31 in a 30-day
                        // month) passes the bounds check above but throws here.
                    }
                }
            }
        }
        return results;
    }

    /// <summary>
    /// Read the chargeback metadata for an existing session
    /// folder.  Returns <c>null</c> when the metadata file is missing or
    /// malformed.  Image cells are intentionally NOT decoded — callers that
    /// need them go through <see cref="LoadDecryptedAsync"/>.
    /// </summary>
    public ChargebackRecord? ReadMetadata(string sessionFolder)
    {
        var metaPath = Path.Combine(sessionFolder, MetaFileName);
        if (!File.Exists(metaPath)) return null;
        try
        {
            var json = File.ReadAllText(metaPath);
            return JsonSerializer.Deserialize<ChargebackRecord>(json);
        }
        catch (Exception ex)
        {
            // Only the folder's last segment is logged, not the full path.
            _logger.LogWarning(ex, "Failed to read chargeback metadata {Path}", Path.GetFileName(sessionFolder));
            return null;
        }
    }

    /// <summary>
    /// Delete session folders whose recorded artefact set
    /// is not newer than the supplied cutoff.  Walks
    /// <c>&lt;root&gt;/&lt;y&gt;/&lt;m&gt;/&lt;d&gt;/&lt;sessionId&gt;/</c>, reads each
    /// folder's <c>chargeback.json</c> to find the <c>RecordedAtUtc</c>,
    /// and recursively deletes folders whose timestamp precedes the cutoff.
    /// Folders missing the metadata file fall back to the OS folder
    /// creation time so partial / interrupted sessions are still cleaned up.
    /// </summary>
    /// <remarks>
    /// Returns the number of session folders removed.  Also collapses
    /// empty <c>&lt;y&gt;/&lt;m&gt;/&lt;d&gt;</c> shells left behind by the
    /// recursive delete so the tree doesn't accumulate empties.
    /// </remarks>
    public int PurgeExpired(DateTime cutoffUtc)
    {
        if (!Directory.Exists(_root)) return 0;
        // A Kind of Unspecified is treated as local time by ToUniversalTime, so callers should
        // pass a Utc value.
        var cutoff = cutoffUtc.ToUniversalTime();
        int deleted = 0;

        // Walk every session folder under the root.  EnumerateDatesWithSessions
        // gives us the dates with at least one session, then EnumerateSessionsForDate
        // gives us the session folders for that date.  Reuse those helpers so
        // the layout contract (<y>/<m>/<d>/<sessionId>) lives in one place.
        var dates = EnumerateDatesWithSessions().ToList();
        foreach (var date in dates)
        {
            var sessionFolders = EnumerateSessionsForDate(date).ToList();
            foreach (var folder in sessionFolders)
            {
                DateTime recordedUtc;
                var meta = ReadMetadata(folder);
                if (meta is not null)
                {
                    // Metadata is read back with the default serializer options, so RecordedAtUtc
                    // may come back with Kind Unspecified or Local; forcing Utc keeps the
                    // comparison with the cutoff from shifting by the machine's offset.
                    recordedUtc = DateTime.SpecifyKind(meta.RecordedAtUtc, DateTimeKind.Utc);
                }
                else
                {
                    // No metadata (interrupted session) — fall back to the
                    // OS folder creation timestamp.
                    try { recordedUtc = Directory.GetCreationTimeUtc(folder); }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Chargeback purge could not determine age for {Folder}; skipping this cycle", Path.GetFileName(folder));
                        continue;
                    }
                }

                // A folder timestamped exactly at the cutoff is deleted, because only strictly
                // newer ones are kept.
                if (recordedUtc > cutoff) continue;

                try
                {
                    Directory.Delete(folder, recursive: true);
                    deleted++;
                    // With no metadata there is no session id, and the in-memory list keeps any
                    // matching record. When there is metadata, every record with that session id
                    // is removed, including those logged without images.
                    RemoveFromRecords(meta?.SessionId);
                    // Structured redaction — emit the first 12 hex chars of SHA256
                    // instead of the raw session folder basename so a captured
                    // service log cannot leak session ids to a third party.  The
                    // recorded-at metadata + cutoff are non-PII operational data.
                    _logger.LogInformation(
                        "Chargeback retention purged session {SessionIdHash} (recorded {Recorded:yyyy-MM-dd}, cutoff {Cutoff:yyyy-MM-dd})",
                        ComputeShortHash(Path.GetFileName(folder)),
                        recordedUtc,
                        cutoff);
                    // Pruning runs only after a successful delete. A failed prune is logged inside
                    // and does not undo the count.
                    PruneEmptyDateShells(folder);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to purge expired chargeback folder {Folder}", Path.GetFileName(folder));
                }
            }
        }

        if (deleted > 0)
        {
            _logger.LogInformation("Chargeback retention purged {Count} expired session(s)", deleted);
        }
        return deleted;
    }

    private void RemoveFromRecords(string? sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return;
        lock (_lock)
        {
            _records.RemoveAll(r => string.Equals(r.SessionId, sessionId, StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Walk up from the just-deleted session folder collapsing empty
    /// <c>&lt;y&gt;/&lt;m&gt;/&lt;d&gt;</c> shells.  Stops at the chargebacks root so we
    /// never delete the persistence base path.
    /// </summary>
    private void PruneEmptyDateShells(string deletedFolder)
    {
        var dayShell = Path.GetDirectoryName(deletedFolder);
        // At most three levels are collapsed (day, month, year), so the walk can never climb past
        // the year folder, even if the root comparison fails.
        for (int i = 0; i < 3 && !string.IsNullOrEmpty(dayShell); i++)
        {
            // Both paths are made full and stripped of trailing separators before comparing, so
            // "C:\x\chargebacks\" and "C:\x\chargebacks" count as the same root. The comparison
            // ignores case, as Windows paths do.
            if (string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(dayShell)),
                              Path.TrimEndingDirectorySeparator(Path.GetFullPath(_root)),
                              StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
            try
            {
                // A folder that still holds another session or any file stops the walk, since its
                // parent cannot be empty either.
                if (Directory.EnumerateFileSystemEntries(dayShell).Any()) break;
                // Non-recursive delete, so a session that was added concurrently makes this throw
                // instead of being removed.
                Directory.Delete(dayShell, recursive: false);
            }
            catch (Exception sweepEx)
            {
                _logger.LogDebug(sweepEx, "Chargeback purge could not prune empty shell {Shell}; will retry next cycle", Path.GetFileName(dayShell));
                break;
            }
            dayShell = Path.GetDirectoryName(dayShell);
        }
    }

    // ---------------- internals ----------------

    /// <summary>
    /// 12-character upper-case hex SHA256 prefix used
    /// by <see cref="PurgeExpired"/> so structured logs never carry the raw
    /// session folder name in plaintext.
    /// </summary>
    private static string ComputeShortHash(string value)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value));
        // SHA256 yields 32 bytes, or 64 hex characters; only the first 12 (6 bytes) are kept,
        // enough to correlate log lines.
        return Convert.ToHexString(bytes)[..12];
    }

    private string FolderFor(DateTime utc, string sessionId)
    {
        var local = utc.ToLocalTime();
        var safe = SanitizeSessionId(sessionId);
        return Path.Combine(_root,
            local.Year.ToString("D4"),
            local.Month.ToString("D2"),
            local.Day.ToString("D2"),
            safe);
    }

    private static string SanitizeSessionId(string id)
    {
        // OS path-safe folder component.  Replace any character that is not
        // valid in a file name.
        var invalid = Path.GetInvalidFileNameChars();
        // The output is the same length as the input, and each invalid character becomes one
        // underscore, e.g. "a/b" becomes "a_b". Distinct ids can therefore map to the same folder.
        // A very long id grows the stack buffer by its length.
        Span<char> buf = stackalloc char[id.Length];
        for (int i = 0; i < id.Length; i++)
        {
            buf[i] = Array.IndexOf(invalid, id[i]) >= 0 ? '_' : id[i];
        }
        return buf.ToString();
    }

    [SupportedOSPlatform("windows")]
    private async Task WriteEncryptedAsync(string folder, string cellName, byte[]? payload, CancellationToken ct)
    {
        if (payload is null || payload.Length == 0) return;
        try
        {
            // LocalMachine scope lets any account on this machine decrypt, but the files cannot be
            // read on another machine.
            var protectedBytes = ProtectedData.Protect(payload, optionalEntropy: null, scope: DataProtectionScope.LocalMachine);
            var path = Path.Combine(folder, cellName + ".enc");
            await File.WriteAllBytesAsync(path, protectedBytes, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write encrypted chargeback cell {Cell}", cellName);
        }
    }

    [SupportedOSPlatform("windows")]
    private async Task<byte[]?> ReadEncryptedAsync(string folder, string cellName, CancellationToken ct)
    {
        var path = Path.Combine(folder, cellName + ".enc");
        if (!File.Exists(path)) return null;
        try
        {
            var bytes = await File.ReadAllBytesAsync(path, ct);
            return ProtectedData.Unprotect(bytes, optionalEntropy: null, scope: DataProtectionScope.LocalMachine);
        }
        catch (CryptographicException ex)
        {
            _logger.LogWarning(ex, "DPAPI decrypt failed for chargeback cell {Cell}", cellName);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read chargeback cell {Cell}", cellName);
            return null;
        }
    }
}
