using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Background service that pulls operational settings from the Cloud once on
/// startup and then every 15 minutes.
///
/// Ported from legacy settings_sync.py sync_all() + sync_min_age():
///   GET /bridge/min_age_get.php returns { ok, min_age_alert_enabled, min_age_threshold }
///
/// On success the snapshot is stored in CurrentSettings as an immutable record
/// swap (lock-free for readers). On failure the last-good snapshot is retained
/// and ConsecutiveFailures is incremented so the health endpoint can expose a
/// WARN status without the service crashing.
/// </summary>
public sealed class SettingsSyncService : BackgroundService
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudClientOptions _cloudOptions;
    private readonly ILogger<SettingsSyncService> _logger;
    /// <summary>
    /// Full sync cadence; the loop also re-arms the min-age timer whenever this fires.
    /// </summary>
    private readonly TimeSpan _syncInterval      = TimeSpan.FromMinutes(15);
    private readonly TimeSpan _minAgeRefreshInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Minimum gap between min-age attempts, measured from the last attempt whether it succeeded or
    /// failed.
    /// </summary>
    private readonly TimeSpan _minAgeThrottle   = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Single-slot gate so only one min-age pull runs at a time; the throttle is re-checked inside
    /// it.
    /// </summary>
    private readonly SemaphoreSlim _minAgeSyncGate = new(1, 1);
    /// <summary>
    /// MinValue makes the first throttle check pass at once, since the elapsed time is huge.
    /// </summary>
    private DateTime _lastMinAgeSyncAttemptUtc = DateTime.MinValue;

    /// <summary>
    /// Timestamp (UTC) of the most recent <c>min_age_get.php</c> attempt,
    /// success or failure.
    /// Exposed for tests and diagnostics.
    /// </summary>
    public DateTime LastMinAgeSyncAttemptUtc => _lastMinAgeSyncAttemptUtc;

    /// <summary>
    /// Number of consecutive min-age pull failures since the last success.
    /// Resets to 0 on any successful sync.
    /// </summary>
    public int ConsecutiveFailures { get; private set; }

    /// <summary>
    /// Effective <c>min_age</c> the age gate should use right now: the
    /// alert-disabled cascade is already folded into <see cref="Current.MinAgeThreshold"/>
    /// by <see cref="SyncMinAgeAsync"/> (stored as 0 when disabled). Exposed
    /// as a named property so policy call sites read intent, not a
    /// record-field hop.
    /// </summary>
    public int EffectiveMinAge => Current.MinAgeThreshold;

    /// <summary>
    /// True once a Cloud min-age response has been applied to
    /// <see cref="Current"/> — this process lifetime or a prior one (see the
    /// persisted-cache restore below). False while <see cref="Current"/> is
    /// still the all-defaults snapshot — lets policy distinguish
    /// "Cloud said no alert" from "Cloud hasn't been reached yet" when no
    /// restored cache exists.
    /// </summary>
    public bool HasMinAgeFromCloud { get; private set; }

    // Immutable reference swapped atomically; readers grab the snapshot via `Current`.
    public SyncedSettings Current { get; private set; } = new();
    public DateTime LastSyncUtc    { get; private set; } = DateTime.MinValue;

    /// <summary>
    /// On-disk home of the last good Cloud min-age snapshot, so a
    /// service restart while the Cloud connection is down does not fall back
    /// to <see cref="SyncedSettings"/>' all-defaults constructor (which runs
    /// legacy <c>MinAgeThreshold=21</c>) and silently strip enforcement that
    /// was previously established. <c>%ProgramData%\QuaroTro\</c> already
    /// exists (created by the installer) and already hosts other cross-
    /// session state (e.g. <c>duration-override-count.json</c>), so this is
    /// not a new directory.
    /// </summary>
    private readonly string _persistPath;
    /// <summary>
    /// Serializes the startup load and later writes of the persisted file within this instance.
    /// </summary>
    private readonly object _persistLock = new();

    /// <summary>
    /// Shared by read and write so the camelCase property names on disk round-trip through
    /// PersistedMinAge.
    /// </summary>
    private static readonly JsonSerializerOptions PersistOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public SettingsSyncService(
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> cloudOptions,
        ILogger<SettingsSyncService> logger)
        : this(httpFactory, cloudOptions, logger, ResolveDefaultPersistPath()) { }

    // Internal (not public) so unit tests can point persistence at a temp
    // path without racing against, or touching, the live
    // %ProgramData%\QuaroTro\synced-settings.json a user's real bridge
    // process might be using at the same time.
    internal SettingsSyncService(
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> cloudOptions,
        ILogger<SettingsSyncService> logger,
        string persistPath)
    {
        _httpFactory = httpFactory;
        _cloudOptions = cloudOptions.Value;
        _logger = logger;
        _persistPath = persistPath;
        // Runs before any sync so Current starts from the last persisted snapshot when one exists,
        // not from the record defaults.
        LoadPersistedMinAge();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("SettingsSyncService started");

        try
        {
            // Initial sync immediately on startup
            await SyncAllAsync(stoppingToken);

            // Steady-state cadence: min_age refreshes every 60s so a
            // first-minute app install is covered; the full ApplyProfile sync
            // stays at the original 15-minute cadence. Loop wakes on whichever
            // expires sooner and fires only the work that's actually due.
            var minAgeNext   = DateTime.UtcNow + _minAgeRefreshInterval;
            // Both deadlines start from startup; the first wake is the min-age one, 60s later.
            var settingsNext = DateTime.UtcNow + _syncInterval;

            while (!stoppingToken.IsCancellationRequested)
            {
                var now = DateTime.UtcNow;
                // Sleep until the earlier deadline. With 1 and 15 minutes, the loop wakes about
                // every minute.
                var wakeAt = minAgeNext < settingsNext ? minAgeNext : settingsNext;
                var wait = wakeAt - now;
                // A zero or negative wait means a deadline has already passed, so the loop runs
                // the due work without sleeping.
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait, stoppingToken);

                now = DateTime.UtcNow;

                if (now >= minAgeNext)
                {
                    await TrySyncMinAgeAsync(stoppingToken).ConfigureAwait(false);
                    // The next deadline counts from the wake time, not from when the work ends, so
                    // a slow pull does not push the schedule back by its own length.
                    minAgeNext = now + _minAgeRefreshInterval;
                }
                if (now >= settingsNext)
                {
                    await SyncAllAsync(stoppingToken).ConfigureAwait(false);
                    // Both timers are re-armed after a full sync. A min-age pull due in the same
                    // wake has already run above, so the timer is not fired a second time.
                    settingsNext = now + _syncInterval;
                    // A successful/attempted min-age refresh already carries the
                    // bulk sync's piggybacked values, so reset the min-age timer
                    // rather than double-firing back-to-back.
                    minAgeNext = now + _minAgeRefreshInterval;
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Expected on host shutdown — suppress unhandled cancellation noise.
        }
    }

    /// <summary>
    /// Transport-error-only retry around the existing single-pair
    /// <c>min_age_get</c> pull. Throttled to at most 1 attempt per
    /// <see cref="_minAgeThrottle"/>; the throttle is measured from the last
    /// <i>attempt</i>, not the last success, so a 401/timeout path can still
    /// retry after 30s rather than waiting out a whole 60s cycle.
    /// </summary>
    /// <remarks>
    /// <paramref name="hotPathTimeout"/>, when non-null and >0,
    /// CancelAfter()s an internal linked CTS so a stuck Cloud read can't
    /// stall the caller — the fresh-install /enroll write path passes 2s,
    /// since that caller is already connecting to the Cloud. The
    /// background 60s sync does NOT pass one: a non-positive value is
    /// ignored (no timeout applied), never clamped to a 1ms-instant abort.
    /// </remarks>
    public async Task<bool> TrySyncMinAgeAsync(CancellationToken ct, TimeSpan? hotPathTimeout = null)
    {
        // The serial doubles as the X-Bridge-Key header; until it is set, no call is made and
        // false is returned without counting a failure.
        if (_cloudOptions.NormalizedSerial.IsEmpty)
        {
            _logger.LogDebug("TrySyncMinAgeAsync skipping — awaiting activation (BG-20)");
            return false;
        }

        // Cheap check outside the gate so throttled callers do not queue on the semaphore.
        if (DateTime.UtcNow - _lastMinAgeSyncAttemptUtc < _minAgeThrottle)
            return false;

        await _minAgeSyncGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-check inside the gate — a concurrent call may have just updated it.
            if (DateTime.UtcNow - _lastMinAgeSyncAttemptUtc < _minAgeThrottle)
                return false;

            // Stamped before the request so a failing or hanging attempt still starts the 30s
            // throttle window.
            _lastMinAgeSyncAttemptUtc = DateTime.UtcNow;

            // Optional hot-path (StartEncodingForIDAsync)
            // cap. Linked CTS so an explicit (hotPathTimeout > 0) timeout
            // bounds this attempt while still honoring the caller's own
            // cancellation.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Zero, negative or null means no timeout. For example, 2s caps the hot-path attempt
            // while the caller's token still applies.
            if (hotPathTimeout is { } t && t > TimeSpan.Zero)
                linkedCts.CancelAfter(t);
            var syncToken = linkedCts.Token;

            try
            {
                await SyncMinAgeAsync(syncToken).ConfigureAwait(false);
                ConsecutiveFailures = 0;
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Host shutdown — let it propagate so the loop can exit cleanly.
                throw;
            }
            catch (Exception ex)
            {
                // Transport error — keep the last-good snapshot (SyncMinAgeAsync
                // only swaps Current on a successful response) and surface the
                // failure. Never fail the Bridge on a Cloud outage.
                ConsecutiveFailures++;
                _logger.LogWarning(ex, "min-age pull failed (consecutive={Count}); retaining last-good threshold until next sync", ConsecutiveFailures);
                return false;
            }
        }
        finally
        {
            _minAgeSyncGate.Release();
        }
    }

    // -------------------------------------------------------------------------
    // Cloud API calls
    // -------------------------------------------------------------------------

    internal async Task SyncAllAsync(CancellationToken ct)
    {
        if (_cloudOptions.NormalizedSerial.IsEmpty)
        {
            _logger.LogDebug("SettingsSyncService skipping sync — awaiting activation (BG-20)");
            return;
        }

        try
        {
            // Any exception from the pull lands in the catch below, so LastSyncUtc moves only on
            // success.
            await SyncMinAgeAsync(ct);

            ConsecutiveFailures = 0;
            LastSyncUtc = DateTime.UtcNow;
            _logger.LogDebug("Settings sync completed");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown cancellation propagates so ExecuteAsync's filtered catch can end the loop.
            throw;
        }
        catch (Exception ex)
        {
            // Shares the counter with TrySyncMinAgeAsync, so failures from both paths add up until
            // either succeeds.
            ConsecutiveFailures++;
            _logger.LogWarning(ex, "Settings sync failed (consecutive: {Count})", ConsecutiveFailures);
        }
    }

    private async Task SyncMinAgeAsync(CancellationToken ct)
    {
        var client = _httpFactory.CreateClient("CloudApi");
        var url    = $"{_cloudOptions.ApiBase}/bridge/min_age_get.php";

        using var request  = new HttpRequestMessage(HttpMethod.Get, url);
        AddBridgeKeyHeader(request);
        using var response = await client.SendAsync(request, ct);
        // A non-success status throws before any field of Current is touched.
        response.EnsureSuccessStatusCode();

        using var doc  = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var       root = doc.RootElement;

        // A body that is not an object, or whose ok is missing or not literally true, changes
        // nothing and still counts as success for the callers.
        if (!root.ValueKind.Equals(JsonValueKind.Object) || !root.TryGetProperty("ok", out var okEl) || okEl.ValueKind != JsonValueKind.True)
        {
            _logger.LogDebug("min_age_get returned ok=false; keeping last-good snapshot");
            return;
        }

        // A missing field keeps the previous value. The enabled flag is applied first because the
        // threshold below depends on it.
        if (root.TryGetProperty("min_age_alert_enabled", out var enabledEl))
            Current = Current with { MinAgeAlertEnabled = ReadBool(enabledEl) };

        if (root.TryGetProperty("min_age_threshold", out var thresholdEl) &&
            thresholdEl.ValueKind == JsonValueKind.Number &&
            thresholdEl.TryGetInt32(out var thresh))
        {
            // Stores 0 when alerts are disabled, e.g. enabled=false with threshold 18 gives 0. If
            // the threshold field is absent, the old threshold stays even when enabled becomes
            // false.
            Current = Current with { MinAgeThreshold = Current.MinAgeAlertEnabled ? thresh : 0 };
        }

        // Set whenever ok is true, even if neither field was present.
        HasMinAgeFromCloud = true;
        PersistMinAge();
    }

    /// <summary>
    /// Resolves the live default persist path. Factored out of
    /// the 2-arg public constructor so a unit test can construct a service,
    /// construct it a second time (simulating a restart), and confirm the
    /// second instance reads the first's persisted snapshot back.
    /// </summary>
    internal static string ResolveDefaultPersistPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaroTro",
            "synced-settings.json");

    /// <summary>
    /// Restores the last-good Cloud min-age snapshot from disk at
    /// construction time, before the first <see cref="SyncMinAgeAsync"/>
    /// response lands — so a service restart while the Cloud connection is
    /// down does not fall back to
    /// <see cref="SyncedSettings"/>' all-defaults <c>MinAgeThreshold=21</c>
    /// and bypass operator-established enforcement. Best-effort — any
    /// read/parse error is logged and swallowed; defaults remain in effect.
    /// </summary>
    private void LoadPersistedMinAge()
    {
        try
        {
            lock (_persistLock)
            {
                if (!File.Exists(_persistPath)) return;
                var json = File.ReadAllText(_persistPath);
                if (string.IsNullOrWhiteSpace(json)) return;
                var persisted = JsonSerializer.Deserialize<PersistedMinAge>(json, PersistOptions);
                if (persisted is null) return;

                // Applies the same rule as a live sync: threshold 0 when disabled, whatever the
                // file holds.
                Current = Current with
                {
                    MinAgeThreshold    = persisted.MinAgeAlertEnabled ? persisted.MinAgeThreshold : 0,
                    MinAgeAlertEnabled = persisted.MinAgeAlertEnabled,
                };
                HasMinAgeFromCloud = true;
            }
            _logger.LogInformation(
                "Restored last Cloud min-age from disk (enabled={Enabled})",
                Current.MinAgeAlertEnabled);
        }
        catch (Exception ex)
        {
            // Only the file name is logged, not the full path.
            _logger.LogWarning(
                ex,
                "Failed to restore persisted min-age from {Path}; using defaults until next Cloud sync",
                Path.GetFileName(_persistPath));
        }
    }

    /// <summary>
    /// Best-effort write of the current (cascaded — 0 when
    /// disabled) min-age snapshot. Called once after the Cloud's
    /// authoritative response has been parsed and applied to
    /// <see cref="Current"/>.
    /// </summary>
    private void PersistMinAge()
    {
        try
        {
            lock (_persistLock)
            {
                var dir = Path.GetDirectoryName(_persistPath);
                // Creates the folder on first write if it does not exist yet.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var payload = new PersistedMinAge
                {
                    // Store the cascaded value (0 when disabled) so a restart
                    // restores the exact "no alert" state a live sync would
                    // have produced, without re-deriving the cascade.
                    MinAgeThreshold    = Current.MinAgeThreshold,
                    MinAgeAlertEnabled = Current.MinAgeAlertEnabled,
                    LastMinAgeSyncUtc  = DateTime.UtcNow,
                };
                var json = JsonSerializer.Serialize(payload, PersistOptions);

                // Tmp-file + File.Replace/Move so a crash mid-write can't
                // leave a truncated json behind for the next startup's load.
                var tmp = _persistPath + ".tmp";
                // Write to the .tmp file first, then swap it in. File.Replace needs an existing
                // target, so the first save uses File.Move.
                File.WriteAllText(tmp, json);
                if (File.Exists(_persistPath))
                    File.Replace(tmp, _persistPath, null);
                else
                    File.Move(tmp, _persistPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist Cloud min-age snapshot to {Path}", Path.GetFileName(_persistPath));
        }
    }

    private void AddBridgeKeyHeader(HttpRequestMessage request)
        => request.Headers.TryAddWithoutValidation("X-Bridge-Key", _cloudOptions.NormalizedSerial.Value);

    private static bool ReadBool(JsonElement el)
    {
        // Reads a loosely typed flag: true, "1", "true", "True", or any nonzero Int32 is true.
        // Anything else, including "yes" or 1.5, reads as false.
        return el.ValueKind switch
        {
            JsonValueKind.True   => true,
            JsonValueKind.False  => false,
            JsonValueKind.String => el.GetString() is "1" or "true" or "True",
            JsonValueKind.Number => el.TryGetInt32(out var n) && n != 0,
            _ => false
        };
    }
}

/// <summary>
/// Internal (not part of the public API) — the exact JSON shape written to /
/// read from <c>%ProgramData%\QuaroTro\synced-settings.json</c>.
/// </summary>
internal sealed record PersistedMinAge
{
    public int MinAgeThreshold { get; init; }
    public bool MinAgeAlertEnabled { get; init; }
    public DateTime LastMinAgeSyncUtc { get; init; }
}

/// <summary>
/// Immutable snapshot of settings fetched from the Cloud. Replaced atomically
/// on each successful sync — readers access via <see cref="SettingsSyncService.Current"/>
/// without locking because record reference assignment is atomic on .NET.
/// </summary>
public sealed record SyncedSettings
{
    /// <summary>Effective age threshold — 0 means age enforcement is disabled.</summary>
    public int MinAgeThreshold { get; init; } = 21;

    /// <summary>Whether the Cloud has age-alert enabled. When false, threshold is forced to 0.</summary>
    public bool MinAgeAlertEnabled { get; init; } = true;
}
