/*
 * Flags a primary image as a duplicate when its exact bytes were already seen within the
 * configured cooldown window, using a SHA-256 hex fingerprint as the key. IsDuplicate hashes the
 * image, purges expired entries from the shared concurrent map, then compares the stored last-seen
 * time and refreshes it. Identity checks always report not-duplicate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Identity;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

public sealed class ContentHashDuplicateDetector : IDuplicateDetector
{
    private readonly TimeSpan _cooldownWindow;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Maps each fingerprint to its last-seen UTC time; entries at or past the window are removed
    /// on every IsDuplicate call.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _recentHashes = new ConcurrentDictionary<string, DateTime>();

    public ContentHashDuplicateDetector(IOptions<DuplicateDetectionOptions> options, TimeProvider timeProvider)
    {
        _cooldownWindow = options.Value.CooldownWindow;
        _timeProvider = timeProvider;
    }

    public ContentHashDuplicateDetector(IOptions<DuplicateDetectionOptions> options)
        : this(options, TimeProvider.System)
    {
    }

    /// <summary>Content hashing has no identity to compare, so no scan is an identity duplicate.</summary>
    public DuplicateCheckResult CheckIdentity(ExtractedBarcodeData barcodeData, string sessionId, DateTime utcNow) =>
        DuplicateCheckResult.NotDuplicate;

    public bool IsDuplicate(string sessionId, byte[] primaryImage)
    {
        // Null or empty images are never duplicates and are not recorded.
        if (primaryImage == null || primaryImage.Length <= 0)
        {
            return false;
        }

        string fingerprint = ComputeHash(primaryImage);
        DateTime now = _timeProvider.GetUtcNow().UtcDateTime;
        PurgeExpired(now);

        // A repeat refreshes the timestamp, so steady resubmission keeps extending the window:
        // with a 30 s window, scans at 0 s, 20 s and 45 s are all duplicates after the first.
        if (_recentHashes.TryGetValue(fingerprint, out DateTime lastSeen) && (now - lastSeen) < _cooldownWindow)
        {
            _recentHashes[fingerprint] = now;
            return true;
        }

        _recentHashes[fingerprint] = now;
        return false;
    }

    private void PurgeExpired(DateTime now)
    {
        foreach (KeyValuePair<string, DateTime> item in _recentHashes)
        {
            if (now - item.Value >= _cooldownWindow)
            {
                _recentHashes.TryRemove(item.Key, out _);
            }
        }
    }

    internal static string ComputeHash(byte[] data)
    {
        byte[] hash = SHA256.HashData(data);
        return Convert.ToHexString(hash);
    }
}
