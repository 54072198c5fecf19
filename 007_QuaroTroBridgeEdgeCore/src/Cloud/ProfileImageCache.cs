using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>A cloud profile image that became available after a background fetch.</summary>
public sealed class ProfileImageReadyEventArgs : EventArgs
{
    public ProfileImageReadyEventArgs(long profileId, ProfileImageKind kind, byte[] bytes, DateTimeOffset? capturedAtUtc)
    {
        ProfileId = profileId;
        Kind = kind;
        Bytes = bytes;
        CapturedAtUtc = capturedAtUtc;
    }

    public long ProfileId { get; }

    public ProfileImageKind Kind { get; }

    public byte[] Bytes { get; }

    public DateTimeOffset? CapturedAtUtc { get; }
}

/// <summary>Drops cached profile images that are past their freshness window.</summary>
public interface IProfileImagePruner
{
    /// <summary>Returns how many cached images were dropped.</summary>
    int Prune();
}

/// <summary>
/// In-memory cache of cloud profile images (face crop, last webcam, card). A lookup answers at
/// once from the cache; on a miss it starts one background fetch through
/// <see cref="IProfileImageEndpoint"/> (or the presigned URL when one is given) and raises
/// <see cref="ProfileImageReady"/> when the image arrives, so screens fill their tiles without
/// waiting on the network. Entries live for <see cref="EntryLifetime"/>.
/// </summary>
public sealed class ProfileImageCache : IProfileImagePruner
{
    public static readonly TimeSpan EntryLifetime = TimeSpan.FromMinutes(30);

    private readonly IProfileImageEndpoint _endpoint;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<ProfileImageCache> _logger;
    private readonly TimeProvider _timeProvider;
    private readonly ConcurrentDictionary<(long, ProfileImageKind, string), Entry> _entries = new();
    private readonly ConcurrentDictionary<(long, ProfileImageKind, string), bool> _inFlight = new();

    public ProfileImageCache(
        IProfileImageEndpoint endpoint,
        IHttpClientFactory httpFactory,
        ILogger<ProfileImageCache> logger,
        TimeProvider? timeProvider = null)
    {
        _endpoint = endpoint;
        _httpFactory = httpFactory;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public event EventHandler<ProfileImageReadyEventArgs>? ProfileImageReady;

    /// <summary>
    /// The cached image, or null while it is being fetched (or the cloud has none). A webcam
    /// lookup can exclude the session being shown so a re-scan never shows itself as the prior visit.
    /// </summary>
    public byte[]? GetOrFetch(long profileId, ProfileImageKind kind, string? excludeSessionId = null, string? presignedUrl = null)
    {
        var key = (profileId, kind, excludeSessionId ?? string.Empty);
        if (_entries.TryGetValue(key, out var entry) && entry.ExpiresAt > _timeProvider.GetUtcNow())
            return entry.Bytes;

        // The in-flight mark is taken before the fetch starts, so its removal always follows it.
        if (_inFlight.TryAdd(key, true))
            _ = Task.Run(() => FetchAsync(key, presignedUrl));
        return null;
    }

    /// <summary>When the cached image was taken, as the cloud reported it; null when unknown or not cached.</summary>
    public DateTimeOffset? GetCapturedAt(long profileId, ProfileImageKind kind, string? excludeSessionId = null)
        => _entries.TryGetValue((profileId, kind, excludeSessionId ?? string.Empty), out var entry) ? entry.CapturedAt : null;

    public int Prune()
    {
        var now = _timeProvider.GetUtcNow();
        var removed = 0;
        foreach (var pair in _entries)
        {
            if (pair.Value.ExpiresAt <= now && _entries.TryRemove(pair.Key, out _))
                removed++;
        }

        return removed;
    }

    private async Task FetchAsync((long ProfileId, ProfileImageKind Kind, string Exclude) key, string? presignedUrl)
    {
        try
        {
            byte[]? bytes;
            DateTimeOffset? capturedAt = null;
            if (!string.IsNullOrWhiteSpace(presignedUrl))
            {
                bytes = await _httpFactory.CreateClient("CloudApi").GetByteArrayAsync(presignedUrl).ConfigureAwait(false);
            }
            else
            {
                var result = await _endpoint.FetchAsync(
                    key.ProfileId, key.Kind, key.Exclude.Length == 0 ? null : key.Exclude, CancellationToken.None).ConfigureAwait(false);
                bytes = result.Status == ProfileImageStatus.Ok ? result.Bytes : null;
                capturedAt = result.CapturedAtUtc;
            }

            if (bytes is not { Length: > 0 })
                return;

            _entries[key] = new Entry(bytes, capturedAt, _timeProvider.GetUtcNow() + EntryLifetime);
            ProfileImageReady?.Invoke(this, new ProfileImageReadyEventArgs(key.ProfileId, key.Kind, bytes, capturedAt));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Profile image fetch failed for profile {ProfileId} kind {Kind}", key.ProfileId, key.Kind);
        }
        finally
        {
            _inFlight.TryRemove(key, out _);
        }
    }

    private sealed record Entry(byte[] Bytes, DateTimeOffset? CapturedAt, DateTimeOffset ExpiresAt);
}
