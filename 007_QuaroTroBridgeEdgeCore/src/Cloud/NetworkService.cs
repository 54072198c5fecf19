/*
 * Wraps the cloud's bridge network endpoints: a pull of shared ban and watch entries, a read of
 * this bridge's network settings and confirmed links, and four form-post mutations. Each call
 * builds a fresh request, stamps it with the serial header through AddBridgeKeyHeader, and sends
 * it on a named client from the factory. A JSON reply counts as success only when it is an object
 * whose "ok" is the literal true. Reads parse fields through TryString, TryBool and
 * ParseObjectArray, while the mutations all go through PostOkAsync. HTTP, JSON, transport and
 * cancellation failures never throw to the caller; they come back as a result record with Success
 * false and a message.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Sibling of <see cref="CloudClient"/> for the v86 network endpoints
/// (Mastersettings §6.0B). Kept in its own class rather than appended to
/// CloudClient to (a) keep the already-large CloudClient file (2.3k lines)
/// from growing further and (b) make the network surface independently
/// testable and self-documenting.
///
/// See Bridge_Contracts/api-network-share.md for the canonical field list.
/// Every method uses X-Bridge-Key for auth.
/// </summary>
public sealed class NetworkService : INetworkService
{
    /// <summary>
    /// Source of the named clients "WatchBan" (pull) and "CloudApi" (everything else); each method
    /// asks for a client per call instead of holding one.
    /// </summary>
    private readonly System.Net.Http.IHttpClientFactory _httpFactory;
    /// <summary>
    /// Snapshot of the options object taken once in the constructor; ApiBase and NormalizedSerial
    /// are read from it at each call, so later changes to that same instance are still seen.
    /// </summary>
    private readonly CloudClientOptions _options;
    private readonly ILogger<NetworkService> _logger;

    public NetworkService(
        System.Net.Http.IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> options,
        ILogger<NetworkService> logger)
    {
        _httpFactory = httpFactory;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Pull the network-wide ban/watch entries received from manager-tier peers
    /// into the local `lists.db` cache (v87 local-list feature). Called by
    /// `/sync/now` after /heartbeat and /check. On failure, returns an empty
    /// list — the websocket path picks up the steady-state flow either way;
    /// /sync is the catch-up mechanism.
    /// </summary>
    public async Task<NetworkPullResult> PullNetworkListsAsync(bool includeBan, bool includeWatch, CancellationToken ct)
    {
        // Use the WatchBan client — has the 15s timeout appropriate for sync,
        // not the 4s video-preflight budget on CloudApi.
        var client = _httpFactory.CreateClient("WatchBan");

        // Both flags always appear in the query, e.g. includeBan true and includeWatch false give
        // "?include_ban=1&include_watch=0".
        var uri = $"{_options.ApiBase}/bridge/network_pull_lists.php" +
                  $"?include_ban={(includeBan ? "1" : "0")}&include_watch={(includeWatch ? "1" : "0")}";

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        AddBridgeKeyHeader(request);

        try
        {
            // Cancellation through ct surfaces as an exception here and is caught below, so a
            // cancelled pull returns a failed result rather than throwing.
            using var response = await client.SendAsync(request, ct);
            
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Network pull HTTP {Status}", (int)response.StatusCode);
                // A non-2xx status skips reading the body entirely; the message carries only the
                // code, e.g. "HTTP 503".
                return new NetworkPullResult(false, new List<JsonElement>(), new List<JsonElement>(), $"HTTP {(int)response.StatusCode}");
            }

            var json = await response.Content.ReadAsStringAsync(ct);
            // An empty or malformed body makes Parse throw, which lands in the catch and becomes a
            // failed result with the parser's message.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Only a JSON true passes; "ok": 1 or "ok": "true" are treated as failure.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("ok", out var okEl) ||
                okEl.ValueKind != JsonValueKind.True)
            {
                _logger.LogWarning("Network pull returned ok=false (body kind={Kind})", root.ValueKind);
                return new NetworkPullResult(false, new List<JsonElement>(), new List<JsonElement>(), "Server returned ok=false");
            }

            // A missing or non-array "ban" or "watch" key yields an empty list, so a reply with ok
            // true and no arrays is a success with zero entries.
            var banEntries = ParseObjectArray(root, "ban");
            var watchEntries = ParseObjectArray(root, "watch");

            // Debug-level on success — this runs every 5 min per bridge and
            // a Warning per call would drown the signal.
            _logger.LogDebug(
                "Network pull: {BanCount} ban, {WatchCount} watch entries",
                banEntries.Count, watchEntries.Count);

            return new NetworkPullResult(true, banEntries, watchEntries, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Network list pull failed");
            // The catch also covers cancellation and JSON errors, keeping the no-throw contract
            // for callers.
            return new NetworkPullResult(false, new List<JsonElement>(), new List<JsonElement>(), ex.Message);
        }
    }

    // ---- Read ----

    public async Task<NetworkListResult> GetNetworkListAsync(CancellationToken ct)
    {
        // Same request, status and "ok" checks as the pull, but the body is mapped into typed
        // records instead of raw elements.
        var client = _httpFactory.CreateClient("CloudApi");
        var uri = _options.ApiBase + "/bridge/network_list.php";

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        AddBridgeKeyHeader(request);

        try
        {
            using var response = await client.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Network list HTTP {Status}", (int)response.StatusCode);
                return new NetworkListResult(false, null, new List<NetworkPeer>(), new List<NetworkPeer>(), $"HTTP {(int)response.StatusCode}");
            }

            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("ok", out var okEl) ||
                okEl.ValueKind != JsonValueKind.True)
            {
                _logger.LogWarning("Network list returned ok=false or wrong shape (kind={Kind})", root.ValueKind);
                return new NetworkListResult(false, null, new List<NetworkPeer>(), new List<NetworkPeer>(), "Server returned ok=false");
            }

            // "self" object
            NetworkSelf? self = null;
            // When "self" is absent or not an object, Self stays null even though Success is true.
            if (root.TryGetProperty("self", out var selfEl) && selfEl.ValueKind == JsonValueKind.Object)
            {
                // Every missing or wrongly typed flag reads as false and every missing string as
                // null; Name takes "display_name" when it is a string, otherwise "name", e.g.
                // {"display_name": 7, "name": "edge-1"} gives "edge-1".
                self = new NetworkSelf(
                    Optin: TryBool(selfEl, "network_opt_in"),
                    ShareBanGlobal: TryBool(selfEl, "share_ban_global"),
                    ShareWatchGlobal: TryBool(selfEl, "share_watch_global"),
                    NetworkKey: TryString(selfEl, "network_key"),
                    Name: TryString(selfEl, "display_name") ?? TryString(selfEl, "name")
                );
            }

            // "connections" array — confirmed entries. CONTRACT: DESIGN Section 6.0B.1 said
            // the field was `network_accepted_connections` — actual key is `connections`.
            var connections = new List<NetworkPeer>();
            if (root.TryGetProperty("connections", out var connsEl) && connsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var peer in connsEl.EnumerateArray())
                {
                    var serial = TryString(peer, "serial");
                    // Entries whose serial is absent, empty or not a JSON string (such as the
                    // number 123) are dropped silently, so the list can be shorter than the array.
                    if (string.IsNullOrEmpty(serial)) continue;
                    // Missing name falls back to the serial and missing status to "unknown", so
                    // consumers never see null in either field.
                    connections.Add(new NetworkPeer(
                        Serial: serial,
                        Name: TryString(peer, "name") ?? serial,
                        ShareBan: TryBool(peer, "share_ban"),
                        ShareWatch: TryBool(peer, "share_watch"),
                        Status: TryString(peer, "status") ?? "unknown"
                    ));
                }
            }

            _logger.LogDebug("Network list: {Count} connections", connections.Count);
            // The same list instance is passed as both Connections and Peers, so the two
            // properties always hold the same confirmed entries.
            return new NetworkListResult(true, self, connections, connections, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Network list fetch failed");
            return new NetworkListResult(false, null, new List<NetworkPeer>(), new List<NetworkPeer>(), ex.Message);
        }
    }

    // ---- Mutations ----

    public async Task<NetworkOperationResult> SaveNetworkOptInAsync(
        bool networkOptIn, bool shareBanGlobal, bool shareWatchGlobal, CancellationToken ct)
    {
        var client = _httpFactory.CreateClient("CloudApi");
        var uri = _options.ApiBase + "/bridge/network_update_settings.php";

        // Flags go as multipart form fields with "1"/"0" text values, mirroring the numeric
        // booleans the read side accepts.
        using var content = new System.Net.Http.MultipartFormDataContent
        {
            { new System.Net.Http.StringContent(networkOptIn ? "1" : "0"), "network_opt_in" },
            { new System.Net.Http.StringContent(shareBanGlobal ? "1" : "0"), "share_ban_global" },
            { new System.Net.Http.StringContent(shareWatchGlobal ? "1" : "0"), "share_watch_global" },
        };

        return await PostOkAsync(client, uri, content, "update settings (opt-in)", ct);
    }

    public async Task<NetworkOperationResult> SaveNetworkKeyAsync(string networkKey, CancellationToken ct)
    {
        var client = _httpFactory.CreateClient("CloudApi");
        var uri = _options.ApiBase + "/bridge/network_update_settings.php";

        // The key is sent exactly as given; no trimming or format check happens on this side, so
        // the server's reply decides validity.
        using var content = new System.Net.Http.MultipartFormDataContent
        {
            { new System.Net.Http.StringContent(networkKey), "network_key" },
        };

        return await PostOkAsync(client, uri, content, "update settings (key)", ct);
    }

    public async Task<NetworkOperationResult> RequestLinkAsync(
        string peerNetworkKey, bool shareBan, bool shareWatch, CancellationToken ct)
    {
        var client = _httpFactory.CreateClient("CloudApi");
        var uri = _options.ApiBase + "/bridge/network_request_link.php";

        using var content = new System.Net.Http.MultipartFormDataContent
        {
            { new System.Net.Http.StringContent(peerNetworkKey), "peer_network_key" },
            { new System.Net.Http.StringContent(shareBan ? "1" : "0"), "share_ban" },
            { new System.Net.Http.StringContent(shareWatch ? "1" : "0"), "share_watch" },
        };

        // Outcome and error text come entirely from PostOkAsync.
        return await PostOkAsync(client, uri, content, "request link", ct);
    }

    public async Task<NetworkOperationResult> ConfirmLinkAsync(
        string peerSerial, string action, CancellationToken ct)
    {
        var client = _httpFactory.CreateClient("CloudApi");
        var uri = _options.ApiBase + "/bridge/network_confirm_link.php";

        // The action text is forwarded verbatim; which values are accepted is decided by the
        // server, and a rejection surfaces as the "error" string.
        using var content = new System.Net.Http.MultipartFormDataContent
        {
            { new System.Net.Http.StringContent(peerSerial), "peer_serial" },
            { new System.Net.Http.StringContent(action), "action" },
        };

        return await PostOkAsync(client, uri, content, "confirm link", ct);
    }

    // ---- Shared helpers ----

    private async Task<NetworkOperationResult> PostOkAsync(
        System.Net.Http.HttpClient client, string url,
        System.Net.Http.HttpContent content, string operationName, CancellationToken ct)
    {
        // The request takes the caller's content as its body and is disposed together with it when
        // this method returns.
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        AddBridgeKeyHeader(request);

        try
        {
            using var response = await client.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Network {Operation} HTTP {Status}", operationName, (int)response.StatusCode);
                return new NetworkOperationResult(false, $"HTTP {(int)response.StatusCode}");
            }

            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Success needs a 2xx status and an object body with "ok" set to literal true;
            // anything else falls through to the error path.
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("ok", out var okEl) &&
                okEl.ValueKind == JsonValueKind.True)
            {
                _logger.LogInformation("Network {Operation} ok=true", operationName);
                return new NetworkOperationResult(true, null);
            }

            // The server's "error" text is used only when it is a JSON string; a missing or
            // non-string error gives the fixed fallback message.
            var err = root.ValueKind == JsonValueKind.Object &&
                      root.TryGetProperty("error", out var errEl) &&
                      errEl.ValueKind == JsonValueKind.String
                ? errEl.GetString()
                : "Server returned ok=false";
            _logger.LogWarning("Network {Operation} ok=false error={Error}", operationName, err);
            return new NetworkOperationResult(false, err);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Network {Operation} failed", operationName);
            // Exceptions from sending, reading, parsing or cancellation all become a failed result
            // carrying the exception message.
            return new NetworkOperationResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Called on every request before sending; TryAddWithoutValidation skips header-format checks,
    /// and its bool result is not used.
    /// </summary>
    private void AddBridgeKeyHeader(HttpRequestMessage request)
    {
        // Normalize at use-time so we don't care whether ConfigurationManager
        // hydrated PrimarySerial before or after NormalizedSerial was computed.
        request.Headers.TryAddWithoutValidation("X-Bridge-Key", _options.NormalizedSerial.Value);
    }

    /// <summary>
    /// Returns cloned elements of the named array without checking that each item is an object; a
    /// non-object root, a missing key or a non-array value returns an empty list.
    /// </summary>
    private static List<JsonElement> ParseObjectArray(JsonElement root, string propertyName)
    {
        var results = new List<JsonElement>();
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty(propertyName, out var arrEl) &&
            arrEl.ValueKind == JsonValueKind.Array)
        {
            // Clone() — JsonDocument's RootElement is backed by a pooled buffer
            // released on Dispose; the caller returns elements past Dispose.
            foreach (var item in arrEl.EnumerateArray())
                results.Add(item.Clone());
        }
        return results;
    }

    private static string? TryString(JsonElement obj, string name)
    {
        // Returns null for a non-object target, a missing key, or a value that is not a JSON
        // string, e.g. "serial": 42 gives null.
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var el))
            return null;
        return el.ValueKind == JsonValueKind.String ? el.GetString() : null;
    }

    /// <summary>
    /// Network API returns booleans as numeric 0/1 (verified on-box May 9 2026).
    /// Handle the cast defensively — server could migrate to JSON booleans at any time.
    /// </summary>
    private static bool TryBool(JsonElement obj, string name)
    {
        // Missing keys default to false. Examples: true and 1 give true; "1", "true" and "True"
        // give true; "TRUE", "yes", 0 and null give false; 1.5 or 3000000000 fail TryGetInt32 and
        // give false.
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var el))
            return false;
        return el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => el.GetString() == "1" || el.GetString() == "true" || el.GetString() == "True",
            JsonValueKind.Number => el.TryGetInt32(out var n) && n != 0,
            _ => false,
        };
    }
}
