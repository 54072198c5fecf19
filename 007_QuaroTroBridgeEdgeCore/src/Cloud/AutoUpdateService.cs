using System.Reflection;
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Checks for Bridge Edge updates.
/// Supports:
/// 1. Manual check (GET of the configured update manifest)
/// 2. Forced update via force flag in the update response
/// </summary>
public sealed class AutoUpdateService
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudClientOptions _options;
    private readonly UpdateOptions _updateOptions;
    private readonly ILogger<AutoUpdateService> _logger;

    public AutoUpdateService(
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> options,
        ILogger<AutoUpdateService> logger,
        IOptions<UpdateOptions>? updateOptions = null)
    {
        _httpFactory = httpFactory;
        _options = options.Value;
        // Without configured UpdateOptions a default instance is used, so ManifestPath falls back
        // to its default.
        _updateOptions = updateOptions?.Value ?? new UpdateOptions();
        _logger = logger;
    }

    /// <summary>Get the current Bridge Edge version (major.minor).</summary>
    public static string GetCurrentVersion()
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        return version?.ToString(2) ?? "0.0";
    }

    /// <summary>Check for available updates from the cloud API.</summary>
    public Task<EdgeUpdateResult> CheckEdgeUpdateAsync(CancellationToken ct)
        => CheckEdgeUpdateAsync(GetCurrentVersion(), ct);

    /// <summary>
    /// Check for available updates from the cloud API, comparing against an
    /// explicitly supplied current version.
    /// </summary>
    /// <remarks>
    /// All-or-nothing semantics:
    /// <list type="bullet">
    ///   <item>Network/HTTP failures return <see cref="EdgeUpdateResult"/> with
    ///   <c>Success=false</c> and no fabricated <c>LatestVersion</c>.</item>
    ///   <item>Parse failures of either side keep the machine on the manual
    ///   download path (<c>UpdateAvailable=false</c>); we never silently bump a
    ///   running install on a malformed response shape.</item>
    ///   <item>An update is reported only when the parsed latest version is
    ///   strictly greater than the parsed current version.</item>
    ///   <item>An explicit <c>force</c> flag in the response is honoured,
    ///   otherwise forced update is inferred when <c>currentVersion</c> parses
    ///   below the parsed <c>min_version</c>.</item>
    /// </list>
    /// </remarks>
    public async Task<EdgeUpdateResult> CheckEdgeUpdateAsync(string currentVersion, CancellationToken ct)
    {
        // Build the URL relative to ApiBase. Both are user-configurable
        // (carrying formatting/trailing-slash quirks of their own), so
        // normalise both sides before concatenating \u2014 otherwise we produce
        // subtle URL bugs like "//edge-cdn/etc/edge-update-version.json".
        var normalisedBase = _options.ApiBase.TrimEnd('/');
        if (normalisedBase.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
        {
            normalisedBase = normalisedBase[..^"/api".Length];
        }
        var manifest = _updateOptions.ManifestPath.TrimStart('/');
        var url = normalisedBase.TrimEnd('/') + "/" + manifest;
        var client = _httpFactory.CreateClient("CloudApi");

        try
        {
            using var response = await client.GetAsync(url, ct);
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // GetString throws when a field is present but neither a string nor null, so a
            // non-string "version" fails the whole check through the catch.
            var latest      = root.TryGetProperty("version",       out var v)  ? v.GetString()  : null;
            var downloadUrl = root.TryGetProperty("download_url",  out var du) ? du.GetString() : null;
            var releaseNotes= root.TryGetProperty("release_notes", out var rn) ? rn.GetString() : null;
            var minVersion  = root.TryGetProperty("min_version",   out var mv) ? mv.GetString() : null;
            var checksum    = root.TryGetProperty("sha256",        out var cs) ? cs.GetString() : null;
            // Optional: SHA-256 of the EULA text the cloud says this release
            // requires. Absent field means "no requirement".
            var eulaSha256  = root.TryGetProperty("eula_sha256",   out var es) ? es.GetString() : null;
            // Optional update policy. When present, the cloud response can
            // explicitly mark the release as mandatory regardless of where
            // currentVersion sits relative to min_version. The compare logic
            // below also infers forced status from min_version, so this flag
            // is strictly additive — useful when ops want to force a rollout
            // without changing the floor.
            var force       = root.TryGetProperty("force",         out var f)  && f.ValueKind == JsonValueKind.True;

            var (available, forced) = Evaluate(currentVersion, latest, minVersion, force);

            _logger.LogInformation(
                "Edge update check: current={Current}, latest={Latest}, updateAvailable={Available}, forced={Forced}",
                currentVersion, latest, available, forced);

            return new EdgeUpdateResult(
                CheckSucceeded: true,
                UpdateAvailable: available,
                Forced: forced,
                CurrentVersion: currentVersion,
                LatestVersion: latest,
                DownloadUrl: downloadUrl,
                ReleaseNotes: releaseNotes,
                ErrorMessage: null,
                Sha256: checksum,
                EulaSha256: eulaSha256);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Edge update check failed");
            // On failure nothing from the response is reported, so callers cannot act on a partly
            // read manifest.
            return new EdgeUpdateResult(
                CheckSucceeded: false,
                UpdateAvailable: false,
                Forced: false,
                CurrentVersion: currentVersion,
                LatestVersion: null,
                DownloadUrl: null,
                ReleaseNotes: null,
                ErrorMessage: ex.Message,
                Sha256: null,
                EulaSha256: null);
        }
    }

    /// <summary>
    /// Pure comparison step. Returns whether an update is available and whether
    /// it should be applied immediately. <c>force=true</c> always wins;
    /// otherwise the update is forced when <c>min_version</c> is set and our
    /// current version is below it.
    /// </summary>
    internal static (bool Available, bool Forced) Evaluate(
        string currentVersion,
        string? latestVersion,
        string? minVersion,
        bool forceFlag)
    {
        if (!TryParseVersion(currentVersion, out var current) ||
            !TryParseVersion(latestVersion, out var latest))
        {
            // An unparsable current or latest version reports no update and not forced, even when
            // the force flag is set.
            return (false, false);
        }

        // Equal versions are not an update, and a downgrade is never offered; force only applies
        // once latest is strictly newer.
        if (latest <= current) return (false, false);

        // A missing or unparsable min_version never forces; e.g. current 1.2, min 1.3, latest 1.4
        // gives (true, true).
        bool minimumForced = TryParseVersion(minVersion, out var minimum) && current < minimum;
        return (true, forceFlag || minimumForced);
    }

    /// <summary>
    /// Normalises a version string so it can be parsed by
    /// <see cref="Version.TryParse(string?, out Version?)"/>. Appending
    /// <c>.0</c> when no dot is present lets single-component versions like
    /// <c>1</c> parse and compare with the two-component versions reported by
    /// <see cref="GetCurrentVersion"/>.
    /// </summary>
    private static bool TryParseVersion(string? value, out Version version)
    {
        // The out value is 0.0 on every failure path, but callers only use it when the method
        // returns true.
        version = new Version(0, 0);
        if (string.IsNullOrWhiteSpace(value)) return false;

        var trimmed = value.Trim();
        // "1" becomes "1.0" so Version.TryParse accepts it; "v1" still fails because it gains ".0"
        // but remains non-numeric.
        if (!trimmed.Contains('.')) trimmed += ".0";

        if (Version.TryParse(trimmed, out var parsed) && parsed is not null)
        {
            version = parsed;
            return true;
        }

        return false;
    }
}
