/*
 * Reads and changes a venue's occupancy count through a cloud API, and sends the bridge serial in
 * an X-Bridge-Key header on each request. GetSnapshotAsync sends a GET and AdjustAsync posts a
 * multipart form. Both parse the JSON reply through ParseSnapshot, which relies on ParseSettings
 * and the loose Try* readers to accept booleans and numbers given as JSON values or strings. Once
 * a request is under way, HTTP, JSON, network and cancellation failures are caught and returned as
 * a result with success false and an error text, not thrown. The only state is the injected
 * factory, options and logger, so calls need no particular order.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud.Occupancy;

/// <summary>Resident bridge HTTP client for venue occupancy (X-Bridge-Key).</summary>
public sealed class HttpVenueOccupancyClient : IVenueOccupancyClient
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudClientOptions _options;
    private readonly ILogger<HttpVenueOccupancyClient> _logger;

    public HttpVenueOccupancyClient(
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> options,
        ILogger<HttpVenueOccupancyClient> logger)
    {
        _httpFactory = httpFactory;
        // Options are read once here, and the instance keeps that value for its lifetime.
        _options = options.Value;
        _logger = logger;
    }

    public async Task<VenueOccupancyGetResult> GetSnapshotAsync(CancellationToken ct)
    {
        var http = _httpFactory.CreateClient("CloudApi");
        // ApiBase is joined to the path by plain concatenation, so it is expected to hold scheme
        // and host with no trailing slash.
        var uri = _options.ApiBase + "/bridge/venue_occupancy_get.php";
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        AddBridgeKeyHeader(request);

        try
        {
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            // A non-success status returns before the body is read, so error bodies are never
            // parsed and the error text is just, for example, "HTTP 401".
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Venue occupancy get HTTP {Status}", (int)response.StatusCode);
                return new VenueOccupancyGetResult(false, null, $"HTTP {(int)response.StatusCode}");
            }

            var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A body that is not JSON makes Parse throw, and the catch below turns that into a
            // failure result carrying the exception message.
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (!IsOk(root))
            {
                // The failure text prefers a string "error", then a string "message", and
                // otherwise falls back to the literal "ok=false".
                var err = TryString(root, "error") ?? TryString(root, "message") ?? "ok=false";
                _logger.LogWarning("Venue occupancy get failed: {Error}", err);
                return new VenueOccupancyGetResult(false, null, err);
            }

            // A reply with ok true still fails when the three settings booleans or current_count
            // cannot be read, because ParseSnapshot then yields null.
            var snapshot = ParseSnapshot(root);
            if (snapshot is null)
            {
                _logger.LogWarning("Venue occupancy get missing snapshot fields");
                return new VenueOccupancyGetResult(false, null, "Missing snapshot fields");
            }

            return new VenueOccupancyGetResult(true, snapshot, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Venue occupancy get failed");
            return new VenueOccupancyGetResult(false, null, ex.Message);
        }
    }

    public async Task<VenueOccupancyAdjustResult> AdjustAsync(
        VenueOccupancyAdjustRequest request,
        CancellationToken ct)
    {
        // This check sits outside the try, so a null request is the one case that throws to the
        // caller.
        ArgumentNullException.ThrowIfNull(request);
        var http = _httpFactory.CreateClient("CloudApi");
        var uri = _options.ApiBase + "/bridge/venue_occupancy_adjust.php";

        using var form = new MultipartFormDataContent();
        // Invariant culture keeps the sign and digits independent of machine locale, so a delta of
        // -1 is sent as "-1".
        form.Add(new StringContent(request.Delta.ToString(CultureInfo.InvariantCulture)), "delta");
        form.Add(new StringContent(request.Reason), "reason");
        form.Add(new StringContent(request.Source), "source");
        // Optional fields are added only when they are non-blank, so null, empty or
        // whitespace-only values are left out of the form entirely.
        if (!string.IsNullOrWhiteSpace(request.StationName))
        {
            form.Add(new StringContent(request.StationName), "station_name");
        }

        if (!string.IsNullOrWhiteSpace(request.ScanId))
        {
            form.Add(new StringContent(request.ScanId), "scan_id");
        }

        if (!string.IsNullOrWhiteSpace(request.PersonKey))
        {
            form.Add(new StringContent(request.PersonKey), "person_key");
        }

        if (!string.IsNullOrWhiteSpace(request.Note))
        {
            form.Add(new StringContent(request.Note), "note");
        }

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, uri) { Content = form };
        AddBridgeKeyHeader(httpRequest);

        try
        {
            using var response = await http.SendAsync(httpRequest, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Venue occupancy adjust HTTP {Status}", (int)response.StatusCode);
                return new VenueOccupancyAdjustResult(false, false, null, null, null, $"HTTP {(int)response.StatusCode}");
            }

            var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            // A dedupe skip counts as success even when ok is absent or false; for example
            // {"ok":false,"skipped":true} gives ok true and skipped true.
            var skipped = TryBool(root, "skipped") ?? false;
            var error = TryString(root, "error");
            var ok = IsOk(root) || skipped;

            // ok false with no string "error" gives a generic message and no snapshot or count.
            if (!ok && error is null)
            {
                _logger.LogWarning("Venue occupancy adjust failed without error code");
                return new VenueOccupancyAdjustResult(false, false, null, null, null, "Server returned ok=false");
            }

            if (!ok)
            {
                _logger.LogInformation("Venue occupancy adjust rejected: {Error}", error);
                // On rejection it still tries a top-level snapshot and current_count, and passes
                // the server's error string as both the fifth and the sixth argument.
                return new VenueOccupancyAdjustResult(
                    false,
                    false,
                    ParseSnapshot(root),
                    TryInt(root, "current_count"),
                    error,
                    error);
            }

            // The snapshot is read from top-level fields first, then from a nested "snapshot"
            // object. The count falls back to top-level current_count when neither can be parsed.
            var snapshot = ParseSnapshot(root) ?? ParseSnapshotFromNested(root, "snapshot");
            var count = snapshot?.CurrentCount ?? TryInt(root, "current_count");
            if (skipped)
            {
                _logger.LogDebug("Venue occupancy adjust skipped (dedupe)");
            }
            else
            {
                _logger.LogInformation(
                    "Venue occupancy adjust delta={Delta} count={Count} version={Version}",
                    request.Delta,
                    count,
                    snapshot?.Version);
            }

            // Success still carries any error string the server sent, such as one returned
            // alongside skipped.
            return new VenueOccupancyAdjustResult(true, skipped, snapshot, count, error, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Venue occupancy adjust failed");
            return new VenueOccupancyAdjustResult(false, false, null, null, null, ex.Message);
        }
    }

    private void AddBridgeKeyHeader(HttpRequestMessage request)
    {
        // TryAddWithoutValidation skips header format checks, so the normalized serial is sent
        // exactly as held.
        request.Headers.TryAddWithoutValidation("X-Bridge-Key", _options.NormalizedSerial.Value);
    }

    internal static VenueOccupancySnapshot? ParseSnapshot(JsonElement root)
    {
        // Settings come from a nested "settings" object when present, otherwise from the root
        // itself. That is why ParseSettings accepts both plain and occupancy_-prefixed names.
        var settingsRoot = root.TryGetProperty("settings", out var sEl) && sEl.ValueKind == JsonValueKind.Object
            ? sEl
            : root;
        var settings = ParseSettings(settingsRoot);
        var count = TryInt(root, "current_count");
        if (settings is null || count is null)
        {
            return null;
        }

        // A missing version becomes 0 and a missing at_capacity becomes false, while
        // remaining_capacity and business_day_key stay null.
        var version = TryLong(root, "version") ?? 0;
        var atCapacity = TryBool(root, "at_capacity") ?? false;
        var remaining = TryInt(root, "remaining_capacity");
        var businessDayKey = TryString(root, "business_day_key");

        return new VenueOccupancySnapshot(
            settings,
            count.Value,
            businessDayKey,
            version,
            atCapacity,
            remaining);
    }

    private static VenueOccupancySnapshot? ParseSnapshotFromNested(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return ParseSnapshot(el);
    }

    internal static VenueOccupancySettings? ParseSettings(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Each setting tries the short name, then the occupancy_ name. Any of the three booleans
        // missing makes the whole settings null, while max capacity and dedupe mode are optional.
        var enabled = TryBool(el, "enabled") ?? TryBool(el, "occupancy_enabled");
        var showOnDock = TryBool(el, "show_on_dock") ?? TryBool(el, "occupancy_show_on_dock");
        var autoIncrement = TryBool(el, "auto_increment_on_scan") ?? TryBool(el, "occupancy_auto_increment_on_scan");
        if (enabled is null || showOnDock is null || autoIncrement is null)
        {
            return null;
        }

        var max = TryInt(el, "max_capacity") ?? TryInt(el, "occupancy_max_capacity");
        var dedupe = ParseDedupe(TryString(el, "dedupe_mode") ?? TryString(el, "occupancy_dedupe_mode"));
        return new VenueOccupancySettings(enabled.Value, showOnDock.Value, autoIncrement.Value, max, dedupe);
    }

    internal static VenueOccupancyDedupeMode ParseDedupe(string? raw)
    {
        // Only a case-insensitive match turns on per-person dedupe; null, empty or unknown text
        // falls back to EveryScan.
        if (string.Equals(raw, "once_per_person_per_night", StringComparison.OrdinalIgnoreCase))
        {
            return VenueOccupancyDedupeMode.OncePerPersonPerNight;
        }

        return VenueOccupancyDedupeMode.EveryScan;
    }

    private static bool IsOk(JsonElement root)
    {
        // ok must be the JSON literal true. Unlike TryBool, a value of 1 or "true" does not count.
        return root.ValueKind == JsonValueKind.Object
               && root.TryGetProperty("ok", out var ok)
               && ok.ValueKind == JsonValueKind.True;
    }

    private static string? TryString(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var el))
        {
            return null;
        }

        // Present but non-string values, such as numbers, yield null rather than their text.
        return el.ValueKind == JsonValueKind.String ? el.GetString() : null;
    }

    private static bool? TryBool(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var el))
        {
            return null;
        }

        // Accepts JSON true/false, whole numbers as nonzero-is-true, "true"/"false" in any case,
        // and "1"/"0". So 2 gives true, while 1.5, "yes" and null give null.
        return el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number when el.TryGetInt32(out var i) => i != 0,
            JsonValueKind.String when bool.TryParse(el.GetString(), out var b) => b,
            JsonValueKind.String when el.GetString() == "1" => true,
            JsonValueKind.String when el.GetString() == "0" => false,
            _ => null,
        };
    }

    private static int? TryInt(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var el))
        {
            return null;
        }

        // Fractional numbers or numbers outside int range give null. Numeric strings parse with
        // invariant culture and may carry a sign and surrounding spaces, so " -3 " gives -3.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var i))
        {
            return i;
        }

        if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }

        return null;
    }

    private static long? TryLong(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var el))
        {
            return null;
        }

        // Follows TryInt's rules but with 64-bit range, so large version numbers still parse.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var i))
        {
            return i;
        }

        if (el.ValueKind == JsonValueKind.String && long.TryParse(el.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }

        return null;
    }
}
