using System.Net.Http.Headers;
using QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// HttpClient-backed scan-image fetcher. Authenticates with the same
/// <c>X-Bridge-Key</c> header the rest of the cloud surface uses — the key is never sent
/// as a query parameter, and only to the configured api origin. A 404 or an empty image body resolves to
/// <see cref="ScanImageResult.NotFound"/>, a non-image body to NotImage; an unresolvable
/// URL and transport / unexpected failures resolve to Error. Only cancellation is thrown
/// to the caller: the fetch is best-effort.
/// </summary>
public sealed class HttpScanImageClient : IScanImageClient
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudClientOptions _options;
    private readonly ILogger<HttpScanImageClient> _logger;

    public HttpScanImageClient(
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> options,
        ILogger<HttpScanImageClient> logger)
    {
        _httpFactory = httpFactory ?? throw new ArgumentNullException(nameof(httpFactory));
        var raw = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _options = raw;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<ScanImageResult> FetchAsync(
        string? urlOrPath,
        bool? cloudHasImage,
        string correlationId,
        CancellationToken ct)
    {
        // `false` is the authoritative "no image" signal — no round-trip.
        if (cloudHasImage == false)
        {
            // Only an explicit false skips the fetch; null means the cloud did not say, so the
            // fetch still goes ahead.
            return ScanImageResult.Skipped();
        }

        // No URL / empty path → nothing to ask the cloud for; skip outright.
        if (string.IsNullOrWhiteSpace(urlOrPath))
        {
            return ScanImageResult.Skipped();
        }

        // With no serial the station is not yet activated, so the fetch is skipped rather than
        // reported as an error.
        if (_options.NormalizedSerial.IsEmpty)
        {
            _logger.LogDebug(
                "Scan image fetch skipped for session {ScanSessionId} — awaiting activation",
                correlationId);
            return ScanImageResult.Skipped();
        }

        var absoluteUrl = ResolveAbsoluteUrl(urlOrPath, _options.ApiBase);
        if (absoluteUrl is null)
        {
            _logger.LogWarning(
                "Scan image URL for session {ScanSessionId} could not be resolved against the configured api base",
                correlationId);
            // An unresolvable reference is an Error, not NotFound, because the cloud did name an
            // image.
            return new ScanImageResult(ScanImageStatus.Error, null, null, null);
        }

        try
        {
            var http = _httpFactory.CreateClient("CloudApi");
            using var request = new HttpRequestMessage(HttpMethod.Get, absoluteUrl);
            // The key is attached only when the target's scheme, host and port match the api
            // server base, so an absolute URL pointing at another host never receives it.
            if (IsApiOrigin(absoluteUrl, _options.ApiBase))
            {
                request.Headers.TryAddWithoutValidation(
                    "X-Bridge-Key", _options.NormalizedSerial.Value);
            }

            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            // Content type and status are captured before the branches so every result below can
            // report them.
            var contentType = response.Content.Headers.ContentType?.MediaType;

            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                _logger.LogDebug(
                    "Scan image 404 for session {ScanSessionId}",
                    correlationId);
                // A 404 returns NotFound and is logged only at debug level, because a missing
                // image is an expected answer.
                return new ScanImageResult(ScanImageStatus.NotFound, null, contentType, status);
            }

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Scan image fetch for session {ScanSessionId} failed: HTTP {HttpStatus} content-type {ContentType}",
                    correlationId,
                    status,
                    contentType ?? "(none)");
                return new ScanImageResult(ScanImageStatus.Error, null, contentType, status);
            }

            // The verify URLs are same-origin as the Bridge API, so a cloud deployment that
            // fronts that origin with a page router can answer HTTP 200 + text/html for an
            // unknown reference — and a wrong path can push the request into a
            // session-authenticated handler that answers 200 + application/json
            // {"ok":false,...}. Neither is an image.
            if (!IsImageContentType(contentType))
            {
                _logger.LogWarning(
                    "Scan image fetch for session {ScanSessionId} returned HTTP {HttpStatus} with non-image content-type {ContentType} — the request reached a session-authenticated endpoint or the URL was joined incorrectly",
                    correlationId,
                    status,
                    contentType ?? "(none)");
                return new ScanImageResult(ScanImageStatus.NotImage, null, contentType, status);
            }

            // The body is read only after the content type has passed as an image.
            var body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            // 200 with an empty body is indistinguishable from "no image".
            if (body.Length == 0)
            {
                _logger.LogWarning(
                    "Scan image fetch for session {ScanSessionId} returned an empty {ContentType} body",
                    correlationId, contentType);
                return new ScanImageResult(ScanImageStatus.NotFound, null, contentType, status);
            }

            return new ScanImageResult(ScanImageStatus.Ok, body, contentType, status);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's cancellation propagates; a timeout and every other failure below is
            // logged and turned into Error.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Scan image fetch for session {ScanSessionId} failed",
                correlationId);
            return new ScanImageResult(ScanImageStatus.Error, null, null, null);
        }
    }

    /// <summary>
    /// Resolves the cloud-provided image reference into an absolute request URL:
    /// <list type="number">
    /// <item>an absolute URL is used as-is;</item>
    /// <item>a root-relative path (e.g. <c>/api/verify_scan.php?id=&lt;uuid&gt;</c>) is
    /// joined to the api SERVER BASE <c>{scheme}://{host}[:{port}]</c> with the configured
    /// api path dropped, never to the api base URL itself;</item>
    /// <item>any other relative reference is joined to the same server base with a
    /// separating slash.</item>
    /// </list>
    /// Returns null when the reference is empty or the server base cannot be built.
    /// </summary>
    internal static string? ResolveAbsoluteUrl(string urlOrPath, string apiBase)
    {
        if (string.IsNullOrWhiteSpace(urlOrPath))
        {
            return null;
        }

        // Any reference that parses as absolute, including one on a foreign host, is returned
        // unchanged; IsApiOrigin decides later whether the key goes with it. A root-relative path
        // is not, since on Unix it parses as an absolute file URI.
        if (!urlOrPath.StartsWith('/') && Uri.TryCreate(urlOrPath, UriKind.Absolute, out var absolute))
        {
            return absolute.ToString();
        }

        var serverBase = RemoteScannerUrlBuilder.BuildServerBase(apiBase);
        if (serverBase is null)
        {
            return null;
        }

        return urlOrPath.StartsWith('/')
            ? $"{serverBase}{urlOrPath}"
            : $"{serverBase}/{urlOrPath}";
    }

    /// <summary>
    /// Whether a response content-type denotes an image (<c>image/png</c>,
    /// <c>image/jpeg</c>, …). Case-insensitive and media-type only, so parameters
    /// (<c>; charset=…</c>) do not matter.
    /// </summary>
    internal static bool IsImageContentType(string? contentType) =>
        !string.IsNullOrWhiteSpace(contentType) &&
        contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    private static bool IsApiOrigin(string absoluteUrl, string apiBase)
    {
        var serverBase = RemoteScannerUrlBuilder.BuildServerBase(apiBase);
        // Scheme, host and port are compared without regard to case; any URL that fails to parse
        // counts as a different origin.
        return serverBase is not null
            && Uri.TryCreate(serverBase, UriKind.Absolute, out var baseUri)
            && Uri.TryCreate(absoluteUrl, UriKind.Absolute, out var target)
            && Uri.Compare(
                baseUri,
                target,
                UriComponents.SchemeAndServer,
                UriFormat.Unescaped,
                StringComparison.OrdinalIgnoreCase) == 0;
    }
}
