/*
 * Looks up people on a cloud portal by ID number, fetching either their notes or their profile ID
 * over HTTP GET. Both calls build their URL from the same derived base path and send the
 * configured serial twice, as a query parameter and as the X-Bridge-Key header. Each call turns
 * the JSON reply into a result record. Any error, including cancellation by the caller, is logged
 * and returned as an unsuccessful result rather than thrown.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

public sealed class CloudPortalService : ICloudProfileLookup
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudClientOptions _options;
    private readonly ILogger<CloudPortalService> _logger;

    public CloudPortalService(IHttpClientFactory httpFactory, IOptions<CloudClientOptions> options, ILogger<CloudPortalService> logger)
    {
        _httpFactory = httpFactory;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Strips a trailing "/api" or "/api/" in any letter case, then appends "/cloudSystem". For
    /// example, "…/svc/API/" becomes "…/svc/cloudSystem", while "…/apis" is left whole and becomes
    /// "…/apis/cloudSystem".
    /// </summary>
    private string CloudSystemBase => Regex.Replace(_options.ApiBase, "/api/?$", "", RegexOptions.IgnoreCase) + "/cloudSystem";

    /// <summary>
    /// Returns Success true only when the reply's "ok" field is true. The notes list is filled from
    /// the reply either way.
    /// </summary>
    public async Task<NotesResult> GetNotesAsync(string idNumber, string? firstName = null, string? lastName = null, string? dateOfBirth = null, CancellationToken ct = default)
    {
        var client = _httpFactory.CreateClient("CloudApi");
        // GET /api/get_notes.php?id_number={idNumber}&serial={serial}[&first_name=…&last_name=…&dob=…]
        // The first/last-name and DOB arguments are optional and are only
        // appended when present.
        var url = $"{CloudSystemBase}/api/get_notes.php?id_number={Uri.EscapeDataString(idNumber)}&serial={Uri.EscapeDataString(_options.NormalizedSerial.Value)}";
        // IsNullOrEmpty means an empty string is treated like null and adds no parameter.
        if (!string.IsNullOrEmpty(firstName)) url += $"&first_name={Uri.EscapeDataString(firstName)}";
        if (!string.IsNullOrEmpty(lastName))  url += $"&last_name={Uri.EscapeDataString(lastName)}";
        if (!string.IsNullOrEmpty(dateOfBirth)) url += $"&dob={Uri.EscapeDataString(dateOfBirth)}";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("X-Bridge-Key", _options.NormalizedSerial.Value);
            using var response = await client.SendAsync(request, ct);
            // A non-2xx status throws here and ends in the general catch, giving an empty failed
            // result.
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            // A missing "ok" counts as false. A non-boolean "ok" makes GetBoolean throw, which is
            // handled by the general catch.
            var ok = root.TryGetProperty("ok", out var okProp) && okProp.GetBoolean();
            var notes = new List<PortalNote>();
            if (root.TryGetProperty("notes", out var notesProp) && notesProp.ValueKind == JsonValueKind.Array)
            {
                foreach (var n in notesProp.EnumerateArray())
                {
                    var text = n.TryGetProperty("text", out var t) ? t.GetString() : null;
                    var author = n.TryGetProperty("author", out var a) ? a.GetString() : null;
                    var when = n.TryGetProperty("when", out var w) ? w.GetString() : null;
                    // A note is dropped when its "text" is missing or JSON null. "author" and
                    // "when" may be null.
                    if (text is not null)
                        notes.Add(new PortalNote(text, author, when));
                }
            }
            // A reply with ok=false still returns any notes it carried, along with a fixed error
            // message.
            return new NotesResult(ok, notes, ok ? null : "Server returned ok=false");
        }
        catch (OperationCanceledException oce) when (ct.IsCancellationRequested)
        {
            // Only the first four characters of the ID are logged. Math.Min keeps the slice in
            // range when the ID is shorter.
            _logger.LogDebug(oce, "Get notes cancelled by caller for id={IdPrefix}...", idNumber[..Math.Min(4, idNumber.Length)]);
            return new NotesResult(false, new List<PortalNote>(), oce.Message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Get notes failed for id={IdPrefix}...", idNumber[..Math.Min(4, idNumber.Length)]);
            return new NotesResult(false, new List<PortalNote>(), ex.Message);
        }
    }

    /// <summary>
    /// Follows the same request and error pattern as GetNotesAsync, but reads a single "profile_id"
    /// instead of a list.
    /// </summary>
    public async Task<ProfileResult> FindProfileAsync(string idNumber, CancellationToken ct)
    {
        var client = _httpFactory.CreateClient("CloudApi");
        var url = $"{CloudSystemBase}/api/find_profile.php?id_number={Uri.EscapeDataString(idNumber)}" +
                  $"&serial={Uri.EscapeDataString(_options.NormalizedSerial.Value)}";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("X-Bridge-Key", _options.NormalizedSerial.Value);
            using var response = await client.SendAsync(request, ct);
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            var ok = root.TryGetProperty("ok", out var okProp) && okProp.GetBoolean();
            string? profileId = null;
            if (root.TryGetProperty("profile_id", out var pidProp))
            {
                // A string ID is kept as it is. An integer such as 12345 becomes "12345" in
                // invariant culture. A number that does not fit Int64, such as 1.5, falls back to
                // its raw JSON text. Any other kind yields null.
                profileId = pidProp.ValueKind switch
                {
                    JsonValueKind.String => pidProp.GetString(),
                    JsonValueKind.Number => pidProp.TryGetInt64(out var n) ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : pidProp.GetRawText(),
                    _ => null
                };
            }
            // ProfileId can be set even when ok is false, since the two fields are read
            // separately.
            return new ProfileResult(ok, profileId, ok ? null : "Server returned ok=false");
        }
        catch (OperationCanceledException oce) when (ct.IsCancellationRequested)
        {
            _logger.LogDebug(oce, "Find profile cancelled by caller for id={IdPrefix}...", idNumber[..Math.Min(4, idNumber.Length)]);
            return new ProfileResult(false, null, oce.Message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Find profile failed for id={IdPrefix}...", idNumber[..Math.Min(4, idNumber.Length)]);
            return new ProfileResult(false, null, ex.Message);
        }
    }
}

/// <summary>
/// CreatedAt holds the note's "when" string exactly as the server sent it; it is not parsed.
/// </summary>
public sealed record PortalNote(string Text, string? Author, string? CreatedAt);
public sealed record NotesResult(bool Success, List<PortalNote> Notes, string? ErrorMessage);
public sealed record ProfileResult(bool Success, string? ProfileId, string? ErrorMessage);
