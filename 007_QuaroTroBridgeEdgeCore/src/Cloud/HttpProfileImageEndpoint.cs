using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// HTTP implementation of <see cref="IProfileImageEndpoint"/>.
/// Uses the first-party <c>bridge_profile_image.php</c> endpoint, sending
/// <c>X-Bridge-Key</c> set to the device's normalized serial.
/// Returns <see cref="ProfileImageStatus.NotFound"/> on HTTP 404 (caller negative-caches)
/// and <see cref="ProfileImageStatus.Error"/> on any network or server error.
/// </summary>
public sealed class HttpProfileImageEndpoint : IProfileImageEndpoint
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudClientOptions _options;
    private readonly ILogger<HttpProfileImageEndpoint> _logger;

    public HttpProfileImageEndpoint(
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> options,
        ILogger<HttpProfileImageEndpoint> logger)
    {
        _httpFactory = httpFactory ?? throw new ArgumentNullException(nameof(httpFactory));
        _options = options.Value;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<ProfileImageResult> FetchAsync(
        long profileId, ProfileImageKind kind, string? excludeSessionId, CancellationToken ct)
    {
        // Every failure path carries a reason string in the third slot, but never bytes; only Ok
        // carries data and the Last-Modified value.
        var serial = _options.NormalizedSerial;
        if (serial.IsEmpty)
        {
            // Reader not yet activated — treat as error so we never cache a false 404.
            return new ProfileImageResult(ProfileImageStatus.Error, null, "awaiting activation", null);
        }

        // Any kind other than Webcam maps to face_crop.
        var typeParam = kind == ProfileImageKind.Webcam ? "webcam" : "face_crop";
        var url = $"{_options.ApiBase}/bridge/bridge_profile_image.php" +
                  $"?profile_id={profileId.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
                  $"&type={Uri.EscapeDataString(typeParam)}";

        // exclude_session_id lets the server skip images from the given session.
        if (!string.IsNullOrWhiteSpace(excludeSessionId))
        {
            url += "&exclude_session_id=" + Uri.EscapeDataString(excludeSessionId);
        }

        try
        {
            var client = _httpFactory.CreateClient("CloudApi");
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("X-Bridge-Key", serial.Value);

            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // Authoritative "no image for this profile" — negative-cache.
                return new ProfileImageResult(ProfileImageStatus.NotFound, null, null, null);
            }
            if (!response.IsSuccessStatusCode)
            {
                return new ProfileImageResult(
                    ProfileImageStatus.Error, null, $"HTTP {(int)response.StatusCode}", null);
            }

            var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            // Status is checked before the body is read, so an error page body is never returned
            // as image bytes.
            if (bytes.Length == 0)
            {
                // Defensive: a 200 with empty body is not a usable image — treat as Not
                // Found rather than silently caching a blank thumbnail as valid.
                return new ProfileImageResult(ProfileImageStatus.NotFound, null, null, null);
            }

            // May be null when the server sends no Last-Modified header; it is passed through
            // unchanged.
            var serverTimestamp = response.Content.Headers.LastModified;
            return new ProfileImageResult(ProfileImageStatus.Ok, bytes, null, serverTimestamp);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "bridge_profile_image.php fetch failed for profile {ProfileId} type {Kind}",
                profileId, kind);
            return new ProfileImageResult(ProfileImageStatus.Error, null, ex.Message, null);
        }
    }
}
