/*
 * Keeps an in-memory copy of fraud-indicator templates pulled from the cloud API and offers a
 * manual upload of templates back to it. ExecuteAsync syncs once at start and then on every
 * interval; SyncAsync wraps DownloadTemplatesAsync, turning thrown errors into a failure count
 * while leaving the previous template list in place. Both directions use the named "CloudApi" HTTP
 * client, the configured API base and the normalized serial, which goes in the form body and in
 * the X-Bridge-Key header. Response JSON is read with JsonDocument and checked kind by kind.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Periodic pull of the cloud's fraud-indicator templates.
///
/// The endpoint <c>POST bridge/fraud_template_download.php</c> (Form-Data) returns
/// <c>{"templates":[{"id","name","data","version"}]}</c> — this service's
/// <see cref="FraudTemplate"/> shape. Parsing is tolerant: rows without a recognizable
/// <c>id</c> are ignored, and a missing or non-numeric version defaults to 0.
/// </summary>
public sealed class TemplateSyncService : BackgroundService
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudClientOptions _cloudOptions;
    private readonly ILogger<TemplateSyncService> _logger;
    private readonly TimeSpan _syncInterval;
    /// <summary>
    /// Replaced with a new list on each successful parse rather than edited, so Templates hands out
    /// either the old or the new list whole.
    /// </summary>
    private List<FraudTemplate> _localTemplates = new();

    public TemplateSyncService(
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> cloudOptions,
        ILogger<TemplateSyncService> logger,
        TimeSpan? syncInterval = null)
    {
        _httpFactory = httpFactory;
        _cloudOptions = cloudOptions.Value;
        _logger = logger;
        // Defaults to one hour.
        _syncInterval = syncInterval ?? TimeSpan.FromHours(1);
    }

    /// <summary>
    /// Stays at DateTime.MinValue until the first sync that completes without throwing.
    /// </summary>
    public DateTime LastSyncUtc { get; private set; } = DateTime.MinValue;
    public IReadOnlyList<FraudTemplate> Templates => _localTemplates;
    public int ConsecutiveFailures { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("TemplateSyncService started, interval={Interval}", _syncInterval);

        try
        {
            // Syncs immediately at start so templates are available before the first interval
            // passes.
            await SyncAsync(stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(_syncInterval, stoppingToken);
                await SyncAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Expected on shutdown.
        }
    }

    internal async Task SyncAsync(CancellationToken ct)
    {
        try
        {
            await DownloadTemplatesAsync(ct);
            // A download that returns early because the body lacks a templates array still counts
            // as success here, resetting the counter and stamping the time.
            ConsecutiveFailures = 0;
            LastSyncUtc = DateTime.UtcNow;
            _logger.LogDebug("Template sync completed, {Count} templates loaded", _localTemplates.Count);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of ct itself propagates; anything else, including HTTP errors,
            // timeouts and invalid JSON, is counted and logged.
            throw;
        }
        catch (Exception ex)
        {
            ConsecutiveFailures++;
            _logger.LogWarning(ex, "Template sync failed (consecutive: {Count})", ConsecutiveFailures);
        }
    }

    internal async Task DownloadTemplatesAsync(CancellationToken ct)
    {
        var client = _httpFactory.CreateClient("CloudApi");
        var endpoint = _cloudOptions.ApiBase + "/bridge/fraud_template_download.php";
        var body = _cloudOptions.NormalizedSerial.Value;
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["serial"] = body
        });
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = content
        };
        request.Headers.TryAddWithoutValidation("X-Bridge-Key", body);
        using var response = await client.SendAsync(request, ct);
        // Non-2XX statuses throw here, which SyncAsync records as a failure with the old templates
        // kept.
        response.EnsureSuccessStatusCode();

        // A body that is not valid JSON throws JsonException, also leaving the templates
        // unchanged.
        using var doc = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("templates", out var arr) ||
            arr.ValueKind != JsonValueKind.Array)
        {
            _logger.LogWarning(
                "fraud_template_download returned no templates array; keeping {Count} last-good templates",
                _localTemplates.Count);
            return;
        }

        var list = new List<FraudTemplate>();
        var ignored = 0;
        foreach (var t in arr.EnumerateArray())
        {
            // The id check also guards the version read below: ReadString returns null for
            // non-object rows, so TryGetProperty is only reached on objects.
            var id = ReadString(t, "id");
            if (id is null)
            {
                // No recognizable id → not a fraud-indicator template row. Skip it.
                ignored++;
                continue;
            }
            var name = ReadString(t, "name");
            var data = ReadString(t, "data");
            // Version must be a JSON number that fits in an int; a string "3", 2.5 or 3000000000
            // all become 0.
            var version = t.TryGetProperty("version", out var v) &&
                          v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var ver)
                ? ver : 0;
            // Example: {"id":"A7"} yields FraudTemplate("A7", "A7", "", 0), with the name falling
            // back to the id and the data to an empty string.
            list.Add(new FraudTemplate(id, name ?? id, data ?? "", version));
        }
        _localTemplates = list;
        if (ignored > 0)
        {
            _logger.LogInformation(
                "fraud_template_download: {Kept} known-fake templates loaded, {Ignored} non-fingerprint rows ignored",
                list.Count, ignored);
        }
    }

    /// <summary>Reads a non-empty string property, tolerating non-string JSON values.</summary>
    private static string? ReadString(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(propertyName, out var p) ||
            p.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        var s = p.GetString();
        // Whitespace-only values count as missing, so a row whose id is " " is ignored.
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// <summary>
    /// Manual template upload (Settings → Upload Templates) via
    /// <c>POST bridge/fraud_template_upload.php</c> (multipart form data). Any 2XX response
    /// counts as success.
    /// </summary>
    public async Task<TemplateUploadResult> UploadTemplatesAsync(
        IReadOnlyList<FraudTemplate> templates,
        CancellationToken ct)
    {
        var client = _httpFactory.CreateClient("CloudApi");
        var endpoint = _cloudOptions.ApiBase + "/bridge/fraud_template_upload.php";
        var bridgeKey = _cloudOptions.NormalizedSerial.Value;

        // Projects only the four fields; with default serializer options the JSON keys keep the
        // member names Id, Name, Data and Version.
        var serializable = templates.Select(t => new { t.Id, t.Name, t.Data, t.Version });
        var json = JsonSerializer.Serialize(serializable);

        // The serial and the JSON array go as separate multipart parts named serial and templates.
        using var content = new MultipartFormDataContent
        {
            { new StringContent(bridgeKey), "serial" },
            { new StringContent(json, System.Text.Encoding.UTF8, "application/json"), "templates" }
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = content
        };
        request.Headers.TryAddWithoutValidation("X-Bridge-Key", bridgeKey);

        try
        {
            using var response = await client.SendAsync(request, ct);

            // A non-2XX status is reported as a failed result carrying the status code, e.g. "HTTP
            // 403", rather than thrown.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Template upload HTTP {Status}", (int)response.StatusCode);
                return new TemplateUploadResult(
                    false,
                    $"HTTP {(int)response.StatusCode}");
            }

            var responseText = await response.Content.ReadAsStringAsync(ct);

            // Log the backend counts from the 2XX body, when it carries them.
            var (accepted, skipped) = TryReadUploadCounts(responseText);
            _logger.LogInformation(
                "Template upload: {Count} sent, accepted={Accepted} skipped={Skipped}",
                templates.Count, accepted, skipped);
            return new TemplateUploadResult(true, null);
        }
        catch (Exception ex)
        {
            // Every exception from sending or reading, cancellation included, becomes a failed
            // result with the exception message instead of being thrown.
            _logger.LogWarning(ex, "Template upload failed");
            return new TemplateUploadResult(false, ex.Message);
        }
    }

    /// <summary>Pulls {accepted, skipped} counts out of a 2XX response body; missing or
    /// unparseable values yield null.</summary>
    private static (int? Accepted, int? Skipped) TryReadUploadCounts(string json)
    {
        int? ReadInt(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var p) ||
                p.ValueKind != JsonValueKind.Number ||
                !p.TryGetInt32(out var v))
            {
                return null;
            }
            return v;
        }

        try
        {
            // Example: {"accepted":5} returns (5, null); a non-object root or unparseable text
            // returns (null, null).
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return (null, null);
            }
            return (ReadInt(root, "accepted"), ReadInt(root, "skipped"));
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }
}
