/*
 * Sends Ban and Watch list changes to the cloud as multipart form POSTs. Sync and delete choose a
 * Ban or Watch endpoint by list type, and the quiet override uses one fixed endpoint. Each builds
 * form content from the normalized serial plus any non-empty request fields, then hands it to
 * PostAndCheckAsync. That method posts to ApiBase/bridge/endpoint with the serial also in an
 * X-Bridge-Key header and maps the outcome through two caller-supplied factories. No cloud failure
 * is thrown to the caller: rejections and exceptions both become failure results carrying a
 * message.
 */
using System.Net.Http;
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Cloud;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.WatchBan;

public sealed class WatchBanCloudOperations : IWatchBanCloudOperations
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudClientOptions _cloudOptions;
    private readonly ILogger<WatchBanCloudOperations> _logger;

    public WatchBanCloudOperations(
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> cloudOptions,
        ILogger<WatchBanCloudOperations> logger)
    {
        _httpFactory = httpFactory;
        // The options value is read once here, so the serial source and ApiBase are fixed for this
        // instance's lifetime.
        _cloudOptions = cloudOptions.Value;
        _logger = logger;
    }

    public async Task<WatchBanSyncResult> SyncEntryAsync(
        WatchBanListType listType,
        WatchBanSyncRequest request,
        CancellationToken ct)
    {
        // Any list type other than Ban goes to the watchlist endpoint.
        var endpoint = listType == WatchBanListType.Ban ? "banlist_sync.php" : "watchlist_sync.php";
        var serial = _cloudOptions.NormalizedSerial.Value;

        using var content = new MultipartFormDataContent();
        // Every form field this edge actually puts on the wire, for the rejection diagnostic.
        var wireFields = new List<string> { "serial", "action" };
        content.Add(new StringContent(serial), "serial");
        content.Add(new StringContent(request.Action), "action");
        // Null or empty values are left out of the form entirely rather than sent blank.
        AddIfNotNull(content, "id_number", request.IdNumber, wireFields);
        AddIfNotNull(content, "first_name", request.FirstName, wireFields);
        AddIfNotNull(content, "last_name", request.LastName, wireFields);
        AddIfNotNull(content, "dob", request.DateOfBirth, wireFields);
        AddIfNotNull(content, "reason", request.Reason, wireFields);
        AddIfNotNull(content, "added_date", request.AddedDate, wireFields);
        AddIfNotNull(content, "added_by", request.AddedBy, wireFields);
        // Numeric and boolean fields are sent only when set; IsPermanent goes out as "1" or "0".
        if (request.RetentionDays is { } retention)
        {
            content.Add(new StringContent(retention.ToString()), "retention_days");
            wireFields.Add("retention_days");
        }
        if (request.IsPermanent is { } perm)
        {
            content.Add(new StringContent(perm ? "1" : "0"), "is_permanent");
            wireFields.Add("is_permanent");
        }

        // A non-2xx response also reaches the exception factory, so the result's message is either
        // the rejection text built in PostAndCheckAsync or the thrown exception's message.
        return await PostAndCheckAsync(
            endpoint,
            content,
            serial,
            wireFields,
            success => new WatchBanSyncResult(success, success ? null : "Server returned non-2xx"),
            ex => new WatchBanSyncResult(false, ex.Message),
            $"WatchBan sync {listType} action={request.Action}",
            ct);
    }

    public async Task<WatchBanDeleteResult> DeleteEntryAsync(
        WatchBanListType listType,
        WatchBanDeleteRequest request,
        CancellationToken ct)
    {
        var endpoint = listType == WatchBanListType.Ban ? "banlist_delete.php" : "watchlist_delete.php";
        var serial = _cloudOptions.NormalizedSerial.Value;

        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(serial), "serial");
        // No wire-field list is passed here, so a rejection of a delete logs wire_fields as
        // "unknown".
        AddIfNotNull(content, "id_number", request.IdNumber);
        AddIfNotNull(content, "first_name", request.FirstName);
        AddIfNotNull(content, "last_name", request.LastName);
        AddIfNotNull(content, "dob", request.DateOfBirth);

        return await PostAndCheckAsync(
            endpoint,
            content,
            serial,
            null,
            success => new WatchBanDeleteResult(success, success ? null : "Server returned non-2xx"),
            ex => new WatchBanDeleteResult(false, ex.Message),
            $"WatchBan delete {listType}",
            ct);
    }

    public async Task<WatchBanOverrideResult> QuietOverrideAsync(
        WatchBanQuietOverrideRequest request,
        CancellationToken ct)
    {
        var serial = _cloudOptions.NormalizedSerial.Value;

        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(serial), "serial");
        content.Add(new StringContent(request.Action), "action");
        // ListType is a plain string in this request and is sent exactly as given.
        content.Add(new StringContent(request.ListType), "list_type");
        AddIfNotNull(content, "id_number", request.IdNumber);
        AddIfNotNull(content, "first_name", request.FirstName);
        AddIfNotNull(content, "last_name", request.LastName);
        AddIfNotNull(content, "dob", request.DateOfBirth);
        AddIfNotNull(content, "source_tenant_serial", request.SourceTenantSerial);

        return await PostAndCheckAsync(
            "list_quiet_override.php",
            content,
            serial,
            null,
            success => new WatchBanOverrideResult(success, success ? null : "Server returned non-2xx"),
            ex => new WatchBanOverrideResult(false, ex.Message),
            $"WatchBan quiet override action={request.Action} type={request.ListType}",
            ct);
    }

    /// <summary>
    /// <paramref name="wireFields"/> is the form-field name list actually put on the wire; the
    /// non-2xx diagnostic logs it so a server "Missing required field" can be tied to the exact field.
    /// </summary>
    private async Task<T> PostAndCheckAsync<T>(
        string endpoint,
        MultipartFormDataContent content,
        string serial,
        IReadOnlyList<string>? wireFields,
        Func<bool, T> resultFromSuccess,
        Func<Exception, T> resultFromException,
        string logContext,
        CancellationToken ct)
    {
        // Uses the named client "WatchBan", so any handlers or timeouts come from that client's
        // registration.
        var httpClient = _httpFactory.CreateClient("WatchBan");
        var url = $"{_cloudOptions.ApiBase}/bridge/{endpoint}";

        // Disposing the request also disposes the content it holds.
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = content,
        };
        // The serial goes both in the form and in this header; TryAddWithoutValidation adds it
        // without header-format checks.
        request.Headers.TryAddWithoutValidation("X-Bridge-Key", serial);

        try
        {
            using var response = await httpClient.SendAsync(request, ct);
            // True for status codes 200 through 299.
            var success = response.IsSuccessStatusCode;
            _logger.LogInformation(
                "{Context} status={Status} success={Success}",
                logContext,
                (int)response.StatusCode,
                success);

            if (success)
            {
                return resultFromSuccess(true);
            }

            // Edge client never retries — single POST, return failure to caller.
            var bodyText = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var hint = ExtractOperatorErrorHint(bodyText);
            // Only sync supplies a list, so delete and override rejections always log "unknown".
            var formFields = wireFields is { Count: > 0 }
                ? string.Join(',', wireFields)
                : "unknown";
            // The excerpt is trimmed and capped at 500 characters, while BodyLength logs the full
            // untrimmed length.
            var bodyExcerpt = TruncateForLog(bodyText, 500);
            _logger.LogWarning(
                "{Context} rejected with HTTP {Status} wire_fields=[{WireFields}] body_len={BodyLength} response={ResponseBody}",
                logContext,
                (int)response.StatusCode,
                formFields,
                bodyText.Length,
                bodyExcerpt);
            // For example, HTTP 422 with body {"error":"Missing required field"} yields "Cloud
            // rejected request (HTTP 422): Missing required field".
            return resultFromException(new InvalidOperationException(
                string.IsNullOrEmpty(hint)
                    ? $"Cloud rejected request (HTTP {(int)response.StatusCode})."
                    : $"Cloud rejected request (HTTP {(int)response.StatusCode}): {hint}"));
        }
        catch (Exception ex)
        {
            // Catches every exception from sending or reading the body, cancellation included, and
            // returns it as a failure result instead of rethrowing.
            _logger.LogWarning(ex, "{Context} threw wire exception", logContext);
            return resultFromException(ex);
        }
    }

    private static void AddIfNotNull(
        MultipartFormDataContent content,
        string name,
        string? value,
        IList<string>? wireFields = null)
    {
        // Only null and empty are skipped; a whitespace-only value is still sent.
        if (!string.IsNullOrEmpty(value))
        {
            content.Add(new StringContent(value), name);
            wireFields?.Add(name);
        }
    }

    private static string TruncateForLog(string body, int maxLen)
    {
        if (string.IsNullOrEmpty(body))
            return string.Empty;
        var trimmed = body.Trim();
        // For example, a 700-character body keeps its first 500 characters after trimming.
        return trimmed.Length <= maxLen ? trimmed : trimmed[..maxLen];
    }

    /// <summary>
    /// Short operator-facing reason from a validation/config error JSON or plain text body.
    /// </summary>
    internal static string? ExtractOperatorErrorHint(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        var trimmed = body.Trim();
        // The cap applies before parsing, so a JSON body longer than 240 characters fails to parse
        // and its first 240 characters are returned raw.
        if (trimmed.Length > 240)
            trimmed = trimmed[..240];

        // A body not starting with '{' is treated as plain text and returned as trimmed.
        if (!trimmed.StartsWith('{'))
            return trimmed;

        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            var root = doc.RootElement;
            // Keys are checked in this order, and the first one holding a non-blank string wins;
            // {"message":"a","error":"b"} returns "b".
            foreach (var key in new[] { "error", "message", "detail" })
            {
                if (root.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String)
                {
                    var s = el.GetString();
                    if (!string.IsNullOrWhiteSpace(s))
                        return s.Length > 240 ? s[..240] : s;
                }
            }
        }
        catch (JsonException)
        {
            // Malformed JSON falls back to the trimmed text.
            return trimmed;
        }

        // Reached for valid JSON with no usable key, in which case the raw trimmed JSON becomes
        // the hint.
        return trimmed;
    }
}
