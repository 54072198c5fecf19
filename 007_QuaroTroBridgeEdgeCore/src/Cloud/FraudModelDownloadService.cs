/*
 * Fetches a fraud-scoring model from a cloud HTTP API and hands it to the local adaptive scorer,
 * but only when it is newer than the model already in use. SyncAsync first calls
 * IsNewerAvailableAsync, a cheap status poll that answers "download" whenever it is unsure. It
 * then posts the serial and the current model version to the download endpoint, checks the JSON
 * status field, and builds the model with ParseModel, which calls itself for per-jurisdiction
 * sub-models. Both requests send the serial as a form field and as the X-Bridge-Key header.
 * Exceptions other than cancellation from the caller's token are logged and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaroTro.Bridge.Edge.Core.Scoring;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud
{
    /// <summary>
    /// Pulls a fresh pooled fraud model from the cloud and stages it into the local
    /// <see cref="AdaptiveScorer"/>.
    /// </summary>
    public sealed class FraudModelDownloadService
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly CloudClientOptions _cloudOptions;
        private readonly IAdaptiveScorer _adaptiveScorer;
        private readonly ILogger<FraudModelDownloadService> _logger;

        public FraudModelDownloadService(
            IHttpClientFactory httpClientFactory,
            IOptions<CloudClientOptions> cloudOptions,
            IAdaptiveScorer adaptiveScorer,
            ILogger<FraudModelDownloadService> logger)
        {
            _httpClientFactory = httpClientFactory;
            // Options are read once here, so later changes to CloudClientOptions are not seen by
            // this instance.
            _cloudOptions = cloudOptions.Value;
            _adaptiveScorer = adaptiveScorer;
            _logger = logger;
        }

        public async Task SyncAsync(CancellationToken ct)
        {
            // Without a serial there is nothing to send as the form field or the key header, so
            // the sync ends silently.
            if (_cloudOptions.NormalizedSerial.IsEmpty)
            {
                return; // cannot authenticate
            }

            string serial = _cloudOptions.NormalizedSerial.ToString();
            // Trimming a trailing slash stops the appended paths from becoming "//bridge/..." when
            // ApiBase ends in "/".
            string baseUrl = _cloudOptions.ApiBase.TrimEnd('/');

            try
            {
                var client = _httpClientFactory.CreateClient("CloudApi");

                // Cheap poll first: only download the body when the cloud has
                // actually published something newer than what we have.
                if (!await IsNewerAvailableAsync(client, baseUrl, serial, ct).ConfigureAwait(false))
                {
                    return;
                }

                string url = baseUrl + "/bridge/fraud_model_download.php";
                var form = new Dictionary<string, string>
                {
                    ["serial"] = serial,
                    ["since_version"] = _adaptiveScorer.ModelVersion.ToString(System.Globalization.CultureInfo.InvariantCulture)
                };

                using var content = new FormUrlEncodedContent(form);
                using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
                request.Headers.TryAddWithoutValidation("X-Bridge-Key", serial);

                using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
                // A non-success response is logged with its numeric code and the sync ends;
                // nothing is retried here.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("fraud_model_download returned {Status}", (int)response.StatusCode);
                    return;
                }

                using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
                // A root that is not an object has no status property to read, so it is ignored
                // without logging.
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return;
                }

                JsonElement root = doc.RootElement;
                // A missing status gives null, which matches none of the known values and so
                // reaches the "unexpected status" warning below.
                string? status = root.TryGetProperty("status", out var statusProp) ? statusProp.GetString() : null;

                if (string.Equals(status, "unchanged", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(status, "empty", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogDebug("fraud_model_download status={Status}", status);
                    return;
                }

                if (!string.Equals(status, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning("fraud_model_download unexpected status={Status}", status);
                    return;
                }

                var parsed = ParseModel(root);
                if (parsed == null)
                {
                    _logger.LogWarning("fraud_model_download body missing weights");
                    return;
                }

                // The version is checked again because the poll may have said "download" only
                // after failing. A body whose version equals the local one is not applied again.
                if (parsed.Version <= _adaptiveScorer.ModelVersion)
                {
                    return;
                }

                // Reached only when status is "ok", the body parsed into a model, and its version
                // is strictly higher than the active one.
                _adaptiveScorer.ApplyModel(parsed);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "fraud_model_download failed");
            }
        }

        /// <summary>
        /// Light-weight poll against fraud_model_status.php. Returns true when the
        /// cloud reports a version strictly greater than our active model. Errors are
        /// non-fatal: a transient failure here just falls through to a download
        /// attempt, which itself handles “no model available”.
        /// </summary>
        private async Task<bool> IsNewerAvailableAsync(HttpClient client, string baseUrl, string serial, CancellationToken ct)
        {
            try
            {
                string url = baseUrl + "/bridge/fraud_model_status.php";
                var form = new Dictionary<string, string> { ["serial"] = serial };
                using var content = new FormUrlEncodedContent(form);
                using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
                request.Headers.TryAddWithoutValidation("X-Bridge-Key", serial);

                using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
                // A 404 or any other failure here returns true, which leaves the decision to the
                // download call and its own status handling.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return true; // let download decide
                }
                if (!response.IsSuccessStatusCode)
                {
                    return true; // status endpoint unhappy; let download decide
                }

                using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
                // If the root is not an object, TryGetProperty throws; the catch below turns that
                // into true, the same result as a missing or non-Int32 version.
                if (!doc.RootElement.TryGetProperty("version", out var verProp) ||
                    !verProp.TryGetInt32(out int remote))
                {
                    return true;
                }

                // For example, remote 5 with local 5 returns false and skips the download, while
                // remote 6 returns true.
                if (remote <= _adaptiveScorer.ModelVersion)
                {
                    _logger.LogDebug("fraud_model_status version={Remote} <= local={Local}; skip download", remote, _adaptiveScorer.ModelVersion);
                    return false;
                }
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "fraud_model_status poll failed; proceeding to download");
                return true;
            }
        }

        /// <summary>
        /// Returns null when the element has no Int32 "version", or when it has neither weights nor
        /// any check multipliers. The other fields fall back to empty or default values when
        /// absent.
        /// </summary>
        private static AdaptiveScorerModel? ParseModel(JsonElement root)
        {
            if (!root.TryGetProperty("version", out var vEl) || !vEl.TryGetInt32(out int version))
            {
                return null;
            }

            float[] weights = Array.Empty<float>();
            if (root.TryGetProperty("weights", out var wEl) && wEl.ValueKind == JsonValueKind.Array)
            {
                // The array is sized to the JSON length first. Entries for which TryGetSingle
                // returns false are skipped, and the array is then shrunk to the number kept, so
                // five entries with one rejected give four weights.
                weights = new float[wEl.GetArrayLength()];
                int i = 0;
                foreach (var w in wEl.EnumerateArray())
                {
                    if (w.TryGetSingle(out float f))
                    {
                        weights[i++] = f;
                    }
                }
                if (i != weights.Length)
                {
                    Array.Resize(ref weights, i);
                }
            }

            string[] order = Array.Empty<string>();
            if (root.TryGetProperty("feature_order", out var oEl) && oEl.ValueKind == JsonValueKind.Array)
            {
                // JSON null entries become empty strings, so the order array always has one slot
                // per JSON element.
                order = oEl.EnumerateArray().Select(e => e.GetString() ?? string.Empty).ToArray();
            }

            // The intercept stays 0 when the property is absent.
            float intercept = 0f;
            if (root.TryGetProperty("intercept", out var iEl))
            {
                iEl.TryGetSingle(out intercept);
            }

            // The training timestamp is kept as the raw string and is not parsed.
            string? trainedAt = root.TryGetProperty("trained_at_utc", out var tEl) ? tEl.GetString() : null;

            Dictionary<string, float>? multipliers = null;
            if (root.TryGetProperty("check_multipliers", out var mEl) && mEl.ValueKind == JsonValueKind.Object)
            {
                // Keys compare without regard to case, so a later key that differs only in case
                // overwrites the earlier value.
                multipliers = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                foreach (var prop in mEl.EnumerateObject())
                {
                    if (prop.Value.TryGetSingle(out float f))
                    {
                        multipliers[prop.Name] = f;
                    }
                }
            }

            // This check runs before by_jurisdiction is read, so a body that has only jurisdiction
            // sub-models and no global weights or multipliers yields no model at all.
            if (weights.Length == 0 && (multipliers == null || multipliers.Count == 0))
            {
                return null; // no global model and no overrides — nothing to apply
            }

            Dictionary<string, AdaptiveScorerModel>? byJurisdiction = null;
            if (root.TryGetProperty("by_jurisdiction", out var jEl) && jEl.ValueKind == JsonValueKind.Object)
            {
                byJurisdiction = new Dictionary<string, AdaptiveScorerModel>(StringComparer.OrdinalIgnoreCase);
                foreach (var prop in jEl.EnumerateObject())
                {
                    // Each jurisdiction object is parsed by the same rules and must carry its own
                    // version. Entries that return null are dropped silently, and nested
                    // by_jurisdiction objects are parsed in the same way.
                    var sub = ParseModel(prop.Value);
                    if (sub != null)
                    {
                        byJurisdiction[prop.Name] = sub;
                    }
                }
            }

            // Source is fixed to "cloud" to tag the model's origin, and a null multipliers or
            // jurisdictions map means the body did not provide that section.
            return new AdaptiveScorerModel
            {
                Version = version,
                TrainedAtUtc = trainedAt,
                Intercept = intercept,
                Weights = weights,
                FeatureOrder = order,
                CheckMultipliers = multipliers,
                ByJurisdiction = byJurisdiction,
                Source = "cloud"
            };
        }
    }
}
