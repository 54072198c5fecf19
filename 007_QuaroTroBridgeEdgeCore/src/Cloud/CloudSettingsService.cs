/*
 * Reads and writes the cloud-held email, phone and password settings through two bridge endpoints
 * under ApiBase, using the "CloudApi" named HttpClient. Both requests carry the X-Bridge-Key
 * header from AddBridgeKeyHeader. Each counts as successful only when the HTTP status is a success
 * code and the JSON body is an object whose "ok" is the literal true. Neither method throws for
 * transport, status or parse failures, or for cancellation; each returns a failed result carrying
 * an error text instead.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

public sealed class CloudSettingsService : ICloudSettingsService
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudClientOptions _options;
    private readonly ILogger<CloudSettingsService> _logger;

    public CloudSettingsService(
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> options,
        ILogger<CloudSettingsService> logger)
    {
        _httpFactory = httpFactory;
        _options = options.Value;
        _logger = logger;
    }

    public async Task<CloudSettingsGetResult> GetSettingsAsync(CancellationToken ct)
    {
        var http = _httpFactory.CreateClient("CloudApi");
        var url = _options.ApiBase + "/bridge/cloud_settings_get.php";

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        AddBridgeKeyHeader(request);

        try
        {
            using var response = await http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Cloud settings get HTTP {Status}", (int)response.StatusCode);
                return new CloudSettingsGetResult(false, null, null, false, $"HTTP {(int)response.StatusCode}");
            }

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;

            // "ok" must be the JSON literal true; a missing key, a non-object body, the string
            // "true" or the number 1 all count as ok=false.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("ok", out var okProp) ||
                okProp.ValueKind != JsonValueKind.True)
            {
                _logger.LogWarning("Cloud settings get ok=false");
                return new CloudSettingsGetResult(false, null, null, false, "Server returned ok=false");
            }

            // Email and phone are null when absent or not JSON strings, and has_password is true
            // only for the literal true, so a missing flag reads as no password.
            var email = TryString(root, "email");
            var phone = TryString(root, "phone");
            var hasPassword = root.TryGetProperty("has_password", out var hpProp) && hpProp.ValueKind == JsonValueKind.True;

            return new CloudSettingsGetResult(true, email, phone, hasPassword, null);
        }
        catch (Exception ex)
        {
            // JSON parse errors and cancellation also land here and come back as a failed result
            // with the exception message.
            _logger.LogWarning(ex, "Cloud settings get failed");
            return new CloudSettingsGetResult(false, null, null, false, ex.Message);
        }
    }

    /// <summary>
    /// Only non-null arguments become form fields, so null leaves a setting out while an empty
    /// string is sent as an empty value; with all three null the POST carries an empty form.
    /// </summary>
    public async Task<CloudSettingsSetResult> SetSettingsAsync(
        string? email = null,
        string? phone = null,
        string? password = null,
        CancellationToken ct = default)
    {
        var http = _httpFactory.CreateClient("CloudApi");
        var url = _options.ApiBase + "/bridge/cloud_settings_set.php";

        using var content = new MultipartFormDataContent();
        if (email is not null)
            content.Add(new StringContent(email), "email");
        if (phone is not null)
            content.Add(new StringContent(phone), "phone");
        if (password is not null)
            content.Add(new StringContent(password), "password");

        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        AddBridgeKeyHeader(request);

        try
        {
            using var response = await http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Cloud settings set HTTP {Status}", (int)response.StatusCode);
                return new CloudSettingsSetResult(false, $"HTTP {(int)response.StatusCode}");
            }

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            // Same rule as the read: anything but an object with "ok" set to literal true is
            // reported as a failure with a fixed message.
            var ok = root.ValueKind == JsonValueKind.Object &&
                     root.TryGetProperty("ok", out var okProp) &&
                     okProp.ValueKind == JsonValueKind.True;

            _logger.LogInformation("Cloud settings set ok={Ok}", ok);
            return new CloudSettingsSetResult(ok, ok ? null : "Server returned ok=false");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cloud settings set failed");
            return new CloudSettingsSetResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Added without header format validation; the value is the normalized serial from options.
    /// </summary>
    private void AddBridgeKeyHeader(HttpRequestMessage request) =>
        request.Headers.TryAddWithoutValidation("X-Bridge-Key", _options.NormalizedSerial.Value);

    /// <summary>
    /// Returns the property's string value, or null when obj is not an object, lacks the property,
    /// or holds a non-string such as a number or JSON null.
    /// </summary>
    private static string? TryString(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        if (!obj.TryGetProperty(name, out var v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}
