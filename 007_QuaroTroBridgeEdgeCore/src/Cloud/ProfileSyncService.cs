using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Storage;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>How the last profile sync cycle ended.</summary>
public enum ProfileSyncOutcome
{
    /// <summary>No cycle has finished yet.</summary>
    None,
    Success,
    /// <summary>The cloud has no <c>bridge_profile_list.php</c> route (HTTP 404).</summary>
    EndpointMissing,
    Failed,
}

/// <summary>Where the profile sync keeps its "changed since" cursor between runs.</summary>
public interface IProfileSyncStateStore
{
    DateTime? LoadCursorUtc();

    void SaveCursorUtc(DateTime cursorUtc);
}

/// <summary>The cursor as a small JSON file beside the other machine-wide state.</summary>
public sealed class ProfileSyncStateStore : IProfileSyncStateStore
{
    private readonly string _path;
    private readonly ILogger<ProfileSyncStateStore> _logger;

    public ProfileSyncStateStore(ILogger<ProfileSyncStateStore> logger)
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaroTro", "profile_sync_state.json"), logger)
    {
    }

    internal ProfileSyncStateStore(string path, ILogger<ProfileSyncStateStore> logger)
    {
        _path = path;
        _logger = logger;
    }

    public DateTime? LoadCursorUtc()
    {
        try
        {
            // No file means no cursor yet; the sync then starts from the beginning.
            if (!File.Exists(_path))
                return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(_path));
            // A timestamp with no offset is taken as UTC; one with an offset is converted to UTC.
            return doc.RootElement.TryGetProperty("cursor_utc", out var cursor)
                   && DateTime.TryParse(cursor.GetString(), CultureInfo.InvariantCulture,
                       DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value)
                ? value
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            // A cursor_utc that is not a JSON string makes GetString throw
            // InvalidOperationException, handled here with read and parse failures.
            _logger.LogWarning(ex, "Profile sync cursor unreadable; the next sync starts from scratch");
            return null;
        }
    }

    public void SaveCursorUtc(DateTime cursorUtc)
    {
        // Write failures are not caught here; RunCycleAsync records the cycle as Failed.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["cursor_utc"] = cursorUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
        }));
    }
}

/// <summary>
/// Keeps the local profile catalog (gallery pre-population) in step with the cloud: every
/// <see cref="Interval"/> it pages through <c>bridge_profile_list.php</c> from the last cursor,
/// upserts the changed profiles, removes the deleted ones and advances the cursor.
/// </summary>
public sealed class ProfileSyncService : BackgroundService
{
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Bounds a cycle to 200 pages; the loop also stops as soon as a page reports no more.
    /// </summary>
    private const int MaxPagesPerCycle = 200;

    private readonly IProfileListClient _client;
    private readonly IProfileStore _store;
    private readonly IProfileSyncStateStore _state;
    private readonly ILogger<ProfileSyncService> _logger;
    private readonly TimeProvider _timeProvider;
    private int _cycleCount;
    private int _successfulCycleCount;

    public ProfileSyncService(
        IProfileListClient client,
        IProfileStore store,
        IProfileSyncStateStore state,
        ILogger<ProfileSyncService> logger,
        TimeProvider? timeProvider = null)
    {
        _client = client;
        _store = store;
        _state = state;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
        HealthCheck = new ProfileSyncHealthCheck(this);
    }

    public IHealthCheck HealthCheck { get; }

    /// <summary>
    /// Volatile reads pair with the Interlocked increments, so the health check on another thread
    /// sees current counts.
    /// </summary>
    public int CycleCount => Volatile.Read(ref _cycleCount);

    public int SuccessfulCycleCount => Volatile.Read(ref _successfulCycleCount);

    /// <summary>
    /// Set only by a successful cycle.
    /// </summary>
    public DateTime? LastSyncUtc { get; private set; }

    public ProfileSyncOutcome LastOutcome { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The first cycle runs 30 seconds after start, then every Interval.
            await Task.Delay(StartupDelay, stoppingToken).ConfigureAwait(false);
            while (!stoppingToken.IsCancellationRequested)
            {
                await RunCycleAsync(stoppingToken).ConfigureAwait(false);
                await Task.Delay(Interval, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>One sync cycle; the outcome is recorded in <see cref="LastOutcome"/>.</summary>
    public async Task<ProfileSyncOutcome> RunCycleAsync(CancellationToken ct)
    {
        // Counted before the try, so failed and missing-endpoint cycles are counted too.
        Interlocked.Increment(ref _cycleCount);
        try
        {
            var since = _state.LoadCursorUtc();
            DateTime? serverUtc = null;
            var upserted = 0;
            for (var page = 1; page <= MaxPagesPerCycle; page++)
            {
                var response = await _client.FetchAsync(since, page, ct).ConfigureAwait(false);
                // Both early returns skip saving the cursor, so the next cycle asks from the same
                // point; pages already stored stay stored.
                if (response.Status == ProfileListStatus.NotDeployed)
                    return Finish(ProfileSyncOutcome.EndpointMissing, "bridge_profile_list.php not deployed");
                if (response.Status != ProfileListStatus.Ok)
                    return Finish(ProfileSyncOutcome.Failed, response.ErrorMessage);

                var now = _timeProvider.GetUtcNow().UtcDateTime;
                if (response.Profiles.Count > 0)
                    await _store.UpsertManyAsync(response.Profiles, now, ct).ConfigureAwait(false);
                // Within a page, deletions are applied after upserts.
                if (response.DeletedIds.Count > 0)
                    await _store.DeleteAsync(response.DeletedIds.ToArray(), ct).ConfigureAwait(false);
                upserted += response.Profiles.Count;
                // Keeps the first page's server time, so the cursor marks when paging began, not
                // when it ended.
                serverUtc ??= response.ServerUtc;
                if (!response.HasMore)
                    break;
            }

            var syncedAt = _timeProvider.GetUtcNow().UtcDateTime;
            // Falls back to the local clock when no page carried a server time.
            _state.SaveCursorUtc(serverUtc ?? syncedAt);
            LastSyncUtc = syncedAt;
            Interlocked.Increment(ref _successfulCycleCount);
            _logger.LogInformation("Profile sync: {Count} profile(s) updated", upserted);
            return Finish(ProfileSyncOutcome.Success, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught, so it reaches ExecuteAsync, and LastOutcome keeps its
            // previous value.
            _logger.LogWarning(ex, "Profile sync cycle failed");
            return Finish(ProfileSyncOutcome.Failed, ex.Message);
        }
    }

    private ProfileSyncOutcome Finish(ProfileSyncOutcome outcome, string? detail)
    {
        LastOutcome = outcome;
        if (outcome != ProfileSyncOutcome.Success)
            _logger.LogDebug("Profile sync ended {Outcome}: {Detail}", outcome, detail);
        return outcome;
    }
}
