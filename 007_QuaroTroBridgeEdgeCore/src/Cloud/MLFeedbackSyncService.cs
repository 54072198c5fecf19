/*
 * Exchanges fraud-feedback material between the device and the cloud API over two HTTP POSTs, each
 * using the "CloudApi" named client, the configured API base and the normalized serial as both a
 * form field and the X-Bridge-Key header. An upload turns a FraudFeedbackBatch into a multipart
 * form with one part per non-blank category, then reads the optional "accepted" counts from the
 * reply only for logging. A download sends the serial and a UTC since-timestamp as a URL-encoded
 * form and splits the JSON object reply into raw array or object text per category. HTTP errors
 * and exceptions raised while sending or reading the response are logged and returned as failed
 * results.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

public sealed class MLFeedbackSyncService
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudClientOptions _options;
    private readonly ILogger<MLFeedbackSyncService> _logger;

    public MLFeedbackSyncService(IHttpClientFactory httpFactory, IOptions<CloudClientOptions> options, ILogger<MLFeedbackSyncService> logger)
    {
        _httpFactory = httpFactory;
        _options = options.Value;
        _logger = logger;
    }

    public async Task<FeedbackUploadResult> UploadFeedbackAsync(FraudFeedbackBatch batch, CancellationToken ct)
    {
        var client = _httpFactory.CreateClient("CloudApi");
        var url = _options.ApiBase + "/bridge/fraud_feedback_upload.php";

        // The serial is read once and reused for the form field and the header, so the two always
        // carry the same value.
        var serial = _options.NormalizedSerial.Value;
        using var content = new MultipartFormDataContent
        {
            { new StringContent(serial), "serial" }
        };

        // Each per-category JSON payload is its own multipart part.
        // AddJsonPartIfNotEmpty skips a part when the bridge produced no
        // rows for that category, so the cloud handler defaults to an
        // empty list rather than receiving an empty string.
        AddJsonPartIfNotEmpty(content, "scoring_feedback", batch.ScoringFeedbackJson);
        AddJsonPartIfNotEmpty(content, "tamper_feedback", batch.TamperFeedbackJson);
        AddJsonPartIfNotEmpty(content, "layout_samples", batch.LayoutSamplesJson);
        AddJsonPartIfNotEmpty(content, "uv_telemetry", batch.UvTelemetryJson);
        AddJsonPartIfNotEmpty(content, "uv_profiles", batch.UvProfilesJson);
        AddJsonPartIfNotEmpty(content, "ir_telemetry", batch.IrTelemetryJson);
        AddJsonPartIfNotEmpty(content, "ocr_quality", batch.OcrQualityJson);
        AddJsonPartIfNotEmpty(content, "scoring_candidates", batch.ScoringCandidatesJson);
        AddJsonPartIfNotEmpty(content, "portrait_outcome", batch.PortraitOutcomeJson);

        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        request.Headers.TryAddWithoutValidation("X-Bridge-Key", serial);

        try
        {
            using var response = await client.SendAsync(request, ct);
            // On a non-success status the body is not read, so the returned message is only "HTTP"
            // plus the numeric code, for example "HTTP 500".
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Fraud feedback upload HTTP {Status}", (int)response.StatusCode);
                return new FeedbackUploadResult(false, $"HTTP {(int)response.StatusCode}");
            }
            var resultJson = await response.Content.ReadAsStringAsync(ct);
            // The counts feed the log line only; a 2xx reply whose body is empty or unparseable
            // still returns success, with every accepted count logged as null.
            var accepted = TryReadAcceptedCounts(resultJson);
            // The portrait outcome part is sent but has no sent flag or accepted count in this log
            // line.
            _logger.LogInformation(
                "Fraud feedback upload accepted scoring={Sc} tamper={Ta} samples={Sa} uv={Uv} uv_profiles={Up} ir={Ir} ocr={Ocr} candidates={Cand} " +
                "(sent scoring={SentSc} tamper={SentTa} layout={SentLa} uvtel={SentUvt} uvprof={SentUvp} ir={SentIr} ocr={SentOcr} candidates={SentCand})",
                accepted?.Scoring, accepted?.Tamper, accepted?.Samples, accepted?.Uv, accepted?.UvProfiles, accepted?.Ir, accepted?.Ocr, accepted?.Candidates,
                HasValue(batch.ScoringFeedbackJson),
                HasValue(batch.TamperFeedbackJson),
                HasValue(batch.LayoutSamplesJson),
                HasValue(batch.UvTelemetryJson),
                HasValue(batch.UvProfilesJson),
                HasValue(batch.IrTelemetryJson),
                HasValue(batch.OcrQualityJson),
                HasValue(batch.ScoringCandidatesJson));
            return new FeedbackUploadResult(true, null);
        }
        catch (Exception ex)
        {
            // This catch also takes the OperationCanceledException raised through ct, so a
            // cancelled upload returns a failed result carrying the cancellation message instead
            // of propagating.
            _logger.LogWarning(ex, "Fraud feedback upload failed");
            return new FeedbackUploadResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Pulls cloud-side feedback, layout samples and UV/IR profiles the edge
    /// hasn't seen yet. Failures are logged and returned as a failed result
    /// instead of being thrown.
    /// </summary>
    /// <remarks>
    /// Each per-category array is its own body key (no envelope wrapper).
    /// Read keys are <c>scoring_feedback</c>, <c>tamper_feedback</c>,
    /// <c>layout_samples</c>, <c>uv_profiles</c> and <c>ir_profiles</c>;
    /// missing keys are tolerated and surface as <c>*Json = null</c>.
    /// <c>since_utc</c> is sent in the round-trip ("O") format in UTC.
    /// </remarks>
    public async Task<FeedbackDownloadResult> DownloadFeedbackAsync(
        DateTime sinceUtc, CancellationToken ct = default)
    {
        var client = _httpFactory.CreateClient("CloudApi");
        var url    = _options.ApiBase + "/bridge/fraud_feedback_download.php";

        var serial   = _options.NormalizedSerial.Value;
        // ToUniversalTime converts a Local value, treats an Unspecified value as local time and
        // leaves a Utc value unchanged; the result has Utc kind, so the "O" string always ends in
        // "Z".
        var sinceStr = sinceUtc.ToUniversalTime().ToString("O");

        var form = new Dictionary<string, string>
        {
            ["serial"]    = serial,
            ["since_utc"] = sinceStr
        };
        using var content  = new FormUrlEncodedContent(form);
        using var request  = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        request.Headers.TryAddWithoutValidation("X-Bridge-Key", serial);

        try
        {
            using var response = await client.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Fraud feedback download HTTP {Status}", (int)response.StatusCode);
                return FeedbackDownloadResult.Failed($"HTTP {(int)response.StatusCode}");
            }

            var bodyJson = await response.Content.ReadAsStringAsync(ct);
            // A body that is not valid JSON makes Parse throw, which the catch below turns into a
            // failed result; the extracted values are copied out as strings, so they stay valid
            // after the document is disposed.
            using var doc = JsonDocument.Parse(bodyJson);
            var root = doc.RootElement;
            // A root that is an array, string or null is rejected here, before any key lookups,
            // which require an object.
            if (root.ValueKind != JsonValueKind.Object)
            {
                _logger.LogWarning("fraud_feedback_download returned non-object body");
                return FeedbackDownloadResult.Failed("Non-object response body");
            }

            // A missing key and a key holding a non-array value such as null both come back as
            // null, so callers cannot tell those two cases apart; an empty array comes back as the
            // text "[]".
            var scoring = ExtractArrayJson(root, "scoring_feedback");
            var tamper  = ExtractArrayJson(root, "tamper_feedback");
            var layout  = ExtractArrayJson(root, "layout_samples");
            var uvProf  = ExtractArrayJson(root, "uv_profiles");
            var irProf  = ExtractArrayJson(root, "ir_profiles");

            // Optional keys; absent values surface as null.
            var serverUtc   = TryString(root, "server_utc");
            // total_counts is passed on as raw object text and is not interpreted here.
            var totalCounts = ExtractObjectJson(root, "total_counts");

            var result = new FeedbackDownloadResult(
                Success:            true,
                ScoringFeedbackJson: scoring,
                TamperFeedbackJson:  tamper,
                LayoutSamplesJson:   layout,
                UvProfilesJson:      uvProf,
                ServerUtc:           serverUtc,
                TotalCounts:         totalCounts,
                ErrorMessage:        null,
                IrProfilesJson:      irProf);

            // Only presence flags are logged, at debug level, and never the row contents.
            _logger.LogDebug(
                "Downloaded fraud feedback scoring={Sc} tamper={Ta} layout={La} uv={Uv} ir={Ir} server_utc={Server}",
                HasValue(scoring), HasValue(tamper), HasValue(layout), HasValue(uvProf),
                HasValue(irProf), serverUtc ?? "(absent)");
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Fraud feedback download failed");
            return FeedbackDownloadResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Whitespace-only text is skipped just like null, and non-blank text is added as-is without
    /// checking that it is valid JSON.
    /// </summary>
    private static void AddJsonPartIfNotEmpty(
        MultipartFormDataContent content, string name, string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return;
        content.Add(new StringContent(json), name);
    }

    /// <summary>
    /// It uses the same blank test as AddJsonPartIfNotEmpty, so the "sent" flags in the upload log
    /// match exactly the parts that were added.
    /// </summary>
    private static bool HasValue(string? s) => !string.IsNullOrWhiteSpace(s);

    /// <summary>
    /// Returns the element's raw JSON text including its brackets, or null when the key is absent
    /// or holds anything other than an array.
    /// </summary>
    private static string? ExtractArrayJson(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var prop)) return null;
        return prop.ValueKind == JsonValueKind.Array ? prop.GetRawText() : null;
    }

    /// <summary>
    /// Same rule as ExtractArrayJson, but it accepts only a JSON object.
    /// </summary>
    private static string? ExtractObjectJson(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var prop)) return null;
        return prop.ValueKind == JsonValueKind.Object ? prop.GetRawText() : null;
    }

    /// <summary>
    /// Returns the unescaped string value; any other kind, including JSON null, yields null.
    /// </summary>
    private static string? TryString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var prop)) return null;
        return prop.ValueKind == JsonValueKind.String ? prop.GetString() : null;
    }

    /// <summary>
    /// Every count is nullable so that a key the cloud did not send shows as null in the log rather
    /// than as zero.
    /// </summary>
    private sealed record AcceptedCounts(
        int? Scoring,
        int? Tamper,
        int? Samples,
        int? Uv,
        int? UvProfiles,
        int? Ir,
        int? Ocr,
        int? Candidates);

    /// <summary>
    /// Returns null for an empty body, a non-object root, an absent or non-object "accepted"
    /// member, or malformed JSON, so a reply with no readable counts never fails the upload.
    /// </summary>
    private static AcceptedCounts? TryReadAcceptedCounts(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!doc.RootElement.TryGetProperty("accepted", out var accepted))
            {
                return null;
            }
            if (accepted.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            return new AcceptedCounts(
                Scoring: TryGetInt(accepted, "scoring"),
                Tamper: TryGetInt(accepted, "tamper"),
                Samples: TryGetInt(accepted, "samples"),
                Uv: TryGetInt(accepted, "uv"),
                UvProfiles: TryGetInt(accepted, "uv_profiles"),
                Ir: TryGetInt(accepted, "ir"),
                Ocr: TryGetInt(accepted, "ocr"),
                Candidates: TryGetInt(accepted, "candidates"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A number that does not fit a 32-bit integer or has a fraction, such as 3.5 or 3000000000,
    /// yields null instead of throwing, as does a numeric string like "3".
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var prop))
        {
            return null;
        }
        if (prop.ValueKind != JsonValueKind.Number)
        {
            return null;
        }
        return prop.TryGetInt32(out var value) ? value : null;
    }
}
