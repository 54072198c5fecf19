/*
 * Talks to the cloud bridge endpoints over HTTP. It validates an activation key, uploads scan
 * sessions as multipart forms, checks activation status, fetches an auto-login URL and posts
 * telemetry batches. Each public method creates the "CloudApi" named client from the factory and
 * builds its URL from the configured ApiBase. HTTP, JSON and transport failures inside each
 * request block come back as result records rather than exceptions; CheckActivationAsync is the
 * one method that rethrows cancellation. Shared static helpers read optional strings and booleans
 * from JSON objects, so a missing or mistyped field becomes null. Failure bodies are read for
 * message, error, error_code, action and upload_allowed, so callers can show server text and
 * decide whether uploads stay allowed.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// HTTP client for the cloud API. Requests identify the tenant by its
/// serial key.
/// </summary>
public sealed class HttpCloudClient : ICloudClient
{
    /// <summary>
    /// Source of the "CloudApi" named client, which each call creates afresh; no HttpClient
    /// instance is kept on this object.
    /// </summary>
    private readonly IHttpClientFactory _httpFactory;
    /// <summary>
    /// Resolved options value stored once by the constructor; ApiBase, serial, fingerprints and the
    /// bridge key are read from it on each request.
    /// </summary>
    private readonly CloudClientOptions _options;
    /// <summary>
    /// Optional; when it is null or its resolved name is blank, ingest sends no computer_name part.
    /// </summary>
    private readonly IStationNameProvider? _stationNameProvider;
    /// <summary>
    /// Optional; when it is null, or when any of its getters throws, ingest omits the
    /// machine_fingerprint part.
    /// </summary>
    private readonly IFingerprintSource? _fingerprintSource;
    private readonly ILogger<HttpCloudClient> _logger;

    /// <summary>
    /// Denial text returned when validate.php answers HTTP 404 for the serial.
    /// </summary>
    internal const string Bridge48NotFoundMessage = "Serial key not found in database.";
    /// <summary>
    /// Denial text used when a 2xx validate body has a false ok but no error_code, message or error
    /// to show instead.
    /// </summary>
    internal const string Bridge48KeyNotActiveMessage = "Key not active/valid or has been deleted from database.";
    /// <summary>
    /// Cap used by SanitizeForLog on server text written to logs; longer text is cut to this many
    /// characters and followed by an ellipsis.
    /// </summary>
    private const int MaxLoggedServerTextChars = 400;

    /// <summary>
    /// The two trailing dependencies default to null, so the client can be built without station
    /// naming or fingerprinting, and ingest then leaves those form parts out.
    /// </summary>
    public HttpCloudClient(
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> options,
        ILogger<HttpCloudClient> logger,
        IStationNameProvider? stationNameProvider = null,
        IFingerprintSource? fingerprintSource = null)
    {
        _httpFactory = httpFactory;
        _options = options.Value;
        _stationNameProvider = stationNameProvider;
        _fingerprintSource = fingerprintSource;
        _logger = logger;
    }

    /// <summary>
    /// Posts a form to validate.php and decides activation from the status code and the JSON body.
    /// A 404 goes straight to not-found. Any other non-2xx status throws in EnsureSuccessStatusCode
    /// and lands in the catch as a transport failure. A 2xx body is checked in a fixed order:
    /// error_code, then message, then error, then a false ok. The first of these that is present
    /// produces a denial, and the key counts as activated only when none applies.
    /// </summary>
    public async Task<ActivationResult> ValidateAsync(string key, string machineFingerprint, CancellationToken ct)
    {
        var http = _httpFactory.CreateClient("CloudApi");
        var url = _options.ApiBase + "/bridge/validate.php";

        // Normalised through TenantSerial and used for both the form and the log prefix; this runs
        // before the try block, so anything it throws reaches the caller.
        var normalizedKey = new TenantSerial(key).Value;
        // Besides the key and fingerprint, the form reports this host's machine name, its OS
        // version string and the running bridge version.
        var form = new Dictionary<string, string>
        {
            ["key"]              = normalizedKey,
            ["machine_fingerprint"] = machineFingerprint,
            ["computer_name"]    = Environment.MachineName,
            ["os_version"]       = Environment.OSVersion.VersionString,
            ["bridge_version"]   = AutoUpdateService.GetCurrentVersion(),
        };

        using var content = new FormUrlEncodedContent(form);

        try
        {
            using var response = await http.PostAsync(url, content, ct);

            // validate.php answers an unknown serial with HTTP 404.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return new ActivationResult(false, null, null, Bridge48NotFoundMessage)
                {
                    Action = "contact_support",
                    UploadAllowed = false,
                };

            // Any non-success status other than 404 throws here and is reported by the outer catch
            // with IsTransportFailure set, not as a server denial.
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsStringAsync(ct);
            _logger.LogDebug("validate.php status={Status} body={Body}", (int)response.StatusCode, body);

            // Every field starts null. A missing, mistyped or unparsable value keeps that default,
            // which the decision chain below treats as absent.
            string? tenantId = null, apiBase = null;
            string? errorCode = null, serverMessage = null, legacyError = null;
            string? action = null;
            bool? uploadAllowed = null;
            bool? doorPairReady = null;
            string? buildingFingerprint = null;
            bool? machineRegistered = null;
            bool? machineActive = null;
            bool? bodyOk = null;
            if (!string.IsNullOrWhiteSpace(body))
            {
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;
                    if (root.ValueKind == JsonValueKind.Object)
                    {
                        // tenant_id may arrive as a JSON string or as a number; a number is kept
                        // as its raw text, so 42 becomes "42".
                        tenantId = TryGetString(root, "tenant_id");
                        if (tenantId is null
                            && root.TryGetProperty("tenant_id", out var tid)
                            && tid.ValueKind == JsonValueKind.Number)
                        {
                            tenantId = tid.GetRawText();
                        }

                        apiBase = TryGetString(root, "api_base");
                        errorCode = TryGetString(root, "error_code");
                        serverMessage = TryGetString(root, "message");
                        legacyError = TryGetString(root, "error");
                        action = TryGetString(root, "action");
                        // Upload and door-pair flags stay null when missing, so the success and
                        // denial paths can each apply their own default.
                        uploadAllowed = TryGetOptionalBool(root, "upload_allowed");
                        doorPairReady = TryGetOptionalBool(root, "door_pair_ready");
                        buildingFingerprint = TryGetString(root, "building_fingerprint");

                        // Registration flags are read only from a nested machine object; any other
                        // shape leaves both of them null.
                        if (root.TryGetProperty("machine", out var machineEl)
                            && machineEl.ValueKind == JsonValueKind.Object)
                        {
                            machineRegistered = TryGetOptionalBool(machineEl, "registered");
                            machineActive = TryGetOptionalBool(machineEl, "active");
                        }

                        // Server-authoritative `ok` flag, so `ok:false`
                        // responses are not misread as activated.
                        if (root.TryGetProperty("ok", out var okProp))
                        {
                            // Read only when the property exists. When ok is absent, bodyOk stays
                            // null, and the check below does not treat null as a denial.
                            bodyOk = ParseOkFlag(okProp);
                        }
                    }
                }
                catch (JsonException ex)
                {
                    // A non-JSON 2xx body leaves every parsed field null, so the chain below falls
                    // through to the success result.
                    _logger.LogDebug(ex, "validate.php returned non-JSON body on 2xx; treating as success by HTTP status");
                }
            }

            // error_code wins over everything else; its text comes from MapValidateErrorCode,
            // which still prefers a server message when one is present.
            if (!string.IsNullOrWhiteSpace(errorCode))
            {
                return FailValidate(
                    MapValidateErrorCode(errorCode, serverMessage, legacyError),
                    errorCode,
                    action,
                    uploadAllowed);
            }

            // Without an error_code, a plain message is shown as it is and still counts as a
            // denial.
            if (!string.IsNullOrWhiteSpace(serverMessage))
                return FailValidate(serverMessage, errorCode, action, uploadAllowed);

            // A legacy error string without code or message is likewise a denial that shows the
            // server's own text.
            if (!string.IsNullOrWhiteSpace(legacyError))
                return FailValidate(legacyError, errorCode, action, uploadAllowed);

            // ParseOkFlag maps anything other than JSON true or a "true" string to false, so ok:1
            // or ok:"yes" also lands here. A missing upload_allowed becomes false on this path.
            if (bodyOk == false)
                return FailValidate(Bridge48KeyNotActiveMessage, errorCode, action, uploadAllowed is null ? false : uploadAllowed.Value);

            // On success upload stays allowed unless the server said otherwise, the opposite of
            // the denial default. tenantId and apiBase may be null when the body was empty or not
            // JSON.
            return new ActivationResult(true, tenantId, apiBase, null)
            {
                UploadAllowed = uploadAllowed ?? true,
                Action = action,
                DoorPairReady = doorPairReady,
                BuildingFingerprint = buildingFingerprint,
                MachineRegistered = machineRegistered,
                MachineActive = machineActive,
            };
        }
        catch (Exception ex)
        {
            // Cancellation also ends up in this catch and is reported as a transport failure. Only
            // the first eight characters of the normalised key are logged, or the whole key when
            // it is shorter.
            _logger.LogError(ex, "Activation validate failed for key={KeyPrefix}...",
                normalizedKey[..Math.Min(8, normalizedKey.Length)]);
            return new ActivationResult(false, null, null, ex.Message)
            {
                IsTransportFailure = true,
            };
        }
    }

    /// <summary>
    /// Builds the denial result shared by the validate paths. An explicit server action wins over
    /// the one inferred from the error code, and a missing upload_allowed becomes false.
    /// </summary>
    private static ActivationResult FailValidate(
        string userMessage,
        string? errorCode,
        string? action,
        bool? uploadAllowed)
    {
        var resolvedAction = action ?? InferValidateAction(errorCode);
        return new ActivationResult(false, null, null, userMessage)
        {
            ErrorCode = errorCode,
            Action = resolvedAction,
            UploadAllowed = uploadAllowed is null ? false : uploadAllowed.Value,
        };
    }

    /// <summary>
    /// Maps known codes to the next step the user should be offered; an unknown or null code gives
    /// null, so no action is suggested.
    /// </summary>
    internal static string? InferValidateAction(string? errorCode) => errorCode switch
    {
        "machine_not_registered" or "qr_not_used" => "scan_activation_qr",
        // machine_deactivated and all_machines_deactivated mean "contact
        // support" — never "scan QR" or "contact admin" — so the bridge does
        // not invite the user to retry registration. qr_expired sends the
        // user back through the portal, not QR registration.
        "machine_deactivated" or "all_machines_deactivated" or "qr_expired" or "bound_to_other_building" => "contact_support",
        _ => null,
    };

    /// <summary>
    /// Reads the <c>"ok"</c> property so a 2xx response with
    /// <c>ok:false</c> (e.g. <c>machine_not_registered</c>) is not
    /// silently accepted as activated.
    /// </summary>
    private static bool ParseOkFlag(JsonElement okProp) => okProp.ValueKind switch
    {
        JsonValueKind.True   => true,
        JsonValueKind.False  => false,
        JsonValueKind.String => bool.TryParse(okProp.GetString(), out var b) && b,
        _                    => false,
    };

    /// <summary>
    /// Pick the user-visible message for a denial. Server <c>message</c>
    /// always wins. Known error codes map to local messages; any other code
    /// surfaces the legacy <c>error</c> text, or the code itself when that
    /// is blank.
    /// </summary>
    internal static string MapValidateErrorCode(string? errorCode, string? serverMessage, string? legacyError)
    {
        // The server message returns before the code is looked at, so a known code's local text
        // appears only when message is blank.
        if (!string.IsNullOrWhiteSpace(serverMessage)) return serverMessage!;

        // Unknown codes fall back to the legacy error text. For example, code "quota" with error
        // "over limit" gives "over limit", and with no error it gives "quota" itself.
        return errorCode switch
        {
            "qr_expired"               => "Activation QR code has expired. Request a new one from the portal.",
            "qr_not_used"              => "Activation QR code has not been used yet. Scan it from the portal to begin activation.",
            "bound_to_other_building"  => "This serial key is already bound to a different machine. Contact support to release it.",
            "machine_not_registered"   => "This computer is not registered for this venue. Scan the activation QR code to register it.",
            "machine_deactivated"      => "This machine has been deactivated. Contact support.",
            "all_machines_deactivated" => "All machines for this license have been deactivated. Contact support.",
            _                          => string.IsNullOrWhiteSpace(legacyError) ? errorCode! : legacyError!,
        };
    }

    /// <summary>
    /// Returns null unless the property exists and is a JSON string; numbers and booleans are not
    /// converted to text.
    /// </summary>
    private static string? TryGetString(JsonElement root, string name)
        => root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;

    /// <summary>
    /// Three-state read. An absent or unrecognised value gives null, and JSON booleans map
    /// directly. Strings such as "true" or "False" are parsed without regard to case, while any
    /// other string gives null.
    /// </summary>
    private static bool? TryGetOptionalBool(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el))
            return null;
        return el.ValueKind switch
        {
            JsonValueKind.True  => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(el.GetString(), out var b) ? b : null,
            _ => null,
        };
    }

    /// <summary>
    /// Uploads one session to ingest.php as multipart form data. The shape chosen by
    /// ResolveUploadShape decides how metadata is sent, whether force_unknown and key are added,
    /// and whether the back image goes along. A 403 and other non-success statuses are parsed from
    /// the body. A 2xx body is checked for a false ok and read for badge_job_id, the profile fields
    /// and a cross-bridge alert.
    /// </summary>
    public async Task<IngestResult> IngestSessionAsync(SessionUploadPayload payload, CancellationToken ct)
    {
        var http = _httpFactory.CreateClient("CloudApi");
        var url = _options.ApiBase + "/bridge/ingest.php";
        // The configured serial, in normalised form, identifies the tenant both as the serial form
        // part and in the X-Bridge-Key header.
        var tenantId = _options.NormalizedSerial;

        var shape = ResolveUploadShape(payload);
        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(tenantId.Value), "serial");
        // Request the enriched JSON body that carries badge_job_id.
        content.Add(new StringContent("1"), "debug");

        // Station name is optional; a null provider or a blank name leaves the computer_name part
        // out.
        var stationName = _stationNameProvider?.ResolvedName;
        if (!string.IsNullOrWhiteSpace(stationName))
        {
            content.Add(new StringContent(stationName), "computer_name");
        }

        // The fingerprint is recomputed from the source on every upload; a null result leaves the
        // part out.
        var fingerprintValue = ResolveIngestFingerprint();
        if (!string.IsNullOrWhiteSpace(fingerprintValue))
        {
            content.Add(new StringContent(fingerprintValue), "machine_fingerprint");
        }

        // NormalScan sends metadata as a meta.json file part. Both unknown shapes send it as a
        // plain meta_json field with force_unknown=1, and UnknownSingle also repeats the serial as
        // key.
        if (shape == UploadShape.NormalScan)
        {
            AddMetaFile(content, payload.MetaJson);
        }
        else if (shape == UploadShape.QualityGateUnknown)
        {
            content.Add(new StringContent(payload.MetaJson), "meta_json");
            content.Add(new StringContent("1"), "force_unknown");
        }
        else if (shape == UploadShape.UnknownSingle)
        {
            content.Add(new StringContent(tenantId.Value), "key");
            content.Add(new StringContent("1"), "force_unknown");
            content.Add(new StringContent(payload.MetaJson), "meta_json");
        }

        // Null or empty images are skipped, so a missing webcam frame produces no part rather than
        // an empty file.
        AddImagePartIfPresent(content, payload.Profile, "profile", "profile.jpg", "image/jpeg");
        AddImagePartIfPresent(content, payload.Webcam, "webcam", "webcam.jpg", "image/jpeg");
        // The back image is sent only for UnknownSingle, which Auto mode chooses only when a
        // non-empty back image exists.
        if (shape == UploadShape.UnknownSingle)
        {
            AddImagePartIfPresent(content, payload.Back, "back", "back.jpg", "image/jpeg");
        }

        // Extra parts use their name as both the field name and the filename and are typed as
        // octet-stream; zero-length entries are dropped.
        if (payload.ImageParts is { Count: > 0 })
        {
            foreach (var (partName, bytes) in payload.ImageParts)
            {
                if (bytes.Length == 0)
                    continue;
                var part = new ByteArrayContent(bytes);
                part.Headers.ContentType =
                    new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                content.Add(part, partName, partName);
            }
        }

        // Building an explicit request message lets the X-Bridge-Key header be set for this call
        // only, in addition to the serial form part.
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        request.Headers.TryAddWithoutValidation("X-Bridge-Key", tenantId.Value);

        try
        {
            using var response = await http.SendAsync(request, ct);
            // The body is read for every status before branching, because both the failure and the
            // success paths parse it.
            var body = await response.Content.ReadAsStringAsync(ct);
            var status = (int)response.StatusCode;

            // A 403 is handled before the general failure branch, so it is always logged at
            // warning level with its error code and upload_allowed, whatever the body holds.
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                var accessDenied = ParseIngestFailureBody(body, payload.SessionId, status);
                _logger.LogWarning(
                    "ingest.php returned 403 for session {SessionId}: error_code={ErrorCode} upload_allowed={UploadAllowed}",
                    payload.SessionId,
                    accessDenied.ErrorCode ?? "<none>",
                    accessDenied.UploadAllowed);
                return accessDenied;
            }

            if (!response.IsSuccessStatusCode)
            {
                var failure = ParseIngestFailureBody(body, payload.SessionId, status);
                if (failure.IsUploadGatingFailure)
                {
                    // Recognised structured failures already carry the
                    // server's actionable text, so they are returned as they
                    // are without the error log below.
                    return failure;
                }

                // Other failures are logged with a redacted, length-capped reason and a payload
                // summary made of sizes and counts only, without metadata text or image bytes.
                _logger.LogError(
                    "Session ingest failed for {SessionId}: HTTP {Status} reason={Reason} payload={Payload}",
                    payload.SessionId,
                    status,
                    DescribeFailureReason(failure, status),
                    DescribeIngestPayload(payload, shape));
                return failure;
            }

            // On 2xx, surface badge_job_id and the other typed signals. An
            // empty body is success; a non-JSON 2xx body is treated as a
            // failure so the caller escalates rather than silently
            // succeeding.
            if (string.IsNullOrWhiteSpace(body))
                return new IngestResult(Success: true, ErrorMessage: null);

            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                string? signalError = null;
                string? signalErrorCode = null;
                string? signalAction = null;
                bool? signalUploadAllowed = null;
                string? badgeJobId = null;
                CrossBridgeAlert? alert = null;
                // Top-level profile_id; null when the server does not send one.
                long? profileId = null;
                bool? profileVerified = null;
                // Set only when the 2xx body holds a JSON false for ok, and it sends the result
                // down the failure branch below. A string "false" or any other value leaves it
                // unset.
                bool bodyOk = false;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    if (root.TryGetProperty("ok", out var okProp)
                        && okProp.ValueKind == JsonValueKind.False)
                    {
                        bodyOk = true;
                    }

                    // These signal fields are read from every object body, but they are returned
                    // only on the ok:false path; the success result does not carry them.
                    signalError = TryGetString(root, "error");
                    signalErrorCode = TryGetString(root, "error_code");
                    signalAction = TryGetString(root, "action");
                    signalUploadAllowed = TryGetOptionalBool(root, "upload_allowed");

                    // badge_job_id may be a string or a number; a number keeps its raw text, and
                    // any other kind gives null.
                    if (root.TryGetProperty("badge_job_id", out var bjProp))
                    {
                        badgeJobId = bjProp.ValueKind switch
                        {
                            JsonValueKind.String => bjProp.GetString(),
                            JsonValueKind.Number => bjProp.GetRawText(),
                            _ => null,
                        };
                    }

                    profileId = TryParseProfileId(root);
                    profileVerified = HttpProfileListClient.ParseOptionalBool(root, "profile_verified");
                    alert = TryParseCrossBridgeAlert(root, payload.SessionId);
                }

                // The error message falls back from error, to message, to a fixed text.
                if (bodyOk)
                {
                    return new IngestResult(
                        Success: false,
                        ErrorMessage: signalError ?? TryGetString(root, "message") ?? "Server returned ok=false")
                    {
                        ErrorCode = signalErrorCode,
                        Action = signalAction,
                        UploadAllowed = signalUploadAllowed,
                    };
                }

                // badge_job_id is only logged here for information; it is also returned on the
                // success result.
                if (!string.IsNullOrEmpty(badgeJobId))
                {
                    _logger.LogInformation(
                        "ingest.php returned badge_job_id={JobId} for session {SessionId}; silent-print wiring is deferred",
                        badgeJobId, payload.SessionId);
                }

                return new IngestResult(Success: true, ErrorMessage: null)
                {
                    BadgeJobId = badgeJobId,
                    CrossBridgeAlert = alert,
                    ProfileId = profileId,
                    ProfileVerified = profileVerified,
                };
            }
            catch (JsonException ex)
            {
                // A 2xx body that is not valid JSON is reported as a failure here, while
                // ValidateAsync treats the same case as success.
                _logger.LogWarning(
                    ex,
                    "ingest.php returned non-JSON body on 2xx for session {SessionId}; treating as failure per Bridge48 contract",
                    payload.SessionId);
                return new IngestResult(Success: false, ErrorMessage: "Server returned non-JSON response body");
            }
        }
        catch (Exception ex)
        {
            // Transport errors, cancellation and anything thrown while sending or reading arrive
            // here as a plain failure carrying the exception message.
            _logger.LogError(ex, "Session ingest failed for {SessionId}", payload.SessionId);
            return new IngestResult(Success: false, ErrorMessage: ex.Message);
        }
    }

    /// <summary>
    /// Compute the machine fingerprint from the configured
    /// <see cref="IFingerprintSource"/>, returning <c>null</c> when no source
    /// is configured or the source throws — in which case the caller omits
    /// the part.
    /// </summary>
    private string? ResolveIngestFingerprint()
    {
        if (_fingerprintSource is null)
            return null;

        try
        {
            // Each component falls back to an empty string, so a missing value still yields a
            // descriptor; with no MAC, for example, it ends in "mac=" before hashing.
            var os = _fingerprintSource.GetOsDescriptor() ?? string.Empty;
            var guid = _fingerprintSource.GetMachineGuid() ?? string.Empty;
            var mac = _fingerprintSource.GetFirstPhysicalMac() ?? string.Empty;

            var fp  = $"os={os};guid={guid};mac={mac}";
            var normalized = MachineFingerprint.FromSha256Utf8(fp);
            return normalized.Value;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not compute machine_fingerprint for ingest");
            return null;
        }
    }

    /// <summary>
    /// Turns a non-success body into a failed IngestResult. A blank, non-object or non-JSON body
    /// gives just "HTTP &lt;status&gt;", for example "HTTP 500". An object supplies the message
    /// (falling back to error, then to the status text), plus action and upload_allowed.
    /// </summary>
    private IngestResult ParseIngestFailureBody(string json, string sessionId, int status)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new IngestResult(Success: false, ErrorMessage: $"HTTP {status}");
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new IngestResult(Success: false, ErrorMessage: $"HTTP {status}");
            }

            var serverMessage = TryGetString(root, "message");
            var legacyError = TryGetString(root, "error");
            // A legacy error doubles as the code when error_code is absent, so {"error":"x"} gives
            // both code "x" and message "x".
            var errorCode = TryGetString(root, "error_code") ?? legacyError;
            var action = TryGetString(root, "action");
            var uploadAllowed = TryGetOptionalBool(root, "upload_allowed");

            return new IngestResult(
                Success: false,
                ErrorMessage: serverMessage ?? legacyError ?? $"HTTP {status}")
            {
                ErrorCode = errorCode,
                Action = action,
                UploadAllowed = uploadAllowed,
            };
        }
        catch (JsonException ex)
        {
            // The raw body is redacted and capped before it is logged.
            _logger.LogWarning(
                ex,
                "ingest.php non-JSON failure body for session {SessionId} status={Status} snippet={Snippet}",
                sessionId,
                status,
                SanitizeForLog(json));
            return new IngestResult(Success: false, ErrorMessage: $"HTTP {status}");
        }
    }

    /// <summary>
    /// Log text for a failure: the sanitised error message, or "HTTP &lt;status&gt;" when the
    /// message is blank.
    /// </summary>
    internal static string DescribeFailureReason(IngestResult result, int status)
    {
        if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
        {
            return SanitizeForLog(result.ErrorMessage!);
        }

        return $"HTTP {status}";
    }

    /// <summary>
    /// One-line payload summary for logs that records shape, flags, sizes and a part count, never
    /// any content.
    /// </summary>
    internal static string DescribeIngestPayload(SessionUploadPayload payload, UploadShape shape)
    {
        return $"shape={shape} force_unknown={payload.ForceUnknown} meta={payload.MetaJson.Length}B "
            + $"profile={DescribePart(payload.Profile)} webcam={DescribePart(payload.Webcam)} "
            + $"back={DescribePart(payload.Back)} extra_parts={payload.ImageParts?.Count ?? 0}";
    }

    private static string DescribePart(byte[]? bytes)
    {
        if (bytes is null || bytes.Length <= 0)
        {
            return "none";
        }

        return $"{bytes.Length}B";
    }

    /// <summary>
    /// Redacts through PiiRedactor and turns CR and LF into spaces so the text stays on one log
    /// line, then caps the length. A 500-character result, for example, becomes its first 400
    /// characters followed by "…".
    /// </summary>
    private static string SanitizeForLog(string value)
    {
        var redacted = PiiRedactor.Redact(value).Replace('\r', ' ').Replace('\n', ' ');
        if (redacted.Length <= MaxLoggedServerTextChars)
        {
            return redacted;
        }

        return redacted.Substring(0, MaxLoggedServerTextChars) + "…";
    }

    /// <summary>
    /// Pulls the top-level <c>profile_id</c> field out of an ingest
    /// response. Accepts both numeric and string-encoded values; returns
    /// null when the field is missing, non-numeric or too large to fit a
    /// signed 64-bit int.
    /// </summary>
    private static long? TryParseProfileId(JsonElement root)
    {
        if (!root.TryGetProperty("profile_id", out var pid))
            return null;

        switch (pid.ValueKind)
        {
            // A number with a fraction or outside the Int64 range fails TryGetInt64 and falls
            // through to null.
            case JsonValueKind.Number when pid.TryGetInt64(out var n):
                return n;
            // Strings are parsed with the invariant culture in integer style, so "123" and " -5 "
            // succeed while "1,000" gives null.
            case JsonValueKind.String when long.TryParse(pid.GetString(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n):
                return n;
        }

        return null;
    }

    /// <summary>
    /// Pulls the top-level <c>cross_bridge_alert</c> object out of a 2xx
    /// ingest body. Returns null when the field is absent or unparseable so
    /// the surrounding success path stays untouched; any exception is
    /// swallowed and logged at debug so a schema drift cannot fail an
    /// otherwise-good scan.
    /// </summary>
    private CrossBridgeAlert? TryParseCrossBridgeAlert(JsonElement root, string sessionId)
    {
        if (!root.TryGetProperty("cross_bridge_alert", out var alertEl))
            return null;
        if (alertEl.ValueKind != JsonValueKind.Object)
            return null;

        try
        {
            // A missing or unparseable profile_id or minutes_ago defaults to 0 rather than failing
            // the whole alert.
            long profileId = 0;
            if (alertEl.TryGetProperty("profile_id", out var pidProp))
            {
                profileId = pidProp.ValueKind switch
                {
                    JsonValueKind.Number when pidProp.TryGetInt64(out var n) => n,
                    JsonValueKind.String when long.TryParse(pidProp.GetString(), out var n) => n,
                    _ => 0L,
                };
            }

            // The serial and station name are kept only when they are JSON strings; any other kind
            // leaves them null.
            string? otherSerial = null;
            if (alertEl.TryGetProperty("other_serial", out var osProp)
                && osProp.ValueKind == JsonValueKind.String)
            {
                otherSerial = osProp.GetString();
            }

            string? otherStationName = null;
            if (alertEl.TryGetProperty("other_station_name", out var snProp)
                && snProp.ValueKind == JsonValueKind.String)
            {
                otherStationName = snProp.GetString();
            }

            int minutesAgo = 0;
            if (alertEl.TryGetProperty("minutes_ago", out var maProp))
            {
                minutesAgo = maProp.ValueKind switch
                {
                    JsonValueKind.Number when maProp.TryGetInt32(out var n) => n,
                    JsonValueKind.String when int.TryParse(maProp.GetString(), out var n) => n,
                    _ => 0,
                };
            }

            return new CrossBridgeAlert((int)profileId, otherSerial, otherStationName, minutesAgo);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "ingest.php cross_bridge_alert parse threw for {SessionId}", sessionId);
            return null;
        }
    }

    /// <summary>
    /// An explicit shape on the payload wins. In Auto mode, ForceUnknown unset gives NormalScan.
    /// ForceUnknown without a non-empty back image gives QualityGateUnknown, and ForceUnknown with
    /// a back image gives UnknownSingle.
    /// </summary>
    private static UploadShape ResolveUploadShape(SessionUploadPayload payload)
    {
        if (payload.Shape != UploadShape.Auto)
            return payload.Shape;

        if (!payload.ForceUnknown)
            return UploadShape.NormalScan;

        if (payload.Back is not { Length: > 0 })
            return UploadShape.QualityGateUnknown;

        return UploadShape.UnknownSingle;
    }

    /// <summary>
    /// Metadata goes as a UTF-8 file part named meta, with filename meta.json and an
    /// application/json content type.
    /// </summary>
    private static void AddMetaFile(MultipartFormDataContent content, string metaJson)
    {
        var bytes = Encoding.UTF8.GetBytes(metaJson);
        var part = new ByteArrayContent(bytes);
        part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        content.Add(part, "meta", "meta.json");
    }

    /// <summary>
    /// Skips null and empty arrays, so callers can pass optional images without checking them
    /// first.
    /// </summary>
    private static void AddImagePartIfPresent(
        MultipartFormDataContent content,
        byte[]? bytes,
        string partName,
        string filename,
        string mediaType)
    {
        if (bytes is null || bytes.Length == 0)
            return;

        var part = new ByteArrayContent(bytes);
        part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mediaType);
        content.Add(part, partName, filename);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Probes <c>check_activation.php</c>. On transport failure (timeout,
    /// connection refused) returns a result with <c>Success=false</c> and
    /// <c>IsTransportFailure=true</c>.
    /// <para>
    /// Building fingerprint resolution order: explicit parameter →
    /// <see cref="CloudClientOptions.BuildingFingerprint"/>.
    /// </para>
    /// </remarks>
    public async Task<CheckActivationResult> CheckActivationAsync(
        string serial,
        string machineFingerprint,
        string buildingFingerprint,
        CancellationToken ct)
    {
        // The normalised serial is used both in the query string and in the X-Bridge-Key header.
        var normalizedSerial = new TenantSerial(serial).Value;

        // A blank fingerprint is refused locally without sending a request, and it is not flagged
        // as a transport failure.
        if (string.IsNullOrWhiteSpace(machineFingerprint))
        {
            return new CheckActivationResult(
                Success: false,
                FullyActivated: false,
                DoorPairReady: false,
                MachineRegistered: false,
                HasFingerprint: false,
                BuildingFingerprint: null,
                ErrorMessage: "machine fingerprint required",
                IsTransportFailure: false);
        }

        var http = _httpFactory.CreateClient("CloudApi");
        // Serial and fingerprint are URL-escaped into the query and are also repeated as headers
        // below.
        var url = $"{_options.ApiBase}/bridge/check_activation.php"
            + $"?serial={Uri.EscapeDataString(normalizedSerial)}"
            + $"&machine_fingerprint={Uri.EscapeDataString(machineFingerprint)}";

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.TryAddWithoutValidation("X-Bridge-Key", normalizedSerial);
        request.Headers.TryAddWithoutValidation("X-Bridge-Machine-Fingerprint", machineFingerprint);

        var effectiveBuildingFingerprint = !string.IsNullOrWhiteSpace(buildingFingerprint)
            ? buildingFingerprint
            : _options.BuildingFingerprint;
        if (!string.IsNullOrWhiteSpace(effectiveBuildingFingerprint))
            request.Headers.TryAddWithoutValidation("X-Bridge-Fingerprint", effectiveBuildingFingerprint);

        try
        {
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // A non-success status is a server answer, not a transport failure. The text prefers
            // the body's message, error or error_code, and otherwise uses "HTTP <status>".
            if (!response.IsSuccessStatusCode)
            {
                var serverMsg = TryExtractMessage(body) ?? $"HTTP {(int)response.StatusCode}";
                _logger.LogWarning("check_activation.php failed {Error}", serverMsg);
                return new CheckActivationResult(
                    Success: false,
                    FullyActivated: false,
                    DoorPairReady: false,
                    MachineRegistered: false,
                    HasFingerprint: false,
                    BuildingFingerprint: null,
                    ErrorMessage: serverMsg,
                    IsTransportFailure: false);
            }

            return ParseCheckActivation(body);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "check_activation.php request failed");
            return new CheckActivationResult(
                Success: false,
                FullyActivated: false,
                DoorPairReady: false,
                MachineRegistered: false,
                HasFingerprint: false,
                BuildingFingerprint: null,
                ErrorMessage: ex.Message,
                IsTransportFailure: true);
        }
    }

    /// <summary>
    /// Any JSON object counts as Success, even one that carries an error text. Each flag defaults
    /// to false when missing or unreadable, and ErrorMessage holds message or else error when
    /// present. A blank, non-object or invalid body gives Success false with a fixed message.
    /// </summary>
    internal static CheckActivationResult ParseCheckActivation(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new CheckActivationResult(
                Success: false,
                FullyActivated: false,
                DoorPairReady: false,
                MachineRegistered: false,
                HasFingerprint: false,
                BuildingFingerprint: null,
                ErrorMessage: "empty check_activation response",
                IsTransportFailure: false);
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new CheckActivationResult(
                    Success: false,
                    FullyActivated: false,
                    DoorPairReady: false,
                    MachineRegistered: false,
                    HasFingerprint: false,
                    BuildingFingerprint: null,
                    ErrorMessage: "invalid check_activation response",
                    IsTransportFailure: false);
            }

            var fullyActivated = TryGetOptionalBool(root, "fully_activated") ?? false;
            var doorPairReady = TryGetOptionalBool(root, "door_pair_ready") ?? false;
            var machineRegistered = TryGetOptionalBool(root, "machine_registered") ?? false;
            var hasFingerprint = TryGetOptionalBool(root, "has_fingerprint") ?? false;
            var buildingFingerprint = TryGetString(root, "building_fingerprint");
            var message = TryGetString(root, "message") ?? TryGetString(root, "error");

            return new CheckActivationResult(
                Success: true,
                FullyActivated: fullyActivated,
                DoorPairReady: doorPairReady,
                MachineRegistered: machineRegistered,
                HasFingerprint: hasFingerprint,
                BuildingFingerprint: buildingFingerprint,
                ErrorMessage: message,
                IsTransportFailure: false);
        }
        catch (JsonException)
        {
            return new CheckActivationResult(
                Success: false,
                FullyActivated: false,
                DoorPairReady: false,
                MachineRegistered: false,
                HasFingerprint: false,
                BuildingFingerprint: null,
                ErrorMessage: "invalid check_activation response",
                IsTransportFailure: false);
        }
    }

    /// <summary>
    /// Returns the first string found among message, error and error_code in a JSON object, or null
    /// for a blank, non-object or invalid body.
    /// </summary>
    private static string? TryExtractMessage(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            return TryGetString(root, "message") ?? TryGetString(root, "error") ?? TryGetString(root, "error_code");
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Asks cloud_auto_login.php for a login URL. Success needs all three of a 2xx status, a truthy
    /// ok and a non-empty login_url. Otherwise the reason prefers message, then error, then a
    /// generic text that includes the status code.
    /// </summary>
    public async Task<AutoLoginResult> GetAutoLoginUrlAsync(string? redirect, CancellationToken ct)
    {
        var http = _httpFactory.CreateClient("CloudApi");
        var serial = _options.NormalizedSerial;

        var url = _options.ApiBase
            + "/bridge/cloud_auto_login.php?key=" + Uri.EscapeDataString(serial.Value);
        if (!string.IsNullOrEmpty(redirect))
        {
            // redirect is URL-escaped, and a null or empty value leaves the parameter out.
            url += "&redirect=" + Uri.EscapeDataString(redirect);
        }

        // A blank configured fingerprint becomes null, so it goes neither into the query nor into
        // a header.
        var machineFingerprint = !string.IsNullOrWhiteSpace(_options.MachineFingerprint)
            ? _options.MachineFingerprint
            : null;

        if (!string.IsNullOrWhiteSpace(machineFingerprint))
        {
            url += "&machine_fingerprint=" + Uri.EscapeDataString(machineFingerprint!);
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        try
        {
            // The key goes in both the header and the query string.
            request.Headers.TryAddWithoutValidation("X-Bridge-Key", serial.Value);
            // Building and machine fingerprints are sent as headers only when they are non-blank.
            if (!string.IsNullOrWhiteSpace(_options.BuildingFingerprint))
                request.Headers.TryAddWithoutValidation("X-Bridge-Fingerprint", _options.BuildingFingerprint);

            if (!string.IsNullOrWhiteSpace(machineFingerprint))
                request.Headers.TryAddWithoutValidation("X-Bridge-Machine-Fingerprint", machineFingerprint);

            using var response = await http.SendAsync(request, ct);
            var body = await response.Content.ReadAsStringAsync(ct);

            // Responses are wrapped in {"ok": bool, "login_url": ..., "message": ..., "error": ...}.
            bool bodyOk = false;
            string? loginUrl = null;
            string? serverMessage = null;
            string? errorCode = null;
            if (!string.IsNullOrWhiteSpace(body))
            {
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    // Only an object root is read; an array or scalar body leaves ok false and the
                    // URL null. A number counts as ok when it fits an int and is non-zero, such as
                    // 1 or -1, while 0, 1.5 or a value beyond int range count as false.
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        // Accept any non-zero number as success as well as
                        // a JSON true.
                        bodyOk = doc.RootElement.TryGetProperty("ok", out var okProp) && okProp.ValueKind switch
                        {
                            JsonValueKind.True => true,
                            JsonValueKind.False => false,
                            JsonValueKind.Number => okProp.TryGetInt32(out var n) && n != 0,
                            _ => false,
                        };
                        loginUrl = doc.RootElement.TryGetProperty("login_url", out var urlProp) ? urlProp.GetString() : null;
                        serverMessage = doc.RootElement.TryGetProperty("message", out var msgProp) ? msgProp.GetString() : null;
                        errorCode = doc.RootElement.TryGetProperty("error", out var errProp) ? errProp.GetString() : null;
                    }
                }
                catch (JsonException ex)
                {
                    // Fall through to the friendly-error fallback below; just log
                    // the unparseable body so a genuine contract drift is visible.
                    _logger.LogWarning(ex, "cloud_auto_login.php returned a non-JSON body (status={Status})", (int)response.StatusCode);
                }
            }

            if (response.IsSuccessStatusCode && bodyOk && !string.IsNullOrEmpty(loginUrl))
            {
                return new AutoLoginResult(Success: true, LoginUrl: loginUrl, ErrorMessage: null);
            }

            // Surface the server's own message first — falls back through the structured
            // error code, then a generic message.
            var reason = !string.IsNullOrWhiteSpace(serverMessage) ? serverMessage
                : !string.IsNullOrWhiteSpace(errorCode) ? errorCode
                : $"Cloud did not return a login URL (HTTP {(int)response.StatusCode}).";

            _logger.LogWarning(
                "Auto-login unavailable (status={Status}, ok={Ok}, hasUrl={HasUrl}): {Reason}",
                (int)response.StatusCode, bodyOk, !string.IsNullOrEmpty(loginUrl), reason);

            return new AutoLoginResult(Success: false, LoginUrl: null, ErrorMessage: reason);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Auto-login URL retrieval failed");
            return new AutoLoginResult(Success: false, LoginUrl: null, ErrorMessage: ex.Message);
        }
    }

    /// <summary>
    /// Posts a batch as JSON to telemetry.php, and an empty batch returns success without any
    /// request. A non-success status throws and is caught as a failure. Otherwise the body must
    /// have a true ok, and a false or missing ok reports the server's error or a fixed text.
    /// </summary>
    public async Task<TelemetryResult> UploadTelemetryAsync(TelemetryBatch batch, CancellationToken ct)
    {
        if (batch.Entries.Count == 0)
            return new TelemetryResult(true, null);

        var http = _httpFactory.CreateClient("CloudApi");
        var url = _options.ApiBase + "/bridge/telemetry.php";

        // Serialised with the snake_case telemetry options, so key and data keep their names and
        // entry properties are written in snake_case unless they name themselves explicitly.
        var body = JsonSerializer.Serialize(new
        {
            key  = _options.Serial,
            data = batch.Entries
        }, TelemetryJsonOpts);

        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        request.Headers.Add("X-Bridge-Key", _options.BridgeKey);

        try
        {
            using var response = await http.SendAsync(request, ct);
            response.EnsureSuccessStatusCode();

            var resultJson = await response.Content.ReadAsStringAsync(ct);
            // A non-JSON body, or an ok value that is not a boolean, throws here or in GetBoolean
            // and is reported by the catch as a failure.
            var resultDoc = JsonDocument.Parse(resultJson).RootElement;

            var ok = resultDoc.TryGetProperty("ok", out var okProp) && okProp.GetBoolean();
            var error = resultDoc.TryGetProperty("error", out var errProp) ? errProp.GetString() : null;

            if (!ok)
                return new TelemetryResult(false, error ?? "Server returned ok=false");

            return new TelemetryResult(true, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Telemetry upload failed for {Count} entries", batch.Entries.Count);
            return new TelemetryResult(false, ex.Message);
        }
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Compact snake_case output, used only for telemetry request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions TelemetryJsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = false,
    };
}
