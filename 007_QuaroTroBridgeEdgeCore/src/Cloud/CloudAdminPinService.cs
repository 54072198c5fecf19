using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Admin PIN checks against the cloud. Whether a PIN is set comes from the serial validation
/// (<c>pin_set</c>); a PIN is verified by <c>bridge/verify_pin.php</c>. A PIN is only ever
/// verified by the server: an unreachable or refusing server never yields
/// <see cref="PinVerificationResult.Verified"/>.
/// </summary>
public sealed class CloudAdminPinService : IAdminPinService
{
    private readonly ActivationService _activation;
    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudClientOptions _options;
    private readonly ILogger<CloudAdminPinService> _logger;

    public CloudAdminPinService(
        ActivationService activation,
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> options,
        ILogger<CloudAdminPinService> logger)
    {
        _activation = activation;
        _httpFactory = httpFactory;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Throws rather than answering false, so an unreachable or refusing cloud is never read as "no
    /// PIN set".
    /// </summary>
    public async Task<bool> HasPinAsync(CancellationToken ct = default)
    {
        var result = await _activation.ValidateSerialAsync(ct).ConfigureAwait(false);
        // A refused validation says no more about the PIN than an unreachable cloud does.
        if (result.IsTransportFailure || !result.IsValid)
            throw new HttpRequestException("Cloud could not say whether an admin PIN is set: " + result.ErrorMessage);
        return result.PinSet;
    }

    public async Task<PinVerificationResult> VerifyPinAsync(string pin, CancellationToken ct = default)
    {
        // A null or empty PIN is rejected without a call, so it never comes back as
        // ServiceUnavailable.
        if (string.IsNullOrEmpty(pin))
            return PinVerificationResult.Rejected;

        try
        {
            var http = _httpFactory.CreateClient("CloudApi");
            // The tenant is named by the normalized serial (trimmed, lower-cased), the form the
            // cloud keys tenants by.
            using var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["key"] = _options.NormalizedSerial.Value,
                ["pin"] = pin,
            });
            using var response = await http.PostAsync(_options.ApiBase + "/bridge/verify_pin.php", content, ct).ConfigureAwait(false);
            // Any non-success status, 4xx included, counts as unavailable, never as Verified or
            // Rejected.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Admin PIN verification HTTP {Status}", (int)response.StatusCode);
                return PinVerificationResult.ServiceUnavailable;
            }

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var root = doc.RootElement;
            // Verified only when the body is an object with both "ok" and "valid" the JSON literal
            // true; a string "true", a missing field or a non-object body is Rejected.
            var valid = root.ValueKind == JsonValueKind.Object
                        && root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
                        && root.TryGetProperty("valid", out var v) && v.ValueKind == JsonValueKind.True;
            return valid ? PinVerificationResult.Verified : PinVerificationResult.Rejected;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Once ct is cancelled none of these are caught, so the caller sees the cancellation;
            // a TaskCanceledException without it, such as a timeout, counts as unavailable.
            _logger.LogWarning(ex, "Admin PIN verification could not reach the cloud");
            return PinVerificationResult.ServiceUnavailable;
        }
    }
}
