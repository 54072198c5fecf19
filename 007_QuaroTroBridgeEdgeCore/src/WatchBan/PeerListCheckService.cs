using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// B7 — venue-side checker against list_check.php.
/// Plain HTTP GET with this venue's bridge key. Every failure mode — transport error, timeout,
/// bad status, ok=false, malformed JSON — resolves to <see cref="PeerListCheckResult.Unavailable"/>:
/// we fail open and never let the network check take check-in down.
/// </summary>
public sealed class PeerListCheckService : IPeerListCheckService
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudClientOptions _cloudOptions;
    private readonly WatchBanOptions _watchBanOptions;
    private readonly ILogger<PeerListCheckService> _logger;

    public PeerListCheckService(
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> cloudOptions,
        IOptions<WatchBanOptions> watchBanOptions,
        ILogger<PeerListCheckService> logger)
    {
        _httpFactory = httpFactory;
        _cloudOptions = cloudOptions.Value;
        _watchBanOptions = watchBanOptions.Value;
        _logger = logger;
    }

    public async Task<PeerListCheckResult> CheckAsync(
        string? idNumber, string? firstName, string? lastName, DateOnly? dob, CancellationToken ct)
    {
        // With no bridge key configured the cloud cannot authenticate the call, so the check is
        // reported unavailable rather than as a clean no-match.
        if (_cloudOptions.NormalizedSerial.IsEmpty)
        {
            return PeerListCheckResult.Unavailable;
        }

        // Without an ID number or a last name + DOB there is nothing to match on,
        // so skip the round-trip entirely.
        if (string.IsNullOrWhiteSpace(idNumber)
            && (string.IsNullOrWhiteSpace(lastName) || !dob.HasValue))
        {
            return PeerListCheckResult.NoMatch;
        }

        var serial = _cloudOptions.NormalizedSerial.Value;
        var url = BuildUrl(idNumber, firstName, lastName, dob);

        // Linked so the caller's token still cancels, while the timeout only cancels this lookup.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(_watchBanOptions.PeerLookupTimeout);
        try
        {
            var http = _httpFactory.CreateClient("WatchBan");
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // TryAddWithoutValidation sends the serial as-is without header format checks.
            request.Headers.TryAddWithoutValidation("X-Bridge-Key", serial);

            // Any non-2xx status fails open instead of throwing.
            using var response = await http.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Peer list check HTTP {Status}; failing open",
                    (int)response.StatusCode);
                return PeerListCheckResult.Unavailable;
            }

            // Body reading shares the timeout so a slow response body cannot stall check-in.
            var json = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
            return Parse(json, idNumber, firstName, lastName, dob, _logger);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning(
                "Peer list check timed out after {Timeout}; failing open",
                _watchBanOptions.PeerLookupTimeout);
            return PeerListCheckResult.Unavailable;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Peer list check failed; failing open");
            return PeerListCheckResult.Unavailable;
        }
    }

    /// <summary>
    /// Blank values are left out, so with only an ID number the query is just "id_number=...".
    /// </summary>
    private string BuildUrl(
        string? idNumber, string? firstName, string? lastName, DateOnly? dob)
    {
        var query = new List<string>(4);
        AddParam(query, "id_number", idNumber);
        AddParam(query, "first_name", firstName);
        AddParam(query, "last_name", lastName);
        AddParam(query, "dob", dob?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

        return _cloudOptions.ApiBase + "/bridge/list_check.php?" + string.Join("&", query);
    }

    private static void AddParam(List<string> query, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            // Values are trimmed then escaped, so "O'Brien " becomes "O%27Brien".
            query.Add(name + "=" + Uri.EscapeDataString(value.Trim()));
        }
    }

    /// <summary>
    /// Tolerant parse of the envelope { ok, ban_alert: {...}, watch_alert: {...} }. The network
    /// entry of each alert is read from the first element of <c>network_all</c>, then from a
    /// single <c>network</c> object, then from legacy <c>local</c> entries. Any other shape
    /// mismatch yields no network entry rather than a guess.
    /// </summary>
    internal static PeerListCheckResult Parse(
        string json, string? idNumber, string? firstName, string? lastName, DateOnly? dob,
        ILogger? logger = null)
    {
        // Parsed outside the using so a malformed body returns Unavailable instead of throwing.
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            logger?.LogWarning(ex, "Peer list check returned malformed JSON; failing open");
            return PeerListCheckResult.Unavailable;
        }

        using (document)
        {
            var root = document.RootElement;
            // Only a literal JSON true for ok counts; "ok": 1 or "ok": "true" is treated as
            // unavailable.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("ok", out var ok)
                || ok.ValueKind != JsonValueKind.True)
            {
                logger?.LogWarning("Peer list check returned ok=false; failing open");
                return PeerListCheckResult.Unavailable;
            }

            // Ban and watch blocks resolve independently, so one missing block never hides the
            // other.
            var banEntry = FirstNetworkEntry(root, "ban_alert", WatchBanListType.Ban, idNumber, firstName, lastName, dob);
            var watchEntry = FirstNetworkEntry(root, "watch_alert", WatchBanListType.Watch, idNumber, firstName, lastName, dob);

            return new PeerListCheckResult(true, banEntry is not null, watchEntry is not null, banEntry, watchEntry);
        }
    }

    /// <summary>
    /// Pulls the first NETWORK entry carrying source provenance out of one alert block.
    /// Resolution order: (1) the first object in <c>network_all[]</c>; (2) the
    /// <c>network</c> single object; (3) legacy <c>local[]</c>/<c>local</c> entries that look
    /// like network hits; (4) the alert object itself.
    /// </summary>
    private static WatchBanEntry? FirstNetworkEntry(
        JsonElement root, string alertProperty, WatchBanListType listType,
        string? idNumber, string? firstName, string? lastName, DateOnly? dob)
    {
        // A missing or non-object alert block means no match for that list, not a failure.
        if (!root.TryGetProperty(alertProperty, out var alert)
            || alert.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var network = ResolveNetworkSource(alert);
        if (network is null)
        {
            return null;
        }

        // The JSON supplies only provenance; identity fields come from the scanned values passed
        // in.
        var reason = ReadString(network.Value, "reason");
        var venue = ReadString(network.Value, "venue", "source_tenant_display_name");
        // Alternate key names are tried in order and the first string value wins.
        var serial = ReadString(network.Value, "source_tenant_serial", "source_serial", "serial");

        // Carry the source provenance onto the entry so the provenance line and the
        // "Ignore Network Ban" waiver both have what they need.
        return new WatchBanEntry(
            idNumber,
            lastName,
            firstName,
            dob,
            listType,
            reason,
            DateTime.UtcNow,
            null,
            0,
            false,
            serial,
            venue);
    }

    /// <summary>
    /// Order matters: an earlier shape wins even when a later one is also present.
    /// </summary>
    private static JsonElement? ResolveNetworkSource(JsonElement alert)
    {
        // First network hit from the flat array.
        if (TryGetFirstObject(alert, "network_all", out var firstAll))
        {
            return firstAll;
        }

        if (TryGetObject(alert, "network", out var net))
        {
            return net;
        }

        if (TryGetLegacyNetworkFromLocal(alert, out var localNet))
        {
            return localNet;
        }

        // Last resort: the alert object itself counts only if it has a reason or a serial.
        if (LooksLikeEntry(alert))
        {
            return alert;
        }

        return null;
    }

    /// <summary>
    /// The first OBJECT element of a JSON array property, or
    /// false when the property is absent, not an array, or has no object element.
    /// </summary>
    private static bool TryGetFirstObject(JsonElement obj, string property, out JsonElement result)
    {
        result = default;
        if (!obj.TryGetProperty(property, out var arrayProp)
            || arrayProp.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        // Non-object elements such as nulls are skipped, not treated as the end of the array.
        foreach (var element in arrayProp.EnumerateArray())
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                result = element;
                return true;
            }
        }

        return false;
    }

    private static bool TryGetObject(JsonElement obj, string property, out JsonElement result)
    {
        result = default;
        return obj.TryGetProperty(property, out result) && result.ValueKind == JsonValueKind.Object;
    }

    /// <summary>
    /// Legacy local entries qualify only when they look like network hits, so a venue's own local
    /// ban is not reported as a peer ban.
    /// </summary>
    private static bool TryGetLegacyNetworkFromLocal(JsonElement alert, out JsonElement result)
    {
        result = default;
        if (!alert.TryGetProperty("local", out var localProp))
        {
            return false;
        }

        if (localProp.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in localProp.EnumerateArray())
            {
                // Takes the first qualifying element, not the first element.
                if (element.ValueKind == JsonValueKind.Object && IsLikelyNetworkEntry(element))
                {
                    result = element;
                    return true;
                }
            }

            return false;
        }

        if (localProp.ValueKind == JsonValueKind.Object && IsLikelyNetworkEntry(localProp))
        {
            result = localProp;
            return true;
        }

        return false;
    }

    private static bool LooksLikeEntry(JsonElement element) =>
        element.ValueKind == JsonValueKind.Object
        && (ReadString(element, "reason") is not null
            || ReadString(element, "source_tenant_serial", "source_serial", "serial") is not null);

    /// <summary>
    /// A network hit is a truthy <c>is_network</c> or a present
    /// <c>source_tenant_serial</c> — a reason alone does not qualify.
    /// </summary>
    private static bool IsLikelyNetworkEntry(JsonElement entry) =>
        ReadBool(entry, "is_network")
        || ReadString(entry, "source_tenant_serial", "source_serial", "serial") is not null;

    private static bool ReadBool(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var p))
        {
            return false;
        }

        // Numbers that do not fit in Int32, and decimals, read as false; strings are truthy only
        // for "1" or case-insensitive "true".
        return p.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => p.TryGetInt32(out var n) && n != 0,
            JsonValueKind.String => string.Equals(p.GetString(), "1", StringComparison.Ordinal)
                || string.Equals(p.GetString(), "true", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }

    private static string? ReadString(JsonElement obj, params string[] names)
    {
        foreach (var name in names)
        {
            // Non-string values, such as a numeric serial, are skipped rather than converted.
            if (obj.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String)
            {
                return p.GetString();
            }
        }

        return null;
    }
}
