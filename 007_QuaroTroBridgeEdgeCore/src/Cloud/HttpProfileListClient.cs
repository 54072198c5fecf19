/*
 * Pulls pages of profile changes made since a cursor time and turns each reply into a
 * ProfileListResponse whose status says whether its data can be used. FetchAsync formats the
 * cursor and page into a GET URL and sends the device serial as X-Bridge-Key. It maps an empty
 * serial, 404, other failure statuses and caught errors to empty responses with a status and
 * message. A successful body goes to Parse, which collects rows through ParseRow, plus deleted
 * ids, the has_more flag and the server time. ParseOptionalBool and GetString are the field
 * readers; ParseOptionalBool is also called by the manual check-in search client.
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
/// HTTP implementation of <see cref="IProfileListClient"/>. GETs the first-party
/// <c>bridge_profile_list.php</c> endpoint, sending <c>X-Bridge-Key</c> set to the
/// device's normalized serial. Returns <see cref="ProfileListStatus.NotDeployed"/>
/// on 404, <see cref="ProfileListStatus.Error"/> on any network or
/// transport error, and <see cref="ProfileListStatus.Ok"/> with parsed rows.
/// </summary>
public sealed class HttpProfileListClient : IProfileListClient
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudClientOptions _options;
    private readonly ILogger<HttpProfileListClient> _logger;

    public HttpProfileListClient(
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> options,
        ILogger<HttpProfileListClient> logger)
    {
        _httpFactory = httpFactory ?? throw new ArgumentNullException(nameof(httpFactory));
        _options = options.Value;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<ProfileListResponse> FetchAsync(
        DateTime? sinceUtc, int page, CancellationToken ct)
    {
        // With no serial the reply is Error with its own message, kept distinct from the
        // NotDeployed status that a 404 produces.
        var serial = _options.NormalizedSerial;
        if (serial.IsEmpty)
        {
            return new ProfileListResponse(
                ProfileListStatus.Error, Array.Empty<ProfileRow>(),
                Array.Empty<long>(), false, null, "awaiting activation");
        }

        // Use the earliest possible sentinel when no cursor is known so the
        // server returns all profiles on the initial cold-start fetch.
        var since = sinceUtc ?? DateTime.MinValue.ToUniversalTime();
        // The Z in the format is a literal, so the clock value is written as-is with no
        // conversion, and sinceUtc must already hold a UTC time. EscapeDataString then turns the
        // colons into %3A, and the page number uses invariant digits.
        var sinceParam = since.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

        var url = $"{_options.ApiBase}/bridge/bridge_profile_list.php" +
                  $"?since_utc={Uri.EscapeDataString(sinceParam)}" +
                  $"&page={page.ToString(CultureInfo.InvariantCulture)}";

        try
        {
            var client = _httpFactory.CreateClient("CloudApi");
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("X-Bridge-Key", serial.Value);

            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);

            // Only 404 maps to NotDeployed. Every other non-success status below becomes Error
            // with the code as its message, for example "HTTP 503".
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // Route not deployed to this cloud yet.
                return new ProfileListResponse(
                    ProfileListStatus.NotDeployed, Array.Empty<ProfileRow>(),
                    Array.Empty<long>(), false, null, "bridge_profile_list.php not deployed");
            }

            if (!response.IsSuccessStatusCode)
            {
                return new ProfileListResponse(
                    ProfileListStatus.Error, Array.Empty<ProfileRow>(),
                    Array.Empty<long>(), false, null,
                    $"HTTP {(int)response.StatusCode}");
            }

            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return Parse(body);
        }
        catch (OperationCanceledException)
        {
            // Unlike the search client, this catch has no filter, so any
            // OperationCanceledException propagates to the caller instead of becoming Error. That
            // includes one raised by an HttpClient timeout.
            throw;
        }
        catch (Exception ex)
        {
            // Other failures, such as network errors, are logged with the page number and returned
            // as Error carrying the exception message.
            _logger.LogWarning(ex, "bridge_profile_list.php fetch failed (page={Page})", page);
            return new ProfileListResponse(
                ProfileListStatus.Error, Array.Empty<ProfileRow>(),
                Array.Empty<long>(), false, null, ex.Message);
        }
    }

    // ---- Parsing --------------------------------------------------------

    /// <summary>
    /// Parses the <c>bridge_profile_list.php</c> JSON body into a
    /// <see cref="ProfileListResponse"/>. Tolerates missing optional fields,
    /// unknown extra fields, and empty collections.
    /// </summary>
    internal static ProfileListResponse Parse(string body)
    {
        // Blank input never reaches JsonDocument.Parse and gets Error with its own message.
        // Malformed JSON is caught below and carries the parser's message instead.
        if (string.IsNullOrWhiteSpace(body))
        {
            return new ProfileListResponse(
                ProfileListStatus.Error, Array.Empty<ProfileRow>(),
                Array.Empty<long>(), false, null, "empty body");
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
            {
                return new ProfileListResponse(
                    ProfileListStatus.Error, Array.Empty<ProfileRow>(),
                    Array.Empty<long>(), false, null, "non-object body");
            }

            // profiles[]
            var profiles = new List<ProfileRow>();
            // A missing or non-array profiles key yields an empty list, not an error. Non-object
            // items and rows that ParseRow rejects are skipped one by one, so one bad row never
            // fails the page.
            if (root.TryGetProperty("profiles", out var profilesArr) &&
                profilesArr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in profilesArr.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    var row = ParseRow(item);
                    if (row is not null) profiles.Add(row);
                }
            }

            // deleted_ids[]
            var deletedIds = new List<long>();
            if (root.TryGetProperty("deleted_ids", out var deletedArr) &&
                deletedArr.ValueKind == JsonValueKind.Array)
            {
                // Ids are accepted as JSON integers or decimal strings, and anything else is
                // ignored. For example, [5, "7", 1.5, null] yields 5 and 7.
                foreach (var item in deletedArr.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out var id))
                    {
                        deletedIds.Add(id);
                    }
                    else if (item.ValueKind == JsonValueKind.String &&
                             long.TryParse(item.GetString(), NumberStyles.Integer,
                                           CultureInfo.InvariantCulture, out var idStr))
                    {
                        deletedIds.Add(idStr);
                    }
                }
            }

            // Only a JSON true sets hasMore; a missing flag, the string "true" or the number 1 all
            // read as false.
            var hasMore = root.TryGetProperty("has_more", out var hmElem) &&
                          hmElem.ValueKind == JsonValueKind.True;

            // server_utc is optional. If it is absent or not a parsable string it stays null, and
            // the Ok response still carries the rows.
            DateTime? serverUtc = null;
            if (root.TryGetProperty("server_utc", out var suElem) &&
                suElem.ValueKind == JsonValueKind.String &&
                DateTime.TryParse(suElem.GetString(), CultureInfo.InvariantCulture,
                                  DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                                  out var parsedUtc))
            {
                serverUtc = DateTime.SpecifyKind(parsedUtc, DateTimeKind.Utc);
            }

            // Reaching this point always gives Ok, even when every collection is empty and no
            // server time was found.
            return new ProfileListResponse(
                ProfileListStatus.Ok, profiles, deletedIds, hasMore, serverUtc);
        }
        catch (JsonException ex)
        {
            return new ProfileListResponse(
                ProfileListStatus.Error, Array.Empty<ProfileRow>(),
                Array.Empty<long>(), false, null, ex.Message);
        }
    }

    /// <summary>
    /// Parses one profile row from the JSON array item. Returns <c>null</c> if
    /// the required <c>profile_id</c> field is absent or unparseable.
    /// </summary>
    private static ProfileRow? ParseRow(JsonElement item)
    {
        if (!item.TryGetProperty("profile_id", out var idElem))
        {
            return null;
        }

        // Same id rules as the search client's row parser: a JSON integer within Int64 or a
        // decimal string is accepted. "12" gives 12, while 12.5, true or "abc" drop the row.
        long profileId;
        if (idElem.ValueKind == JsonValueKind.Number)
        {
            // Int64 only: a fractional or oversized number is rejected rather
            // than truncated into a wrong profile id.
            if (!idElem.TryGetInt64(out profileId))
            {
                return null;
            }
        }
        else if (idElem.ValueKind == JsonValueKind.String &&
                 long.TryParse(idElem.GetString(), NumberStyles.Integer,
                               CultureInfo.InvariantCulture, out profileId))
        {
            // decimal string accepted; both number and string forms are allowed
        }
        else
        {
            return null;
        }

        // Text fields are read only from JSON strings; a number or null under any of these names
        // leaves that field null. The names differ from the search endpoint's, for example
        // date_of_birth here versus dob there.
        var firstName = GetString(item, "first_name");
        var lastName = GetString(item, "last_name");
        var preferredIdNumber = GetString(item, "preferred_id_number");
        var preferredIdState = GetString(item, "preferred_id_state");
        var lastSeenSerial = GetString(item, "last_seen_serial");
        var lastSeenStation = GetString(item, "last_seen_station");

        DateOnly? dateOfBirth = null;
        if (item.TryGetProperty("date_of_birth", out var dobElem) &&
            dobElem.ValueKind == JsonValueKind.String &&
            DateOnly.TryParse(dobElem.GetString(), CultureInfo.InvariantCulture,
                              DateTimeStyles.None, out var parsedDob))
        {
            dateOfBirth = parsedDob;
        }

        // Parsed like the search client's last_seen_utc: strings with no offset are taken as UTC,
        // strings with an offset are converted, and Kind is forced to Utc. Unparsable text leaves
        // null.
        DateTime? lastSeenUtc = null;
        if (item.TryGetProperty("last_seen_utc", out var seenElem) &&
            seenElem.ValueKind == JsonValueKind.String &&
            DateTime.TryParse(seenElem.GetString(), CultureInfo.InvariantCulture,
                              DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                              out var parsedSeen))
        {
            lastSeenUtc = DateTime.SpecifyKind(parsedSeen, DateTimeKind.Utc);
        }

        var profileVerified = ParseOptionalBool(item, "profile_verified");

        return new ProfileRow(
            ProfileId: profileId,
            FirstName: firstName,
            LastName: lastName,
            DateOfBirth: dateOfBirth,
            PreferredIdNumber: preferredIdNumber,
            PreferredIdState: preferredIdState,
            LastSeenUtc: lastSeenUtc,
            LastSeenSerial: lastSeenSerial,
            LastSeenStation: lastSeenStation,
            ProfileVerified: profileVerified);
    }

    /// <summary>
    /// Parses an optional boolean field that may be encoded as JSON
    /// <c>true</c>/<c>false</c>, as an integer, or as a string
    /// (<c>"true"</c>/<c>"false"</c> or <c>"1"</c>/<c>"0"</c>). Returns <c>null</c>
    /// when the property is absent or not recognised — callers MUST treat null as
    /// "cloud did not report" rather than coercing it to <c>false</c>.
    /// </summary>
    internal static bool? ParseOptionalBool(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var elem))
        {
            return null;
        }

        // Traced cases: true and false map directly, 2 gives true and 0 gives false, and "True"
        // gives true because bool.TryParse ignores case. "1" and "0" map to true and false. The
        // number 1.5 fails TryGetInt64, and "yes", null and arrays match no case, so all of these
        // reach the final null.
        switch (elem.ValueKind)
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Number when elem.TryGetInt64(out var longVal):
                return longVal != 0;
            case JsonValueKind.String:
            {
                var raw = elem.GetString();
                if (bool.TryParse(raw, out var parsedBool))
                {
                    return parsedBool;
                }
                if (raw == "0") return false;
                if (raw == "1") return true;
                break;
            }
        }

        return null;
    }

    /// <summary>
    /// Mirrors the search client's reader: only JSON strings yield text, and any other kind gives
    /// null.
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
