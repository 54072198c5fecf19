/*
 * Runs in the background and pushes queued notes from the SQLite outbox to the cloud. After an
 * initial delay it calls SyncOnceAsync once per interval until the host stops it. Each call takes
 * up to MaxRowsPerTick rows and posts each one as a multipart form. Rows the cloud accepts are
 * deleted, and the rest are marked failed with a reason. LastSyncUtc and ConsecutiveFailures show
 * how recent syncs went. Nothing is sent until the options hold a non-empty serial.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Periodically drains <see cref="SqliteNoteOutboxStore"/> and POSTs each row to the cloud's
/// <c>bridge/note_set.php</c>.
///
/// Auth: <c>X-Bridge-Key: &lt;serial&gt;</c> header.
/// </summary>
public sealed class NoteSyncHostedService : BackgroundService
{
    /// <summary>Default per-tick cap.</summary>
    public const int MaxRowsPerTick = 25;

    /// <summary>
    /// Both delays are one minute, so the first sync runs one minute after start and later syncs
    /// run one minute after the previous sync finished.
    /// </summary>
    public static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan SyncInterval = TimeSpan.FromMinutes(1);

    private readonly SqliteNoteOutboxStore _store;
    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudClientOptions _options;
    private readonly ILogger<NoteSyncHostedService> _logger;
    private readonly TimeSpan _initialDelay;
    private readonly TimeSpan _syncInterval;

    /// <summary>
    /// Stays at MinValue until a non-empty batch has been processed, because skipped ticks, empty
    /// batches and failed drains return before it is set.
    /// </summary>
    public DateTime LastSyncUtc { get; private set; } = DateTime.MinValue;
    /// <summary>
    /// Rises by one for a failed drain or for a batch with at least one failed row. It resets only
    /// after a non-empty batch with no failures, so empty ticks leave it unchanged.
    /// </summary>
    public int ConsecutiveFailures { get; private set; }

    public NoteSyncHostedService(
        SqliteNoteOutboxStore store,
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> options,
        ILogger<NoteSyncHostedService> logger)
        : this(store, httpFactory, options.Value, logger, InitialDelay, SyncInterval)
    {
    }

    /// <summary>
    /// Lets code in this assembly pass other delays, such as zero, in place of the one-minute
    /// defaults.
    /// </summary>
    internal NoteSyncHostedService(
        SqliteNoteOutboxStore store,
        IHttpClientFactory httpFactory,
        CloudClientOptions options,
        ILogger<NoteSyncHostedService> logger,
        TimeSpan initialDelay,
        TimeSpan syncInterval)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _httpFactory = httpFactory ?? throw new ArgumentNullException(nameof(httpFactory));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _initialDelay = initialDelay;
        _syncInterval = syncInterval;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("NoteSyncHostedService started, initialDelay={InitialDelay}, interval={Interval}",
            _initialDelay, _syncInterval);

        try
        {
            // If the host stops during the initial delay, the method returns without ever syncing.
            await Task.Delay(_initialDelay, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            // SyncOnceAsync rethrows cancellation, so a stop that arrives mid-sync ends the loop
            // through that exception instead of through the break below.
            await SyncOnceAsync(stoppingToken).ConfigureAwait(false);

            try
            {
                await Task.Delay(_syncInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    internal async Task SyncOnceAsync(CancellationToken ct)
    {
        // An empty serial is treated as not yet activated. The method returns without touching the
        // counters or the outbox.
        if (_options.NormalizedSerial.IsEmpty)
        {
            _logger.LogInformation("NoteSyncHostedService skipping — awaiting activation");
            return;
        }

        IReadOnlyList<SqliteNoteOutboxStore.OutboxRow> batch;
        try
        {
            batch = await _store.DrainBatchAsync(MaxRowsPerTick, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on and is not counted as a drain failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Note outbox drain query failed");
            ConsecutiveFailures++;
            return;
        }

        if (batch.Count == 0)
        {
            _logger.LogDebug("Note outbox drain: no pending rows");
            return;
        }

        var client = _httpFactory.CreateClient("CloudApi");
        var url = _options.ApiBase + "/bridge/note_set.php";
        var success = 0;
        var failed = 0;

        foreach (var row in batch)
        {
            // Checked between rows. Rows already handled keep their delete or failure mark, but
            // LastSyncUtc and the counters are not updated for a cancelled batch.
            ct.ThrowIfCancellationRequested();
            try
            {
                var result = await PostOneAsync(client, url, row, ct).ConfigureAwait(false);
                if (result.Terminal)
                {
                    // Cloud accepted (possibly without inserting because the profile is not
                    // present yet). Either way, remove from queue.
                    await _store.DeleteAsync(row.Id, ct).ConfigureAwait(false);
                    success++;
                }
                else
                {
                    await _store.MarkAttemptFailedAsync(row.Id, result.Error, ct).ConfigureAwait(false);
                    failed++;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Only the first eight characters of the annotation key are logged. Math.Min keeps
                // a shorter key from throwing, so a key of length 5 is sliced as [..5].
                _logger.LogWarning(ex, "Posting outbox row {RowId} threw (annotation_key={KeyPrefix}...)",
                    row.Id, row.AnnotationKey[..Math.Min(8, row.AnnotationKey.Length)]);
                await _store.MarkAttemptFailedAsync(row.Id, ex.Message, ct).ConfigureAwait(false);
                failed++;
            }
        }

        LastSyncUtc = DateTime.UtcNow;
        // One failed row out of 25 is enough to count the whole tick as a failure.
        if (failed == 0)
        {
            ConsecutiveFailures = 0;
        }
        else
        {
            ConsecutiveFailures++;
        }

        _logger.LogInformation(
            "Note outbox drain complete: success={Success}, failed={Failed}, batch={Batch}",
            success, failed, batch.Count);
    }

    /// <summary>
    /// Outcomes:
    /// <list type="bullet">
    ///   <item>2xx + { ok: true } → <c>Terminal=true</c>, no error (delete row), also when
    ///         the cloud reports <c>inserted: false</c>.</item>
    ///   <item>Everything else → <c>Retry</c> with the error message recorded on the row.</item>
    /// </list>
    /// </summary>
    private readonly record struct PostResult(bool Terminal, string? Error)
    {
        /// <summary>
        /// A single shared instance, because a terminal result carries no error.
        /// </summary>
        public static PostResult OkTerminal { get; } = new(true, null);
        public static PostResult Retry(string? error) => new(false, error);
    }

    private async Task<PostResult> PostOneAsync(
        HttpClient client,
        string url,
        SqliteNoteOutboxStore.OutboxRow row,
        CancellationToken ct)
    {
        // An id_number that is missing or only whitespace is reported as terminal, so
        // SyncOnceAsync deletes the row as though it had been accepted.
        if (string.IsNullOrWhiteSpace(row.IdNumber))
        {
            // Drop rows without an id_number so they don't retry forever.
            _logger.LogWarning(
                "Outbox row {RowId} has no id_number; discarding (annotation_key={KeyPrefix}...)",
                row.Id, row.AnnotationKey[..Math.Min(8, row.AnnotationKey.Length)]);
            return PostResult.OkTerminal;
        }

        // Always sends id_number, note and serial. The using disposes the form and its parts once
        // the request completes.
        using var content = new MultipartFormDataContent
        {
            { new StringContent(row.IdNumber), "id_number" },
            { new StringContent(row.Body), "note" },
            { new StringContent(_options.NormalizedSerial.Value), "serial" },
        };
        // Optional fields are left out when they are null or empty. A value made only of
        // whitespace is still sent.
        if (!string.IsNullOrEmpty(row.FirstName))
        {
            content.Add(new StringContent(row.FirstName), "first_name");
        }
        if (!string.IsNullOrEmpty(row.LastName))
        {
            content.Add(new StringContent(row.LastName), "last_name");
        }
        if (!string.IsNullOrEmpty(row.DateOfBirth))
        {
            content.Add(new StringContent(row.DateOfBirth), "dob");
        }
        if (!string.IsNullOrEmpty(row.Author))
        {
            content.Add(new StringContent(row.Author), "author");
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = content,
        };
        // The serial is sent both as this header and as the serial form field.
        request.Headers.TryAddWithoutValidation("X-Bridge-Key", _options.NormalizedSerial.Value);

        using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
        // For example, a 503 response is recorded on the row as "HTTP 503" and the row stays
        // queued.
        if (!response.IsSuccessStatusCode)
        {
            var errLine = $"HTTP {(int)response.StatusCode}";
            _logger.LogDebug("Note outbox row {RowId} non-2xx: {Status}", row.Id, errLine);
            return PostResult.Retry(errLine);
        }

        try
        {
            // An empty or malformed body throws JsonException, which the catch below turns into a
            // retry.
            using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var root = doc.RootElement;
            // ok must be the JSON literal true. Values like "true" or 1 lead to a retry.
            if (root.ValueKind == System.Text.Json.JsonValueKind.Object
                && root.TryGetProperty("ok", out var okProp)
                && okProp.ValueKind == System.Text.Json.JsonValueKind.True)
            {
                // inserted=false is only logged, and the row is still deleted.
                if (root.TryGetProperty("inserted", out var ins) && ins.ValueKind == System.Text.Json.JsonValueKind.False)
                {
                    _logger.LogInformation(
                        "Note outbox row {RowId} cloud-acked but not inserted (profile not yet present)",
                        row.Id);
                }
                return PostResult.OkTerminal;
            }
            // A missing or null error is recorded as "ok=false". A non-string error makes
            // GetString throw, which SyncOnceAsync's general catch records as a failed attempt.
            var err = root.TryGetProperty("error", out var e) ? (e.GetString() ?? "ok=false") : "ok=false";
            return PostResult.Retry(err);
        }
        catch (System.Text.Json.JsonException ex)
        {
            // The response body is not logged, only the row id.
            _logger.LogWarning(ex, "Note outbox row {RowId} response was not JSON", row.Id);
            return PostResult.Retry("non-JSON response");
        }
    }
}
