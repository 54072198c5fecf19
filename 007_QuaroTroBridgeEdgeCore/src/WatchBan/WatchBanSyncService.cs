using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// Background service that periodically syncs ban/watch lists from the Bridge 48 cloud
/// into the local InMemoryWatchBanListService cache.
/// </summary>
public sealed class WatchBanSyncService : BackgroundService
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly InMemoryWatchBanListService _localCache;
    private readonly CloudClientOptions _cloudOptions;
    private readonly Configuration.WatchBanOptions _watchBanOptions;
    private readonly ISqliteWatchBanStore? _store;
    private readonly IWatchBanCloudOperations? _cloudOps;
    private readonly SqliteWatchBanOutboxStore? _outbox;
    private readonly ILogger<WatchBanSyncService> _logger;
    private readonly TimeSpan _syncInterval;

    public int ConsecutiveFailures { get; private set; }
    public bool FirstSyncAttempted { get; private set; }
    /// <summary>
    /// UTC time of the most recent fully-successful sync (both ban and watch fetched and applied).
    /// <see cref="DateTime.MinValue"/> until the first success.
    /// </summary>
    public DateTime LastSuccessfulSyncUtc { get; private set; } = DateTime.MinValue;
    public int OfflineBanCount { get; private set; }
    public int OfflineWatchCount { get; private set; }

    public WatchBanSyncService(
        IHttpClientFactory httpFactory,
        InMemoryWatchBanListService localCache,
        IOptions<CloudClientOptions> cloudOptions,
        ILogger<WatchBanSyncService> logger,
        TimeSpan? syncInterval = null)
        : this(httpFactory, localCache, cloudOptions, Options.Create(new Configuration.WatchBanOptions()), logger, store: null, cloudOps: null, outbox: null, syncInterval)
    {
    }

    public WatchBanSyncService(
        IHttpClientFactory httpFactory,
        InMemoryWatchBanListService localCache,
        IOptions<CloudClientOptions> cloudOptions,
        IOptions<Configuration.WatchBanOptions> watchBanOptions,
        ILogger<WatchBanSyncService> logger,
        TimeSpan? syncInterval = null)
        : this(httpFactory, localCache, cloudOptions, watchBanOptions, logger, store: null, cloudOps: null, outbox: null, syncInterval)
    {
    }

    public WatchBanSyncService(
        IHttpClientFactory httpFactory,
        InMemoryWatchBanListService localCache,
        IOptions<CloudClientOptions> cloudOptions,
        IOptions<Configuration.WatchBanOptions> watchBanOptions,
        ILogger<WatchBanSyncService> logger,
        ISqliteWatchBanStore? store,
        TimeSpan? syncInterval = null)
        : this(httpFactory, localCache, cloudOptions, watchBanOptions, logger, store, cloudOps: null, outbox: null, syncInterval)
    {
    }

    public WatchBanSyncService(
        IHttpClientFactory httpFactory,
        InMemoryWatchBanListService localCache,
        IOptions<CloudClientOptions> cloudOptions,
        IOptions<Configuration.WatchBanOptions> watchBanOptions,
        ILogger<WatchBanSyncService> logger,
        ISqliteWatchBanStore? store,
        IWatchBanCloudOperations? cloudOps,
        SqliteWatchBanOutboxStore? outbox,
        TimeSpan? syncInterval = null)
    {
        _httpFactory = httpFactory;
        _localCache = localCache;
        _cloudOptions = cloudOptions.Value;
        _watchBanOptions = watchBanOptions.Value;
        _store = store;
        _cloudOps = cloudOps;
        _outbox = outbox;
        _logger = logger;
        _syncInterval = syncInterval ?? TimeSpan.FromMinutes(1);
    }

    /// <summary>
    /// Runs for the host's lifetime: a local seed, one immediate sync, then a sync after every
    /// interval. Cancelling during the delay ends the loop through the catch below.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("WatchBanSyncService started, interval={Interval}", _syncInterval);

        try
        {
            // Seeding comes first so offline checks have data even when the first cloud sync fails
            // or is skipped until activation.
            await SeedFromLocalStoreAsync(stoppingToken);
            await SyncAsync(stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(_syncInterval, stoppingToken);
                await SyncAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Graceful shutdown — no log needed
        }
    }

    /// <summary>
    /// Warms the in-memory cache from SQLite so watch/ban enforcement has data before the first
    /// cloud sync completes. No-op when no store is configured (tests or legacy constructors).
    /// </summary>
    private async Task SeedFromLocalStoreAsync(CancellationToken ct)
    {
        if (_store == null)
        {
            return;
        }

        try
        {
            var entries = await _store.LoadAllAsync(ct).ConfigureAwait(false);
            // An empty store leaves the cache untouched, and both offline counts stay at zero.
            if (entries.Count == 0)
            {
                _logger.LogInformation("Watch/ban local store empty on startup; awaiting first cloud sync to populate enforcement");
                return;
            }

            var grouped = entries
                .GroupBy(e => e.ListType)
                .ToDictionary(g => g.Key, g => g.ToList());

            // A list type with no stored rows leaves its variable null, so that list's cache is
            // not replaced and its offline count reads 0.
            grouped.TryGetValue(WatchBanListType.Ban, out var banEntries);
            grouped.TryGetValue(WatchBanListType.Watch, out var watchEntries);

            // Seed must honor the same purge guard used during runtime sync so a
            // partially-flushed or otherwise short snapshot on disk cannot wipe an active panel.
            if (banEntries != null)
            {
                ApplyListWithPurgeGuard(WatchBanListType.Ban, banEntries);
            }

            if (watchEntries != null)
            {
                ApplyListWithPurgeGuard(WatchBanListType.Watch, watchEntries);
            }

            OfflineBanCount = banEntries?.Count ?? 0;
            OfflineWatchCount = watchEntries?.Count ?? 0;

            _logger.LogInformation(
                "Watch/ban enforcement seeded from local store: ban={BanCount} watch={WatchCount}",
                OfflineBanCount, OfflineWatchCount);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to seed watch/ban enforcement from local store");
        }
    }

    internal async Task SyncAsync(CancellationToken ct)
    {
        // This return sits outside the try, so before activation FirstSyncAttempted stays false
        // and ConsecutiveFailures does not grow.
        if (_cloudOptions.NormalizedSerial.IsEmpty)
        {
            // BG-20 / Tallania Addendum §4.6 Step 3 — skip all cloud requests until Serial is known.
            _logger.LogDebug(
                "WatchBanSyncService skipping sync — awaiting activation (BG-20)");
            return;
        }

        try
        {
            // Drain pending local add/remove rows BEFORE fetching, so our own writes
            // resolve on the cloud first and the subsequent pull reflects their authoritative
            // state (true id, normalized fields, authoritative added_date). Drain is a no-op
            // when no outbox is wired (tests / legacy constructors).
            await DrainOutboxAsync(ct).ConfigureAwait(false);

            // Both lists are fetched before either is applied. If the watch fetch throws, the ban
            // result is dropped as well, and the whole cycle counts as one failure.
            var banResult = await FetchListAsync(WatchBanListType.Ban, "banlist_get.php", ct);
            var watchResult = await FetchListAsync(WatchBanListType.Watch, "watchlist_get.php", ct);

            // Cloud wins unless a local write came after the cloud's last update
            // AND the cloud doesn't already carry it. Pending outbox rows that the cloud
            // hasn't confirmed yet are merged locally so the operator's view doesn't flash
            // the entry away during the brief send-to-cloud round-trip.
            var banMerged = banResult == null ? null : await MergePendingOutboxEntriesAsync(banResult, WatchBanListType.Ban, ct).ConfigureAwait(false);
            var watchMerged = watchResult == null ? null : await MergePendingOutboxEntriesAsync(watchResult, WatchBanListType.Watch, ct).ConfigureAwait(false);

            // Null means fetch succeeded but response body was missing/unrecognized (Tallania contract),
            // so we skip the local-cache update to avoid wiping a previously good snapshot.
            if (banMerged != null)
            {
                var banApplied = ApplyListWithPurgeGuard(WatchBanListType.Ban, banMerged);
                // The store receives the cloud list without the pending outbox rows, while the
                // offline count uses the merged size. Pending additions stay only in the outbox
                // until the cloud returns them. A snapshot the guard skipped is not persisted
                // either, so a restart cannot seed it past the guard.
                if (banApplied && _store != null && banResult != null)
                {
                    await _store.PersistListAsync(WatchBanListType.Ban, banResult, ct).ConfigureAwait(false);
                    OfflineBanCount = banMerged.Count;
                }
            }

            if (watchMerged != null)
            {
                var watchApplied = ApplyListWithPurgeGuard(WatchBanListType.Watch, watchMerged);
                if (watchApplied && _store != null && watchResult != null)
                {
                    await _store.PersistListAsync(WatchBanListType.Watch, watchResult, ct).ConfigureAwait(false);
                    OfflineWatchCount = watchMerged.Count;
                }
            }

            // This counts as success even when both bodies were not arrays and nothing was
            // applied, because only exceptions count as failures.
            ConsecutiveFailures = 0;
            LastSuccessfulSyncUtc = DateTime.UtcNow;
            _logger.LogDebug("Watch/ban sync completed: ban={BanCount} watch={WatchCount} (null = skipped due to error body)",
                banResult?.Count, watchResult?.Count);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            ConsecutiveFailures++;
            _logger.LogWarning(ex, "Watch/ban sync failed (consecutive failures: {Count})", ConsecutiveFailures);
        }
        finally
        {
            // Set in finally, so it is true after any attempt that got past the activation check,
            // whether it succeeded or failed.
            FirstSyncAttempted = true;
        }
    }

    /// <summary>
    /// Drains pending <c>watch_ban_outbox</c> rows by replaying their original
    /// <see cref="WatchBanSyncRequest"/> through the cloud once connectivity returns.
    /// Successful drains delete the row; failures bump the attempt counter so persistent
    /// failures keep their audit trail. Local cache is untouched here; cloud state wins on the
    /// next fetch, which is why drop-on-success is safe.
    /// </summary>
    private async Task DrainOutboxAsync(CancellationToken ct)
    {
        if (_cloudOps == null || _outbox == null)
        {
            return;
        }

        if (_cloudOptions.NormalizedSerial.IsEmpty)
        {
            return;
        }

        IReadOnlyList<SqliteWatchBanOutboxStore.OutboxRow> pending;
        try
        {
            // At most 10 rows are replayed per sync. Rows beyond that wait for later cycles, each
            // of which also runs one full list fetch.
            pending = await _outbox.DrainBatchAsync(limit: 10, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read watch/ban outbox batch");
            return;
        }

        foreach (var row in pending)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }

            SqliteWatchBanOutboxStore.WatchBanOutboxPayload? payload;
            try
            {
                payload = JsonSerializer.Deserialize<SqliteWatchBanOutboxStore.WatchBanOutboxPayload>(
                    row.PayloadJson,
                    SqliteWatchBanOutboxStore.PayloadJsonOptions);
            }
            catch (JsonException ex)
            {
                // A payload that cannot be parsed is deleted rather than retried, because
                // replaying it would fail again on every cycle.
                _logger.LogWarning(ex, "Watch/ban outbox row {RowId} has invalid payload; deleting", row.Id);
                await _outbox.DeleteAsync(row.Id, ct).ConfigureAwait(false);
                continue;
            }

            if (payload is null)
            {
                await _outbox.DeleteAsync(row.Id, ct).ConfigureAwait(false);
                continue;
            }

            var normalized = WatchBanWireHelper.NormalizeSyncRequest(payload.Request);
            if (!WatchBanEntryAddService.IsCloudEligible(
                    normalized.IdNumber,
                    normalized.FirstName,
                    normalized.LastName,
                    ParseDob(normalized.DateOfBirth)))
            {
                // A deferred row is not marked as failed, so its attempt count stays the same and
                // it is checked again on every drain.
                _logger.LogDebug(
                    "Watch/ban outbox row {RowId} deferred — identity not yet cloud-eligible",
                    row.Id);
                continue;
            }

            WatchBanSyncResult result;
            try
            {
                result = await _cloudOps.SyncEntryAsync(payload.ListType, normalized, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Watch/ban outbox drain threw for row {RowId}", row.Id);
                // A thrown error and a rejected result are both recorded on the row, which stays
                // in the outbox for the next cycle.
                await _outbox.MarkAttemptFailedAsync(row.Id, ex.Message, ct).ConfigureAwait(false);
                continue;
            }

            if (result.Success)
            {
                await _outbox.DeleteAsync(row.Id, ct).ConfigureAwait(false);
                _logger.LogDebug(
                    "Watch/ban outbox row {RowId} drained successfully",
                    row.Id);
            }
            else
            {
                await _outbox.MarkAttemptFailedAsync(row.Id, result.ErrorMessage, ct).ConfigureAwait(false);
            }
        }
    }

    private async Task<List<WatchBanEntry>?> FetchListAsync(WatchBanListType listType, string endpoint, CancellationToken ct)
    {
        var client = _httpFactory.CreateClient("WatchBan");
        var url = $"{_cloudOptions.ApiBase}/bridge/{endpoint}";
        var serial = _cloudOptions.NormalizedSerial.Value;

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.TryAddWithoutValidation("X-Bridge-Key", serial);

        using var response = await client.SendAsync(request, ct);
        // A non-success status throws here, so an HTTP error counts as a failed sync instead of an
        // empty list.
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(ct);
        return ParseEntriesOrNull(json, listType, _logger);
    }

    /// <summary>
    /// Parses a Tallania ban/watch list response. Returns <c>null</c> when the payload is not a
    /// JSON array (DB error body, maintenance HTML, schema drift) so the caller keeps its last good
    /// local snapshot instead of clearing it.
    /// </summary>
    internal static List<WatchBanEntry>? ParseEntriesOrNull(string json, WatchBanListType listType, ILogger? logger = null)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            // Text that is not valid JSON throws and counts as a sync failure. Valid JSON that is
            // not an array returns null instead.
            throw new InvalidOperationException($"Malformed JSON in {listType} sync response", ex);
        }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Array)
            {
                logger?.LogWarning(
                    "{ListType} list response was a {Kind}, not an array; skipping local cache update per Tallania contract",
                    listType, root.ValueKind);
                return null;
            }

            // An empty array returns an empty list. The purge guard decides whether that list may
            // clear the cache.
            var entries = new List<WatchBanEntry>(root.GetArrayLength());
            foreach (var item in root.EnumerateArray())
            {
                entries.Add(ParseEntry(item, listType));
            }

            return entries;
        }
    }

    // Field names per G-CODE-LIST-SPEC.md §8 — id_number, first_name, last_name, reason
    internal static WatchBanEntry ParseEntry(JsonElement item, WatchBanListType listType)
    {
        var idNumber = ReadStringField(item, "id_number");
        var lastName = ReadStringField(item, "last_name");
        var firstName = ReadStringField(item, "first_name");
        var reason = ReadStringField(item, "reason");

        DateOnly? dob = null;
        if (item.TryGetProperty("dob", out var dp)
            && dp.ValueKind == JsonValueKind.String
            && DateOnly.TryParse(dp.GetString(), out var dobVal))
        {
            dob = dobVal;
        }

        var addedDate = DateTime.UtcNow;
        // added_at is read only when added_date is absent. If added_date is present but is not a
        // parsable string, the entry keeps the current time.
        if (item.TryGetProperty("added_date", out var ap) || item.TryGetProperty("added_at", out ap))
        {
            // This overload uses the current culture and keeps the parsed kind unchanged, unlike
            // the invariant, UTC-assuming parse in the wire helper.
            if (ap.ValueKind == JsonValueKind.String && DateTime.TryParse(ap.GetString(), out var dateVal))
            {
                addedDate = dateVal;
            }
        }

        string? addedBy = item.TryGetProperty("added_by", out var addedByProp)
            && addedByProp.ValueKind == JsonValueKind.String
            ? addedByProp.GetString()
            : null;

        var retentionDays = ReadRetentionDays(item);
        var isPermanent = ReadIsPermanent(item);

        string? sourceTenantSerial = item.TryGetProperty("source_tenant_serial", out var stSerialEl)
            && stSerialEl.ValueKind == JsonValueKind.String
                ? stSerialEl.GetString()
                : null;

        string? sourceTenantDisplayName = item.TryGetProperty("source_tenant_display_name", out var stDispEl)
            && stDispEl.ValueKind == JsonValueKind.String
                ? stDispEl.GetString()
                : null;

        return new WatchBanEntry(idNumber!, lastName!, firstName!, dob, listType, reason, addedDate, addedBy,
            retentionDays, isPermanent, sourceTenantSerial, sourceTenantDisplayName);
    }

    private static string? ReadStringField(JsonElement item, string propertyName)
    {
        // Numeric fields keep their raw JSON text, so an id sent as the number 12345 becomes the
        // string "12345".
        if (!item.TryGetProperty(propertyName, out var p)) return null;
        return p.ValueKind switch
        {
            JsonValueKind.String => p.GetString(),
            JsonValueKind.Number => p.GetRawText(),
            _ => null
        };
    }

    private static int ReadRetentionDays(JsonElement item)
    {
        if (!item.TryGetProperty("retention_days", out var rp)) return 0;
        return rp.ValueKind switch
        {
            JsonValueKind.Number when rp.TryGetInt32(out var n) => Math.Max(0, n),
            JsonValueKind.String when int.TryParse(rp.GetString(), out var n) => Math.Max(0, n),
            _ => 0
        };
    }

    private static bool ReadIsPermanent(JsonElement item)
    {
        if (!item.TryGetProperty("is_permanent", out var pp)) return false;
        return pp.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number when pp.TryGetInt32(out var n) => n != 0,
            JsonValueKind.String => IsTruthyString(pp.GetString()),
            _ => false
        };
    }

    private static bool IsTruthyString(string? s)
    {
        // Only "1", "true" and "yes" count as true, with case ignored for the words. "0", "no" and
        // null count as false.
        return !string.IsNullOrEmpty(s) &&
               (s.Equals("1", StringComparison.Ordinal) ||
                s.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                s.Equals("yes", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Parses a Tallania ban/watch list response. Convenience overload that collapses a
    /// <c>null</c> result to an empty list; prefer <see cref="ParseEntriesOrNull"/> when the caller
    /// distinguishes "no entries" from "malformed payload" (e.g. to avoid wiping a local cache).
    /// </summary>
    internal static List<WatchBanEntry> ParseEntries(string json, WatchBanListType listType)
    {
        return ParseEntriesOrNull(json, listType) ?? [];
    }

    private static DateOnly? ParseDob(string? dobText)
    {
        if (string.IsNullOrWhiteSpace(dobText))
        {
            return null;
        }

        return DateOnly.TryParse(dobText, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Reads the outbox and merges every unsynced add payload whose identity does not already
    /// appear in the cloud response. This is the brief-window flash-removal: between
    /// "local ACK" and "cloud confirmation", the operator sees their entry while clients
    /// don't. Once the cloud catches up, the rows drain and the merger becomes a no-op.
    /// </summary>
    private async Task<List<WatchBanEntry>> MergePendingOutboxEntriesAsync(
        List<WatchBanEntry> cloudList,
        WatchBanListType listType,
        CancellationToken ct)
    {
        // Without an outbox the cloud list is returned as the same instance.
        if (_outbox == null)
        {
            return cloudList;
        }

        IReadOnlyList<SqliteWatchBanOutboxStore.OutboxRow> pending;
        try
        {
            pending = await _outbox.ListAllPendingAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read watch/ban outbox for pending merge ({ListType})", listType);
            // A failed outbox read falls back to the cloud list alone, so the sync still applies.
            return cloudList;
        }

        return MergePendingOutboxEntries(cloudList, listType, pending);
    }

    /// <summary>
    /// Test-friendly merge core. Walks the supplied outbox rows for the given list type and
    /// returns a new list where every pending entry not already present (per
    /// <see cref="WatchBanIdentityMatcher.SameIdentity"/>) is appended at the end of the cloud
    /// snapshot. Rows whose payload is malformed are skipped — the drain path will delete
    /// them on its own schedule.
    /// </summary>
    internal static List<WatchBanEntry> MergePendingOutboxEntries(
        List<WatchBanEntry> cloudList,
        WatchBanListType listType,
        IReadOnlyList<SqliteWatchBanOutboxStore.OutboxRow> pendingRows)
    {
        ArgumentNullException.ThrowIfNull(cloudList);
        ArgumentNullException.ThrowIfNull(pendingRows);

        if (pendingRows.Count == 0)
        {
            // With no pending rows the caller receives the same list instance. Otherwise it
            // receives a new copy.
            return cloudList;
        }

        var merged = new List<WatchBanEntry>(cloudList);
        foreach (var row in pendingRows)
        {
            // Rows for the other list type, or with a type string that does not parse, are ignored
            // here.
            if (!Enum.TryParse<WatchBanListType>(row.ListType, out var rowListType) || rowListType != listType)
            {
                continue;
            }

            SqliteWatchBanOutboxStore.WatchBanOutboxPayload? payload;
            try
            {
                payload = JsonSerializer.Deserialize<SqliteWatchBanOutboxStore.WatchBanOutboxPayload>(
                    row.PayloadJson,
                    SqliteWatchBanOutboxStore.PayloadJsonOptions);
            }
            catch (JsonException)
            {
                continue;
            }

            if (payload is null)
            {
                continue;
            }

            var pending = WatchBanWireHelper.ToEntryFromSyncRequest(payload.Request, listType);
            // The check runs against the growing merged list, so two pending rows for the same
            // identity add only one entry.
            if (merged.Exists(existing => WatchBanIdentityMatcher.SameIdentity(existing, pending)))
            {
                continue;
            }

            merged.Add(pending);
        }

        return merged;
    }

    /// <summary>
    /// Applies a fetched snapshot for one list type with the percent-based purge guard:
    /// when the local cache holds at least the configured minimum and the snapshot would remove
    /// a larger share of entries than allowed, the snapshot is skipped and local state is kept.
    /// Returns false when the snapshot was skipped.
    /// </summary>
    private bool ApplyListWithPurgeGuard(WatchBanListType listType, List<WatchBanEntry> incoming)
    {
        var existing = _localCache.CountByListType(listType);
        // The minimum is at least 1, so an empty cache is never guarded and always accepts the
        // first snapshot.
        var threshold = Math.Max(1, _watchBanOptions.MinEntriesForPurgeGuard);

        // Only shrinking is checked. A snapshot of equal or larger size always replaces the cache.
        if (existing >= threshold && incoming.Count < existing)
        {
            var removed = existing - incoming.Count;
            // Example: 100 cached entries and 40 incoming gives 60 removed and a fraction of 0.6.
            // With a limit of 0.5 the snapshot is skipped, while 60 incoming (0.4) would be
            // applied.
            var fraction = (double)removed / existing;
            var maxFraction = ClampFraction(_watchBanOptions.MaxPurgeFractionPerSync);
            if (fraction > maxFraction)
            {
                _logger.LogWarning(
                    "Skipping {ListType} sync: incoming={Incoming} would purge {Removed} of {Existing} cached entries ({Pct:P0} > {Max:P0} guard)",
                    listType, incoming.Count, removed, existing, fraction, maxFraction);
                // A skipped snapshot leaves the cache exactly as it was. Nothing is merged in
                // part.
                return false;
            }
        }

        _localCache.UpdateList(listType, incoming);
        return true;
    }

    /// <summary>
    /// A limit of 0 or below blocks every shrink once the minimum is reached. A limit of 1 or above
    /// allows any shrink, including down to an empty list.
    /// </summary>
    private static double ClampFraction(double value) => value switch
    {
        <= 0 => 0,
        >= 1 => 1,
        _ => value
    };
}
