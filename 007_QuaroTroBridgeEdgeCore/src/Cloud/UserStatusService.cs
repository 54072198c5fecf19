using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Reads and writes a person's status through <c>bridge/user_status_get.php</c> and
/// <c>bridge/user_status_set.php</c> on the "CloudApi" client, authenticated with the bridge
/// serial header. Transport and server failures come back as an unsuccessful result.
/// </summary>
public sealed class UserStatusService : IUserStatusService
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudClientOptions _options;
    private readonly ILogger<UserStatusService> _logger;

    public UserStatusService(IHttpClientFactory httpFactory, IOptions<CloudClientOptions> options, ILogger<UserStatusService> logger)
    {
        _httpFactory = httpFactory;
        _options = options.Value;
        _logger = logger;
    }

    public Task<UserStatusResult> GetStatusAsync(string idNumber, string? firstName, string? lastName, string? dateOfBirth, CancellationToken ct)
        => PostAsync("user_status_get.php", Fields(idNumber, firstName, lastName, dateOfBirth), ct);

    public Task<UserStatusResult> SetStatusAsync(string idNumber, string userStatus, string? firstName, string? lastName, string? dateOfBirth, CancellationToken ct)
    {
        var fields = Fields(idNumber, firstName, lastName, dateOfBirth);
        fields["user_status"] = userStatus;
        return PostAsync("user_status_set.php", fields, ct);
    }

    private static Dictionary<string, string> Fields(string idNumber, string? firstName, string? lastName, string? dateOfBirth) => new()
    {
        ["id_number"] = idNumber,
        ["first_name"] = firstName ?? string.Empty,
        ["last_name"] = lastName ?? string.Empty,
        ["dob"] = dateOfBirth ?? string.Empty,
    };

    private async Task<UserStatusResult> PostAsync(string endpoint, Dictionary<string, string> fields, CancellationToken ct)
    {
        var http = _httpFactory.CreateClient("CloudApi");
        using var request = new HttpRequestMessage(HttpMethod.Post, _options.ApiBase + "/bridge/" + endpoint)
        {
            Content = new FormUrlEncodedContent(fields),
        };
        request.Headers.TryAddWithoutValidation("X-Bridge-Key", _options.NormalizedSerial.Value);
        try
        {
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogDebug("{Endpoint} HTTP {Status}", endpoint, (int)response.StatusCode);
                return new UserStatusResult(false, ErrorMessage: $"HTTP {(int)response.StatusCode}");
            }

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var ok = root.ValueKind == JsonValueKind.Object
                     && root.TryGetProperty("ok", out var okProp) && okProp.ValueKind == JsonValueKind.True;
            return new UserStatusResult(ok, Text(root, "user_status"), ok ? null : Text(root, "message") ?? Text(root, "error"));
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            _logger.LogDebug(ex, "{Endpoint} failed", endpoint);
            return new UserStatusResult(false, ErrorMessage: ex.Message);
        }
    }

    private static string? Text(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
