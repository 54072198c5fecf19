/*
 * Acts as the bridge's HTTP client for the cloud remote-scanner API. It can request a pairing
 * login URL, poll queued scans, upload a webcam JPEG for a scan, and report a scan as failed.
 * Every public call follows the same path: TryReady checks the serial and the fingerprint, an
 * endpoint URL is built from ApiBase, the auth fields and bridge headers are added, and the
 * request is sent through the "CloudApi" named client. Non-2xx replies become "HTTP status:
 * detail" messages, and 2xx bodies go through the static Parse helpers. Cancellation is rethrown,
 * while every other exception becomes a failed result carrying the exception message.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Cloud;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;

public sealed class HttpRemoteScannerClient : IRemoteScannerClient
{
    /// <summary>
    /// Each request creates a fresh "CloudApi" named client from this factory, and no client
    /// instance is held between calls.
    /// </summary>
    private readonly IHttpClientFactory _httpFactory;
    /// <summary>
    /// Captured once in the constructor, while ApiBase, NormalizedSerial and the fingerprints are
    /// read from it again on every call.
    /// </summary>
    private readonly CloudClientOptions _options;
    private readonly ILogger<HttpRemoteScannerClient> _logger;

    public HttpRemoteScannerClient(
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> options,
        ILogger<HttpRemoteScannerClient> logger)
    {
        _httpFactory = httpFactory ?? throw new ArgumentNullException(nameof(httpFactory));
        // Throws if either the options wrapper itself or its Value is null.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Posts key, serial, machine_fingerprint and, when not blank, computer_name to
    /// pairing_token.php. A 2xx reply still fails if its JSON has ok:false or lacks login_url.
    /// </summary>
    public async Task<RemoteScannerPairingResult> GetPairingTokenAsync(
        string machineFingerprint,
        string computerName,
        CancellationToken ct)
    {
        // When the bridge has no serial yet or the fingerprint is blank, the method returns a
        // failure without touching the network.
        if (!TryReady(machineFingerprint, out var serial, out var error))
        {
            return new RemoteScannerPairingResult(
                Success: false,
                LoginUrl: null,
                MachineFingerprint: null,
                StationName: null,
                ExpiresUnix: null,
                ErrorMessage: error,
                HttpStatusCode: null);
        }

        // A null URL means ApiBase could not produce an endpoint, so nothing is sent.
        var url = RemoteScannerUrlBuilder.BuildBridgeEndpoint(_options.ApiBase, "pairing_token.php");
        if (url is null)
        {
            return new RemoteScannerPairingResult(
                false,
                null,
                null,
                null,
                null,
                "api base unavailable");
        }

        try
        {
            using var content = new FormUrlEncodedContent(BuildAuthForm(
                serial,
                machineFingerprint,
                computerName));
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            AddBridgeAuthHeaders(request, serial);

            var client = _httpFactory.CreateClient("CloudApi");
            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read before the status is checked, so a failing reply's text can feed
            // into the error message.
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
            {
                // For example, a 403 reply with {"message":"bad key"} becomes "HTTP 403: bad key".
                var detail = FormatHttpError(status, body);
                _logger.LogWarning("pairing_token.php failed {Error}", detail);
                return new RemoteScannerPairingResult(
                    Success: false,
                    LoginUrl: null,
                    MachineFingerprint: null,
                    StationName: null,
                    ExpiresUnix: null,
                    ErrorMessage: detail,
                    HttpStatusCode: status);
            }

            var parsed = ParsePairing(body);
            // The parser knows nothing of HTTP, so the real status code is stamped onto its result
            // here.
            return parsed with { HttpStatusCode = status };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "pairing_token.php request failed");
            return new RemoteScannerPairingResult(
                false,
                null,
                null,
                null,
                null,
                ex.Message);
        }
    }

    /// <summary>
    /// Posts the auth fields plus a limit to poll.php and returns the pending queue items the cloud
    /// reports.
    /// </summary>
    public async Task<RemoteScannerPollResult> PollAsync(
        string machineFingerprint,
        int limit,
        CancellationToken ct)
    {
        if (!TryReady(machineFingerprint, out var serial, out var error))
        {
            return new RemoteScannerPollResult(
                Success: false,
                PendingCount: 0,
                PollIntervalMs: null,
                CaptureTtlSec: null,
                Pending: Array.Empty<RemoteScannerPendingItem>(),
                ErrorMessage: error);
        }

        var url = RemoteScannerUrlBuilder.BuildBridgeEndpoint(_options.ApiBase, "poll.php");
        if (url is null)
        {
            return new RemoteScannerPollResult(
                false,
                0,
                null,
                null,
                Array.Empty<RemoteScannerPendingItem>(),
                "api base unavailable");
        }

        // The limit is forced into the range 1–25, so a request of 0 sends 1 and a request of 100
        // sends 25.
        limit = Math.Clamp(limit, 1, 25);

        try
        {
            // BuildAuthForm returns a mutable list, which lets the endpoint-specific limit field
            // be appended after the auth fields.
            var form = BuildAuthForm(serial, machineFingerprint);
            form.Add(new KeyValuePair<string, string>("limit", limit.ToString(CultureInfo.InvariantCulture)));

            using var content = new FormUrlEncodedContent(form);
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            AddBridgeAuthHeaders(request, serial);

            var client = _httpFactory.CreateClient("CloudApi");
            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
            {
                var detail = FormatHttpError(status, body);
                // Statuses that RemoteScannerPollBackoff classes as auth failures are logged at
                // Debug and all others at Warning. Either way the status is returned in
                // HttpStatusCode.
                if (RemoteScannerPollBackoff.IsAuthFailure(status))
                    _logger.LogDebug("poll.php failed {Error}", detail);
                else
                    _logger.LogWarning("poll.php failed {Error}", detail);
                return new RemoteScannerPollResult(
                    Success: false,
                    PendingCount: 0,
                    PollIntervalMs: null,
                    CaptureTtlSec: null,
                    Pending: Array.Empty<RemoteScannerPendingItem>(),
                    ErrorMessage: detail,
                    HttpStatusCode: status);
            }

            var parsed = ParsePoll(body);
            return parsed with { HttpStatusCode = status };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "poll.php request failed");
            return new RemoteScannerPollResult(
                false,
                0,
                null,
                null,
                Array.Empty<RemoteScannerPendingItem>(),
                ex.Message);
        }
    }

    /// <summary>
    /// Uploads a JPEG for a scan to attach_webcam.php as multipart form data, with scan_id and an
    /// optional queue_id alongside the auth parts.
    /// </summary>
    public async Task<RemoteScannerAttachResult> AttachWebcamAsync(
        string machineFingerprint,
        long scanId,
        long? queueId,
        byte[] jpegBytes,
        CancellationToken ct)
    {
        // A null image throws at once instead of returning a failed result, and it does so before
        // the readiness checks run.
        ArgumentNullException.ThrowIfNull(jpegBytes);

        if (!TryReady(machineFingerprint, out var serial, out var error))
        {
            return new RemoteScannerAttachResult(
                Success: false,
                ScanId: null,
                QueueId: null,
                WebcamImagePath: null,
                ErrorMessage: error);
        }

        var url = RemoteScannerUrlBuilder.BuildBridgeEndpoint(_options.ApiBase, "attach_webcam.php");
        if (url is null)
        {
            return new RemoteScannerAttachResult(
                false,
                null,
                null,
                null,
                "api base unavailable");
        }

        try
        {
            // Multipart encoding is needed for the binary image, so the auth fields go in as
            // string parts through AddAuthParts instead of a URL-encoded form.
            using var content = new MultipartFormDataContent();
            AddAuthParts(content, serial, machineFingerprint);
            content.Add(new StringContent(scanId.ToString(CultureInfo.InvariantCulture)), "scan_id");
            // queue_id is omitted entirely when it is null rather than being sent empty.
            if (queueId is not null)
                content.Add(new StringContent(queueId.Value.ToString(CultureInfo.InvariantCulture)), "queue_id");

            // The part is added to the multipart content, which disposes it together with the
            // container at the end of the using scope.
            var byteContent = new ByteArrayContent(jpegBytes);
            byteContent.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            content.Add(byteContent, "webcam", "webcam.jpg");

            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            AddBridgeAuthHeaders(request, serial);

            var client = _httpFactory.CreateClient("CloudApi");
            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var detail = FormatHttpError((int)response.StatusCode, body);
                _logger.LogWarning(
                    "attach_webcam.php failed {Error} for scan_id={ScanId} queue_id={QueueId}",
                    detail,
                    scanId,
                    queueId);
                // The requested scan and queue ids are echoed back on failure so the caller can
                // tell which upload failed.
                return new RemoteScannerAttachResult(
                    Success: false,
                    ScanId: scanId,
                    QueueId: queueId,
                    WebcamImagePath: null,
                    ErrorMessage: detail);
            }

            // The parsed result prefers ids from the reply and falls back to the ones sent with
            // the request.
            return ParseAttach(body, scanId, queueId);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "attach_webcam.php request failed for scan_id={ScanId} queue_id={QueueId}",
                scanId,
                queueId);
            return new RemoteScannerAttachResult(
                Success: false,
                ScanId: scanId,
                QueueId: queueId,
                WebcamImagePath: null,
                ErrorMessage: ex.Message);
        }
    }

    /// <summary>
    /// Reports a scan as failed to complete.php. Success here means only a 2xx status, because the
    /// reply body is never parsed on that path.
    /// </summary>
    public async Task<RemoteScannerCompleteResult> CompleteFailedAsync(
        string machineFingerprint,
        long scanId,
        long? queueId,
        string? errorMessage,
        CancellationToken ct)
    {
        if (!TryReady(machineFingerprint, out var serial, out var error))
            return new RemoteScannerCompleteResult(false, error);

        var url = RemoteScannerUrlBuilder.BuildBridgeEndpoint(_options.ApiBase, "complete.php");
        if (url is null)
            return new RemoteScannerCompleteResult(false, "api base unavailable");

        try
        {
            var form = BuildAuthForm(serial, machineFingerprint);
            form.Add(new KeyValuePair<string, string>(
                "scan_id",
                scanId.ToString(CultureInfo.InvariantCulture)));
            if (queueId is not null)
            {
                form.Add(new KeyValuePair<string, string>(
                    "queue_id",
                    queueId.Value.ToString(CultureInfo.InvariantCulture)));
            }

            // A null or whitespace-only message is left out instead of being sent as an empty
            // field.
            if (!string.IsNullOrWhiteSpace(errorMessage))
                form.Add(new KeyValuePair<string, string>("error_message", errorMessage));

            using var content = new FormUrlEncodedContent(form);
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            AddBridgeAuthHeaders(request, serial);

            var client = _httpFactory.CreateClient("CloudApi");
            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var detail = FormatHttpError((int)response.StatusCode, body);
                _logger.LogWarning(
                    "complete.php failed {Error} for scan_id={ScanId} queue_id={QueueId}",
                    detail,
                    scanId,
                    queueId);
                return new RemoteScannerCompleteResult(false, detail);
            }

            // Even a 2xx body containing ok:false counts as success, because the body is only used
            // to build error detail.
            return new RemoteScannerCompleteResult(true, null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "complete.php request failed for scan_id={ScanId} queue_id={QueueId}",
                scanId,
                queueId);
            return new RemoteScannerCompleteResult(false, ex.Message);
        }
    }

    /// <summary>
    /// The serial is checked first, so a bridge with no serial reports "awaiting activation" even
    /// when the fingerprint is also blank. The serial out value is assigned on every path,
    /// including failures.
    /// </summary>
    private bool TryReady(string machineFingerprint, out string serial, out string? error)
    {
        serial = _options.NormalizedSerial.Value;
        error = null;
        if (string.IsNullOrWhiteSpace(serial))
        {
            error = "awaiting activation";
            return false;
        }

        if (string.IsNullOrWhiteSpace(machineFingerprint))
        {
            error = "machine fingerprint required";
            return false;
        }

        return true;
    }

    /// <summary>
    /// X-Bridge-Key is always sent. The building and machine fingerprint headers come from options,
    /// not from the machineFingerprint argument, and are sent only when they are not blank.
    /// TryAddWithoutValidation skips the header-value format checks.
    /// </summary>
    private void AddBridgeAuthHeaders(HttpRequestMessage request, string serial)
    {
        request.Headers.TryAddWithoutValidation("X-Bridge-Key", serial);
        if (!string.IsNullOrWhiteSpace(_options.BuildingFingerprint))
        {
            request.Headers.TryAddWithoutValidation(
                "X-Bridge-Fingerprint",
                _options.BuildingFingerprint);
        }

        if (!string.IsNullOrWhiteSpace(_options.MachineFingerprint))
        {
            request.Headers.TryAddWithoutValidation(
                "X-Bridge-Machine-Fingerprint",
                _options.MachineFingerprint);
        }
    }

    /// <summary>
    /// The serial is sent twice, under both "key" and "serial". The order is key, serial,
    /// machine_fingerprint, then computer_name only when it is not blank.
    /// </summary>
    internal static List<KeyValuePair<string, string>> BuildAuthForm(
        string serial,
        string machineFingerprint,
        string? computerName = null)
    {
        var form = new List<KeyValuePair<string, string>>
        {
            new("key", serial),
            new("serial", serial),
            new("machine_fingerprint", machineFingerprint),
        };

        if (!string.IsNullOrWhiteSpace(computerName))
            form.Add(new("computer_name", computerName!));

        return form;
    }

    /// <summary>
    /// Gives the multipart bodies the same three auth fields as BuildAuthForm, with no
    /// computer_name.
    /// </summary>
    private static void AddAuthParts(
        MultipartFormDataContent content,
        string serial,
        string machineFingerprint)
    {
        content.Add(new StringContent(serial), "key");
        content.Add(new StringContent(serial), "serial");
        content.Add(new StringContent(machineFingerprint), "machine_fingerprint");
    }

    /// <summary>
    /// Falls back to a bare "HTTP 500" when the body yields no detail.
    /// </summary>
    internal static string FormatHttpError(int status, string body)
    {
        var detail = ExtractErrorDetail(body);
        if (!string.IsNullOrWhiteSpace(detail))
            return $"HTTP {status}: {detail}";
        return $"HTTP {status}";
    }

    /// <summary>
    /// A JSON object gives its first present value among message, error and error_code. Any other
    /// non-blank text is trimmed and cut to 160 characters. Valid JSON that is not an object also
    /// takes the text path, so a body of "[1]" returns "[1]".
    /// </summary>
    internal static string? ExtractErrorDetail(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        if (!TryParseRoot(body, out var root, out var _))
        {
            var trimmed = body.Trim();
            if (trimmed.Length > 160)
                trimmed = trimmed.Substring(0, 160);
            // HTML error page — skip unhelpful body blob
            return trimmed.StartsWith('<') ? null : trimmed;
        }

        return GetString(root, "message") ?? GetString(root, "error") ?? GetString(root, "error_code");
    }

    /// <summary>
    /// Applies its checks in a fixed order: the JSON must parse as an object, ok must not be false,
    /// and login_url must be present and non-blank. The remaining fields are optional and may be
    /// null.
    /// </summary>
    internal static RemoteScannerPairingResult ParsePairing(string body)
    {
        if (!TryParseRoot(body, out var root, out var error))
        {
            return new RemoteScannerPairingResult(
                false,
                null,
                null,
                null,
                null,
                error);
        }

        if (IsExplicitFailure(root, out var failMsg))
        {
            return new RemoteScannerPairingResult(
                false,
                null,
                null,
                null,
                null,
                failMsg);
        }

        var loginUrl = GetString(root, "login_url");
        if (string.IsNullOrWhiteSpace(loginUrl))
        {
            return new RemoteScannerPairingResult(
                false,
                null,
                null,
                null,
                null,
                "missing login_url");
        }

        return new RemoteScannerPairingResult(
            Success: true,
            LoginUrl: loginUrl,
            MachineFingerprint: GetString(root, "machine_fingerprint"),
            StationName: GetString(root, "station_name"),
            ExpiresUnix: GetInt64(root, "expires"),
            ErrorMessage: null);
    }

    /// <summary>
    /// Entries in "pending" that are not objects, or that ParsePendingItem rejects, are skipped
    /// without an error. A missing or non-array "pending" yields an empty list rather than a
    /// failure.
    /// </summary>
    internal static RemoteScannerPollResult ParsePoll(string body)
    {
        if (!TryParseRoot(body, out var root, out var error))
        {
            return new RemoteScannerPollResult(
                false,
                0,
                null,
                null,
                Array.Empty<RemoteScannerPendingItem>(),
                error);
        }

        if (IsExplicitFailure(root, out var failMsg))
        {
            return new RemoteScannerPollResult(
                false,
                0,
                null,
                null,
                Array.Empty<RemoteScannerPendingItem>(),
                failMsg);
        }

        var pending = new List<RemoteScannerPendingItem>();
        if (root.TryGetProperty("pending", out var pendingEl)
            && pendingEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in pendingEl.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;
                var row = ParsePendingItem(item);
                if (row is not null)
                    pending.Add(row);
            }
        }

        // A server-supplied count wins even when it disagrees with the parsed list. For example,
        // pending_count 7 with 3 parsed items gives 7, while an absent pending_count with 3 valid
        // items out of 4 gives 3.
        var pendingCount = GetInt32(root, "pending_count") ?? pending.Count;

        return new RemoteScannerPollResult(
            Success: true,
            PendingCount: pendingCount,
            PollIntervalMs: GetInt32(root, "poll_interval_ms"),
            CaptureTtlSec: GetInt32(root, "capture_ttl_sec"),
            Pending: pending,
            ErrorMessage: null);
    }

    /// <summary>
    /// The request ids are threaded in so that both failure paths and the success path can report
    /// which scan the reply belongs to.
    /// </summary>
    internal static RemoteScannerAttachResult ParseAttach(
        string body,
        long scanId,
        long? queueId)
    {
        if (!TryParseRoot(body, out var root, out var error))
        {
            return new RemoteScannerAttachResult(
                false,
                scanId,
                queueId,
                null,
                error);
        }

        if (IsExplicitFailure(root, out var failMsg))
        {
            return new RemoteScannerAttachResult(
                false,
                scanId,
                queueId,
                null,
                failMsg);
        }

        return new RemoteScannerAttachResult(
            Success: true,
            ScanId: GetInt64(root, "scan_id") ?? scanId,
            QueueId: GetInt64(root, "queue_id") ?? queueId,
            WebcamImagePath: GetString(root, "webcam_image_path"),
            ErrorMessage: null);
    }

    /// <summary>
    /// Returns null, which drops the row, when queue_id is missing or unparseable, when "scan" is
    /// not an object, or when scan.scan_id is missing. Every other field is optional.
    /// </summary>
    private static RemoteScannerPendingItem? ParsePendingItem(JsonElement item)
    {
        var queueId = GetInt64(item, "queue_id");
        if (queueId is null)
            return null;

        if (!item.TryGetProperty("scan", out var scan) || scan.ValueKind != JsonValueKind.Object)
            return null;

        var scanId = GetInt64(scan, "scan_id");
        if (scanId is null)
            return null;

        var payload = new RemoteScannerScanPayload(
            ScanId: scanId.Value,
            FirstName: GetString(scan, "first_name"),
            LastName: GetString(scan, "last_name"),
            Dob: GetString(scan, "dob"),
            IdNumber: GetString(scan, "id_number"),
            Flags: GetString(scan, "flags"),
            WatchListStatus: GetString(scan, "watch_list_status"),
            BanListStatus: GetString(scan, "ban_list_status"),
            SessionFolder: GetString(scan, "session_folder"),
            ProfileImageUrl: GetString(scan, "profile_image_url"),
            Sex: GetString(scan, "sex"),
            IdState: GetString(scan, "id_state") ?? GetString(scan, "state"),
            ExpiryDate: GetString(scan, "expiry_date") ?? GetString(scan, "expires"),
            DocumentType: GetString(scan, "document_type"),
            ProfileId: GetInt64(scan, "profile_id"),
            HasProfileImage: GetBool(scan, "has_profile_image"),
            ProfileImageSource: GetString(scan, "profile_image_source"),
            BackImageUrl: GetString(scan, "back_image_url"));

        return new RemoteScannerPendingItem(
            QueueId: queueId.Value,
            QueueStatus: GetString(item, "queue_status") ?? "pending",
            CreatedAtUtc: ParseCloudDateTime(GetString(item, "created_at")),
            ExpiresAtUtc: ParseCloudDateTime(GetString(item, "expires_at")),
            StationName: GetString(item, "station_name"),
            Scan: payload);
    }

    /// <summary>Parses cloud timestamps as UTC when they carry no time zone suffix.</summary>
    internal static DateTime? ParseCloudDateTime(string? value)
    {
        // For example, a value carrying a +02:00 offset at 12:00 comes back as 10:00 UTC. Blank or
        // unparseable text gives null instead of throwing.
        if (string.IsNullOrWhiteSpace(value))
            return null;

        if (DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsed))
        {
            // This guarantees the returned value has Kind set to Utc whatever the parse produced.
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }

        return null;
    }

    /// <summary>
    /// Produces one of three errors: "empty body", "invalid JSON", or "non-object JSON" for values
    /// such as arrays or bare strings.
    /// </summary>
    private static bool TryParseRoot(string body, out JsonElement root, out string? error)
    {
        root = default;
        error = null;
        if (string.IsNullOrWhiteSpace(body))
        {
            error = "empty body";
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                error = "non-object JSON";
                return false;
            }

            // The document is disposed when this method returns, so the root must be cloned.
            // Otherwise the element would point into released memory.
            root = doc.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            error = "invalid JSON";
            return false;
        }
    }

    /// <summary>
    /// Only a literal JSON false counts as an explicit failure. A missing ok, true, or other kinds
    /// such as "false" or 0 are treated as not failed. The message prefers message, then error,
    /// then the text "ok:false".
    /// </summary>
    private static bool IsExplicitFailure(JsonElement root, out string message)
    {
        message = "ok:false";
        if (!root.TryGetProperty("ok", out var ok))
            return false;

        if (ok.ValueKind == JsonValueKind.True)
            return false;

        if (ok.ValueKind == JsonValueKind.False)
        {
            message = GetString(root, "message") ?? GetString(root, "error") ?? "ok:false";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Numbers come back as their raw JSON text, so 42 gives "42" and 1.50 gives "1.50". Booleans
    /// give "true" or "false", and null, objects, arrays and missing properties give null.
    /// </summary>
    private static string? GetString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v))
            return null;

        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null => null,
            _ => null,
        };
    }

    /// <summary>
    /// Accepts a JSON number that fits an int or a string of integer text, so 12 and "12" both give
    /// 12. Values like 3.5, "3.5" or anything beyond the int range give null.
    /// </summary>
    private static int? GetInt32(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v))
            return null;

        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n))
            return n;

        if (v.ValueKind == JsonValueKind.String
            && int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
        {
            return n;
        }

        return null;
    }

    /// <summary>
    /// Follows the same rules as GetInt32 with the long range, which is what the scan and queue ids
    /// use.
    /// </summary>
    private static long? GetInt64(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v))
            return null;

        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n))
            return n;

        if (v.ValueKind == JsonValueKind.String
            && long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
        {
            return n;
        }

        return null;
    }

    /// <summary>
    /// True and false map directly, and a number is true when it is nonzero. A blank string gives
    /// false, while "True" and "false" parse without regard to case. Numeric strings follow the
    /// number rule, so "0" gives false and "1" gives true. Strings such as "yes", and every other
    /// kind, give null.
    /// </summary>
    internal static bool? GetBool(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v))
            return null;

        switch (v.ValueKind)
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Number:
                if (!v.TryGetDouble(out var n))
                    return null;
                return n != 0;
            case JsonValueKind.String:
            {
                var raw = v.GetString();
                if (string.IsNullOrWhiteSpace(raw))
                    return false;
                if (bool.TryParse(raw, out var parsed))
                    return parsed;
                if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    return d != 0;
                return null;
            }
            default:
                return null;
        }
    }
}
