using System.Globalization;
using System.Net;
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.VisitHistory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Live client for the cloud's prior-visit lookup,
/// <c>GET /bridge/profile_recent_visits.php</c>. Read-only and additive: any non-2xx
/// response — including the 404 a cloud deploy that has not shipped the endpoint yet
/// returns — resolves to <see cref="RecentVisitsStatus.Unavailable"/> so the operator
/// screen's LAST 5 VISITS block stays in its "unavailable" state rather than surfacing
/// a transport error. The bridge key is never logged.
/// </summary>
public sealed class HttpRecentVisitsClient : IRecentVisitsClient
{
    /// <summary>
    /// Shared, immutable outcome for every failure path; the empty array keeps callers from seeing
    /// a null visit list.
    /// </summary>
    private static readonly RecentVisitsOutcome Unavailable =
        new(RecentVisitsStatus.Unavailable, Array.Empty<RecentVisitEntry>());

    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudClientOptions _options;
    private readonly ILogger<HttpRecentVisitsClient> _logger;

    public HttpRecentVisitsClient(
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> options,
        ILogger<HttpRecentVisitsClient> logger)
    {
        _httpFactory = httpFactory ?? throw new ArgumentNullException(nameof(httpFactory));
        _options = (options ?? throw new ArgumentNullException(nameof(options))).Value;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<RecentVisitsOutcome> GetRecentForIdentityAsync(
        string? idNumber,
        string? firstName,
        string? lastName,
        DateOnly? dateOfBirth,
        int maxResults,
        string? excludeSessionId,
        CancellationToken ct)
    {
        // A zero or negative limit asks for nothing, so answer Ok with no rows and never call the
        // cloud; Unavailable here would wrongly mark history as unverified.
        if (maxResults <= 0)
        {
            return new RecentVisitsOutcome(RecentVisitsStatus.Ok, Array.Empty<RecentVisitEntry>());
        }

        // Whitespace-only inputs become null, so "  " counts as absent both for the identity rule
        // below and for which query parameters get sent.
        string? normalizedId = Trim(idNumber);
        string? normalizedFirst = Trim(firstName);
        string? normalizedLast = Trim(lastName);

        // The cloud endpoint's own identity rule: an ID number ⇒ ID lookup; otherwise first +
        // last + DOB together; anything else is malformed. Skip the round-trip when the
        // result is already certain rather than spending a call on it.
        bool hasId = normalizedId is not null;
        // All three parts must be present; a name without a date of birth, or a date without both
        // names, is not a valid lookup and gets an empty Ok result.
        bool hasNameDob = normalizedFirst is not null && normalizedLast is not null && dateOfBirth.HasValue;
        if (!hasId && !hasNameDob)
        {
            return new RecentVisitsOutcome(RecentVisitsStatus.Ok, Array.Empty<RecentVisitEntry>());
        }

        // With no serial there is no key to authenticate with, so the lookup is reported as
        // Unavailable rather than as an empty history.
        if (_options.NormalizedSerial.IsEmpty)
        {
            return Unavailable;
        }

        string serial = _options.NormalizedSerial.Value;
        string url = BuildUrl(serial, normalizedId, normalizedFirst, normalizedLast, dateOfBirth, maxResults, excludeSessionId);

        try
        {
            HttpClient http = _httpFactory.CreateClient("CloudApi");
            using HttpRequestMessage request = new(HttpMethod.Get, url);
            // The serial doubles as the bridge key and goes in a header; it also appears in the
            // query string built above, so the URL should not be logged either.
            request.Headers.TryAddWithoutValidation("X-Bridge-Key", serial);

            using HttpResponseMessage response = await http.SendAsync(request, ct).ConfigureAwait(false);

            // Checked before the general non-success test so a missing endpoint gets its own log
            // message; both paths return the same Unavailable outcome.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // Expected interim state while the endpoint is not deployed —
                // keep the screen usable and say that history is not verified.
                _logger.LogWarning(
                    "profile_recent_visits.php not deployed (404); LAST 5 VISITS unavailable");
                return Unavailable;
            }

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "profile_recent_visits.php returned HTTP {Status}; LAST 5 VISITS unavailable",
                    (int)response.StatusCode);
                return Unavailable;
            }

            string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A 2xx alone is not enough; Parse may still turn the body into Unavailable.
            return Parse(body, maxResults);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's own cancellation is the only exception passed to the caller; this catch must stay ahead
            // of the general one, or a cancelled lookup would be reported as Unavailable.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "profile_recent_visits.php call failed; LAST 5 VISITS unavailable");
            return Unavailable;
        }
    }

    private string BuildUrl(
        string serial,
        string? idNumber,
        string? firstName,
        string? lastName,
        DateOnly? dateOfBirth,
        int maxResults,
        string? excludeSessionId)
    {
        // The limit is formatted with the invariant culture so the number never picks up
        // culture-specific characters.
        string url =
            $"{_options.ApiBase}/bridge/profile_recent_visits.php" +
            $"?serial={Uri.EscapeDataString(serial)}" +
            $"&limit={maxResults.ToString(CultureInfo.InvariantCulture)}";

        // The ID and the name/date fields are each sent whenever present, so a caller that
        // supplies both sends both and leaves the choice of lookup to the cloud.
        if (idNumber is not null)
        {
            url += "&id_number=" + Uri.EscapeDataString(idNumber);
        }

        if (firstName is not null)
        {
            url += "&first_name=" + Uri.EscapeDataString(firstName);
        }

        if (lastName is not null)
        {
            url += "&last_name=" + Uri.EscapeDataString(lastName);
        }

        if (dateOfBirth.HasValue)
        {
            // The date is sent in ISO form, e.g. 1984-03-07, no matter what culture the station
            // runs under.
            url += "&dob=" + Uri.EscapeDataString(dateOfBirth.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        if (!string.IsNullOrWhiteSpace(excludeSessionId))
        {
            url += "&exclude_session_id=" + Uri.EscapeDataString(excludeSessionId);
        }

        return url;
    }

    /// <summary>
    /// Parses the contract envelope into the DTO, ignoring additive cloud fields. An
    /// <c>ok:false</c> envelope or an unparseable/misshapen body resolves to
    /// <see cref="Unavailable"/> — a successful HTTP status alone never proves the block.
    /// Visits are already newest-first per the contract; rows the DTO cannot represent
    /// (non-object items, missing or unparseable timestamp) are skipped individually so
    /// one bad row does not lose an otherwise valid history.
    /// </summary>
    internal static RecentVisitsOutcome Parse(string body, int maxResults)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return Unavailable;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Unavailable;
            }

            // Only a literal false fails the envelope; a missing or non-boolean "ok" is accepted.
            if (root.TryGetProperty("ok", out JsonElement okEl) &&
                okEl.ValueKind == JsonValueKind.False)
            {
                return Unavailable;
            }

            List<RecentVisitEntry> visits = new();
            // A missing or non-array "visits" yields Ok with an empty list, not Unavailable.
            if (root.TryGetProperty("visits", out JsonElement visitsEl) &&
                visitsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in visitsEl.EnumerateArray())
                {
                    // The count is checked before each row, so no more than maxResults valid rows
                    // are kept; skipped rows do not count toward the limit.
                    if (visits.Count >= maxResults)
                    {
                        break;
                    }

                    if (item.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    RecentVisitEntry? entry = ParseRow(item);
                    if (entry is not null)
                    {
                        visits.Add(entry);
                    }
                }
            }

            return new RecentVisitsOutcome(RecentVisitsStatus.Ok, visits);
        }
        catch (JsonException)
        {
            return Unavailable;
        }
    }

    private static RecentVisitEntry? ParseRow(JsonElement item)
    {
        // A row without a parseable UTC timestamp is dropped, since a visit cannot be shown
        // without a time.
        if (!item.TryGetProperty("visited_at_utc", out JsonElement visitedEl) ||
            visitedEl.ValueKind != JsonValueKind.String ||
            !DateTime.TryParse(
                visitedEl.GetString(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out DateTime visitedUtc))
        {
            return null;
        }

        // The value is read as UTC and converted to station local time for display; e.g.
        // "2024-01-01T12:00:00Z" on a UTC+2 station becomes 14:00 local.
        DateTime visitedAt = DateTime.SpecifyKind(visitedUtc, DateTimeKind.Utc).ToLocalTime();

        return new RecentVisitEntry(
            SessionId: GetString(item, "session_id") ?? string.Empty,
            ScanTimeLocal: visitedAt,
            Verdict: GetString(item, "verdict"),
            // scanner_family is the contract's station-independent label;
            // station_name is used only when the cloud sends no structured label.
            ScannerFamily: GetString(item, "scanner_family") ?? GetString(item, "station_name"),
            IdNumber: null);
    }

    private static string? GetString(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;

    private static string? Trim(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
