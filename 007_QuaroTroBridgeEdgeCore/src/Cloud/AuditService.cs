using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Queues and uploads audit events to the cloud API.
/// Events are batched and uploaded in a single multipart request.
/// </summary>
public sealed class AuditService
{
    private readonly ConcurrentQueue<AuditEntry> _queue = new();
    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudClientOptions _options;
    private readonly IAuditHistoryStore? _history;
    private readonly ILogger<AuditService> _logger;

    private const int MaxBatchSize = 50;

    /// <summary>
    /// Bridge tag added to every audit row uploaded from the Edge, so uploaded
    /// rows can be told apart by origin without parsing free-text event
    /// descriptions.
    /// </summary>
    private const string AuditEntrySource = "bridge";

    public AuditService(
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> options,
        ILogger<AuditService> logger,
        IAuditHistoryStore? history = null)
    {
        _httpFactory = httpFactory;
        _options = options.Value;
        _history = history;
        _logger = logger;
    }

    /// <summary>
    /// Queue an audit event for upload. The periodic flush from
    /// <see cref="CloudUploadWorker"/> remains the primary delivery path; the
    /// size-threshold check kicks an opportunistic early flush when a burst of
    /// enqueues fills the queue, so a noisy feature cannot push the backlog
    /// past <c>MaxBatchSize</c>. The threshold flush is fire-and-forget: the
    /// caller does not wait on the network.
    /// Always also appends to <see cref="IAuditHistoryStore"/> when one is
    /// configured, so the local activity log keeps a permanent local copy
    /// independent of upload success or failure.
    /// </summary>
    public void Log(AuditEntry entry)
    {
        _queue.Enqueue(entry);
        // History is appended before any upload attempt, so the local copy exists even if every
        // flush later fails and the entry stays queued.
        _history?.Append(entry);
        // The early flush is not awaited, so Log returns at once; its result and any fault are
        // discarded, and several concurrent flushes may run, each draining at most one batch.
        if (_queue.Count >= MaxBatchSize) FlushAsync(CancellationToken.None);
    }

    /// <summary>
    /// Count of events staged for the next upload together with events that
    /// failed a flush attempt and were re-queued.
    /// </summary>
    public int PendingCount => _queue.Count;

    /// <summary>
    /// Flush queued audit events to the cloud API.
    /// Called periodically by <see cref="CloudUploadWorker"/>.
    /// </summary>
    public async Task<AuditFlushResult> FlushAsync(CancellationToken ct)
    {
        var batch = new List<AuditEntry>();
        // Dequeuing stops at MaxBatchSize, so a backlog of 120 entries needs three flushes (50,
        // 50, 20); the rest stays queued for later calls.
        while (batch.Count < MaxBatchSize && _queue.TryDequeue(out var entry))
            batch.Add(entry);

        // An empty queue counts as a successful flush with zero inserted and makes no network
        // call.
        if (batch.Count == 0)
            return new AuditFlushResult(true, 0, null);

        var client = _httpFactory.CreateClient("Audit");
        var endpoint = $"{_options.ApiBase}/bridge/bridge_audit_upload.php";

        var dtos = batch.Select(AuditEntryDto.FromDomain).ToArray();
        var json = JsonSerializer.Serialize(dtos);

        using var content = new MultipartFormDataContent
        {
            { new StringContent(_options.NormalizedSerial.Value), "serial" },
            { new StringContent(json, Encoding.UTF8, "application/json"), "entries" },
        };

        try
        {
            using var response = await client.PostAsync(endpoint, content, ct);
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // GetBoolean throws if "success" is present but not a JSON boolean; that lands in the
            // catch below and the batch is requeued.
            var success = root.TryGetProperty("success", out var s) && s.GetBoolean();
            var inserted = root.TryGetProperty("inserted", out var ins) && ins.ValueKind == JsonValueKind.Number
                ? ins.GetInt32()
                : 0;

            // A body without "success": true is treated as a rejection even after a 2xx status; a
            // missing or non-numeric "inserted" reads as 0 and still counts as success.
            if (success && inserted >= 0)
            {
                _logger.LogDebug("Audit flush: {Count} entries uploaded", inserted);
                return new AuditFlushResult(true, inserted, null);
            }

            _logger.LogWarning("Audit flush rejected by server");
            // Requeued entries go to the tail, behind anything enqueued during the upload, so
            // upload order can differ from logging order.
            RequeueBatch(batch);
            return new AuditFlushResult(false, 0, "Server rejected batch");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Audit flush failed, re-queuing {Count} entries", batch.Count);
            // Any failure, including cancellation via ct, puts the whole batch back, so entries
            // are retried in full rather than partially.
            RequeueBatch(batch);
            return new AuditFlushResult(false, 0, ex.Message);
        }
    }

    private void RequeueBatch(List<AuditEntry> batch)
    {
        foreach (var entry in batch)
            _queue.Enqueue(entry);
    }

    /// <summary>
    /// Wire-format audit DTO matching the bridge API contract.
    /// <para>
    /// Wire keys: <c>action_type</c>, <c>created_at</c>, <c>source</c>,
    /// <c>session_id</c>, <c>ip_address</c>, <c>user_agent</c>,
    /// <c>user_context</c>, <c>action_details</c>.
    /// </para>
    /// </summary>
    internal sealed record AuditEntryDto
    {
        [JsonPropertyName("action_type")]     public required string ActionType { get; init; }
        [JsonPropertyName("action_details")]  public string?  ActionDetails { get; init; }
        [JsonPropertyName("ip_address")]      public string   IpAddress { get; init; } = string.Empty;
        [JsonPropertyName("user_agent")]      public string   UserAgent { get; init; } = string.Empty;
        [JsonPropertyName("created_at")]      public required string CreatedAt { get; init; }
        /// <summary>
        /// FromDomain never sets Source, so every uploaded row carries the bridge tag; IpAddress
        /// and UserAgent are always sent as empty strings.
        /// </summary>
        [JsonPropertyName("source")]          public string?  Source { get; init; } = AuditEntrySource;
        [JsonPropertyName("session_id")]      public string?  SessionId { get; init; }
        [JsonPropertyName("user_context")]    public string?  UserContext { get; init; }

        public static AuditEntryDto FromDomain(AuditEntry e) => new()
        {
            ActionType    = e.EventType,
            ActionDetails = e.Detail,
            CreatedAt     = e.TimestampUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            SessionId     = e.SessionId,
            UserContext   = e.UserContext,
        };
    }
}

/// <summary>Audit entry to send upstream (domain side).</summary>
public sealed record AuditEntry(
    string EventType,
    string? SessionId,
    string? Detail,
    string? UserContext,
    DateTime TimestampUtc);

/// <summary>Result of an audit flush attempt.</summary>
public sealed record AuditFlushResult(bool Success, int InsertedCount, string? ErrorMessage);
