/*
 * Fetches aggregate scan statistics from the cloud. A day-start hour (default 0) and optional
 * start and end dates go both into the URL query and into a multipart form body, and the
 * normalized edge serial is sent three times: as the "serial" and "key" form fields and as the
 * X-Bridge-Key header. The JSON reply becomes a StatisticsResult. HTTP errors, malformed bodies,
 * ok=false and exceptions all come back as a failed result with an error string rather than a
 * throw.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Thin client for <c>/bridge/statistics_get.php</c>. Accepts an optional
/// start and end date plus a day-start-hour adjustment so a day can begin
/// at an hour other than midnight.
///
/// Edge serial comes from <see cref="CloudClientOptions"/>.
/// </summary>
public sealed class StatisticsService
{
    private const int DefaultDayStartHour = 0;

    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudClientOptions _options;
    private readonly ILogger<StatisticsService> _logger;

    public StatisticsService(
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> options,
        ILogger<StatisticsService> logger)
    {
        _httpFactory = httpFactory;
        _options = options.Value;
        _logger = logger;
    }

    public async Task<StatisticsResult> GetStatisticsAsync(StatisticsRequest request, CancellationToken ct)
    {
        var client = _httpFactory.CreateClient("CloudApi");
        // A null DayStartHour becomes 0, so the URL starts with "?day_start_hour=0" and the form
        // field carries "0".
        int dayStart = request.DayStartHour ?? DefaultDayStartHour;

        var url = $"{_options.ApiBase}/bridge/statistics_get.php" +
                  $"?day_start_hour={dayStart}";
        if (!string.IsNullOrEmpty(request.StartDate))
        {
            // EscapeDataString encodes characters such as spaces or "&" so a caller-supplied date
            // cannot split or add query parameters.
            url += "&start_date=" + Uri.EscapeDataString(request.StartDate);
        }
        if (!string.IsNullOrEmpty(request.EndDate))
        {
            url += "&end_date=" + Uri.EscapeDataString(request.EndDate);
        }

        var serial = _options.NormalizedSerial.Value;
        // The same serial value is used for the "serial" and "key" fields and for the header
        // below.
        using var content = new MultipartFormDataContent
        {
            { new StringContent(serial), "serial" },
            { new StringContent(serial), "key" },
            { new StringContent(dayStart.ToString()), "day_start_hour" },
        };

        if (!string.IsNullOrEmpty(request.StartDate))
        {
            content.Add(new StringContent(request.StartDate), "start_date");
        }
        if (!string.IsNullOrEmpty(request.EndDate))
        {
            content.Add(new StringContent(request.EndDate), "end_date");
        }

        using var message = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        message.Headers.TryAddWithoutValidation("X-Bridge-Key", serial);

        try
        {
            using var response = await client.SendAsync(message, ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Statistics fetch HTTP {Status}", (int)response.StatusCode);
                return new StatisticsResult(false, null, $"HTTP {(int)response.StatusCode}");
            }

            // Invalid JSON makes Parse throw; the catch below turns that into a failed result
            // carrying the exception message.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                _logger.LogWarning("Statistics fetch non-object body");
                return new StatisticsResult(false, null, "Malformed response");
            }

            // Only an explicit JSON false fails here. A missing "ok", or any other value, falls
            // through to the success path.
            if (root.TryGetProperty("ok", out var okProp) && okProp.ValueKind == JsonValueKind.False)
            {
                // The server's error text is used only when it is a JSON string; otherwise a fixed
                // message is returned.
                var error = root.TryGetProperty("error", out var errProp) && errProp.ValueKind == JsonValueKind.String
                    ? errProp.GetString()
                    : "Server returned ok=false";
                _logger.LogWarning("Statistics fetch ok=false error={Error}", error);
                return new StatisticsResult(false, null, error);
            }

            var stats = new AggregateStatistics(
                TotalScans: TryInt(root, "total_scans"),
                AllowCount: TryInt(root, "allow_count"),
                DenyCount: TryInt(root, "deny_count"),
                ReviewCount: TryInt(root, "review_count"),
                ErrorCount: TryInt(root, "error_count"),
                UniqueIds: TryInt(root, "unique_ids"),
                UnderageCount: TryInt(root, "underage_count"),
                BanHits: TryInt(root, "ban_hits"));

            _logger.LogDebug("Statistics fetched total={Total}", stats.TotalScans);
            return new StatisticsResult(true, stats, null);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is logged and returned as a failure, so
            // callers must check the result instead of catching.
            _logger.LogWarning(ex, "Statistics fetch failed");
            return new StatisticsResult(false, null, ex.Message);
        }
    }

    /// <summary>
    /// Returns 0 for a missing field, a non-number, or a number that does not fit Int32 exactly.
    /// For example, 3.5 or "7" both give 0.
    /// </summary>
    private static int TryInt(JsonElement root, string name) =>
        root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) ? v : 0;
}

/// <summary>
/// Query parameters for a statistics fetch. Dates are optional; a null
/// day-start hour means midnight.
/// </summary>
public sealed record StatisticsRequest(
    string? StartDate,
    string? EndDate,
    int? DayStartHour);
