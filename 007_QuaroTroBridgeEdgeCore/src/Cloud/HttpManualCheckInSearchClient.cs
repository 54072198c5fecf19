/*
 * Runs the operator's manual check-in search against the cloud and turns every outcome into a
 * ManualCheckInSearchOutcome. SearchAsync screens the input and builds a GET URL carrying the
 * device serial, the trimmed text and a limit. It sends the request with the serial also in a
 * header and maps 404, other failure statuses and caught errors to the shared Unavailable result.
 * A successful body goes through Parse, which reads the results array up to maxResults rows, and
 * through ParseRow, which turns each object into a result or drops it. Of the errors thrown inside
 * the request's try block, only cancellation from the caller's token is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// HTTP implementation of <see cref="IManualCheckInSearchClient"/>.
/// GETs <c>manual_checkin_search.php</c> with the reader-self-identification model:
/// <c>X-Bridge-Key</c> header set to the device's own serial and the operator's
/// <c>q</c> in the query string. Returns <c>Unavailable</c> on 404 (cloud route not
/// yet deployed), any non-success status, network error, timeout, or malformed
/// JSON; only cancellation is rethrown.
/// </summary>
public sealed class HttpManualCheckInSearchClient : IManualCheckInSearchClient
{
    /// <summary>
    /// One shared outcome is returned on every failure path, so callers can tell "cloud could not
    /// answer" apart from an Ok outcome that has zero rows.
    /// </summary>
    private static readonly ManualCheckInSearchOutcome Unavailable =
        new(ManualCheckInSearchStatus.Unavailable,
            Array.Empty<ManualCheckInSearchResult>());

    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudClientOptions _options;
    private readonly ILogger<HttpManualCheckInSearchClient> _logger;

    public HttpManualCheckInSearchClient(
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> options,
        ILogger<HttpManualCheckInSearchClient> logger)
    {
        _httpFactory = httpFactory ?? throw new ArgumentNullException(nameof(httpFactory));
        _options = (options ?? throw new ArgumentNullException(nameof(options))).Value;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<ManualCheckInSearchOutcome> SearchAsync(
        string query, int maxResults, CancellationToken ct)
    {
        var trimmed = query?.Trim() ?? string.Empty;
        // Text that is too short, or a limit that is not positive, is answered locally as Ok with
        // no rows rather than Unavailable. For example, "  a " trims to "a" (length 1) and never
        // reaches the network.
        if (trimmed.Length < 2 || maxResults <= 0)
        {
            return new ManualCheckInSearchOutcome(
                ManualCheckInSearchStatus.Ok, Array.Empty<ManualCheckInSearchResult>());
        }
        if (_options.NormalizedSerial.IsEmpty)
        {
            return Unavailable; // device not activated to a cloud tenant yet
        }

        // The serial is sent twice, as the serial query parameter and as the X-Bridge-Key value.
        // Both serial and text are percent-escaped, and the limit is written in invariant digits,
        // so no culture-specific characters enter the URL.
        var serial = _options.NormalizedSerial.Value;
        // Reader-self-identification: the device's own serial in the header; the
        // operator's search text goes in the query string, never the header.
        var url = $"{_options.ApiBase}/bridge/manual_checkin_search.php" +
                  $"?serial={Uri.EscapeDataString(serial)}&q={Uri.EscapeDataString(trimmed)}" +
                  $"&limit={maxResults.ToString(CultureInfo.InvariantCulture)}";

        try
        {
            var client = _httpFactory.CreateClient("CloudApi");
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // TryAddWithoutValidation bypasses header grammar checks (matches the
            // other Http*Client callers).
            request.Headers.TryAddWithoutValidation("X-Bridge-Key", serial);

            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogWarning(
                    "manual_checkin_search.php not deployed (404); Manual Check-In search unavailable");
                return Unavailable;
            }
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "manual_checkin_search.php returned HTTP {Status}; search unavailable",
                    (int)response.StatusCode);
                return Unavailable;
            }

            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return Parse(body, maxResults);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The filter rethrows only when the caller's token fired. An HttpClient timeout also
            // arrives as an OperationCanceledException, but with ct not cancelled, so it falls to
            // the general catch and yields Unavailable.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "manual_checkin_search.php call failed; search unavailable");
            return Unavailable;
        }
    }

    /// <summary>
    /// Blank text, non-object JSON, an explicit "ok": false or malformed JSON give Unavailable. A
    /// missing ok or a missing results array still gives Ok, possibly with no rows.
    /// </summary>
    internal static ManualCheckInSearchOutcome Parse(string body, int maxResults)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return Unavailable;
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Unavailable;
            }
            if (root.TryGetProperty("ok", out var okElem) &&
                okElem.ValueKind == JsonValueKind.False)
            {
                return Unavailable;
            }

            var results = new List<ManualCheckInSearchResult>();
            if (root.TryGetProperty("results", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    // The cap counts only kept rows and is checked before each item. With
                    // maxResults 2 and results [row, 5, row, row], the number is skipped and the
                    // loop breaks after the second kept row.
                    if (results.Count >= maxResults)
                    {
                        break;
                    }
                    if (item.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    var row = ParseRow(item);
                    if (row is not null)
                    {
                        results.Add(row);
                    }
                }
            }

            return new ManualCheckInSearchOutcome(ManualCheckInSearchStatus.Ok, results);
        }
        catch (JsonException)
        {
            return Unavailable;
        }
    }

    /// <summary>
    /// Returns null, dropping the row, only when profile_id is missing or is not a whole number
    /// that fits in Int64. Every other field is optional and is left null or false when absent or
    /// unparsable.
    /// </summary>
    private static ManualCheckInSearchResult? ParseRow(JsonElement item)
    {
        if (!item.TryGetProperty("profile_id", out var idElem))
        {
            return null;
        }
        long profileId;
        if (idElem.ValueKind == JsonValueKind.Number)
        {
            // Int64 only: TryGetInt64 so a fractional or oversized number can never
            // become a wrong profile link.
            if (!idElem.TryGetInt64(out profileId))
            {
                return null;
            }
        }
        else if (idElem.ValueKind == JsonValueKind.String &&
                 long.TryParse(idElem.GetString(), NumberStyles.Integer,
                     CultureInfo.InvariantCulture, out profileId))
        {
            // decimal string accepted, same as HttpProfileListClient
        }
        else
        {
            // Any other kind, such as null, a boolean or non-numeric text, drops the row.
            // NumberStyles.Integer lets " 42 " or "-7" through as 42 or -7.
            return null;
        }

        DateOnly? dob = null;
        if (item.TryGetProperty("dob", out var dobElem) &&
            dobElem.ValueKind == JsonValueKind.String &&
            DateOnly.TryParse(dobElem.GetString(),
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDob))
        {
            dob = parsedDob;
        }

        // AssumeUniversal treats a string with no offset as UTC, and AdjustToUniversal converts
        // one that has an offset, so a "+02:00" value moves back two hours. SpecifyKind then fixes
        // Kind to Utc.
        DateTime? lastSeenUtc = null;
        if (item.TryGetProperty("last_seen_utc", out var seenElem) &&
            seenElem.ValueKind == JsonValueKind.String &&
            DateTime.TryParse(seenElem.GetString(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsedSeen))
        {
            lastSeenUtc = DateTime.SpecifyKind(parsedSeen, DateTimeKind.Utc);
        }

        // Only a JSON true sets this flag; "true", 1 or absence all give false. profile_verified
        // instead uses the tolerant shared parser and stays null when the cloud sends nothing.
        var hasFaceCrop = item.TryGetProperty("has_face_crop", out var faceElem) &&
                          faceElem.ValueKind == JsonValueKind.True;
        var profileVerified = HttpProfileListClient.ParseOptionalBool(item, "profile_verified");

        return new ManualCheckInSearchResult(
            ProfileId: profileId,
            FirstName: GetString(item, "first_name"),
            LastName: GetString(item, "last_name"),
            DateOfBirth: dob,
            IdNumber: GetString(item, "id_number"),
            IdState: GetString(item, "id_state"),
            LastSeenUtc: lastSeenUtc,
            HasFaceCrop: hasFaceCrop,
            ProfileVerified: profileVerified);
    }

    /// <summary>
    /// Returns text only for JSON strings; a number or null under the name gives null rather than a
    /// converted value.
    /// </summary>
    private static string? GetString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var elem) || elem.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return elem.GetString();
    }
}
