using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// The file-based durable dead-letter store for session uploads. Offers
/// three primitives plus one pure computation.
/// </summary>
/// <remarks>
/// <para>
/// A session folder becomes an "exhausted" dead letter when it has failed
/// its full retry cycle. This class persists that fact to
/// <see cref="MarkerName"/> inside the folder so the record survives an
/// edge restart.
/// </para>
/// <para>
/// The interval before the next retry is a <b>simple doubling</b>:
/// <c>initialBackoff · 2^(exhaustedCycles − 1)</c>, capped at
/// <c>max(maxBackoff, initialBackoff)</c>. The doubling exponent is bounded
/// at 20, and whether the cap binds is decided in <c>long</c> ticks first.
/// There is deliberately no jitter, which keeps the logic testable with an
/// injected clock.
/// </para>
/// </remarks>
internal sealed class UploadDeadLetterStore
{
    /// <summary>Marker file name placed inside the session folder.</summary>
    internal const string MarkerName = ".upload_failed";

    /// <summary>
    /// Bounded exponent for the <c>initialBackoff · 2^n</c> doubling.
    /// </summary>
    private const int MaxDoublings = 20;

    private readonly ILogger _logger;
    private readonly TimeProvider _timeProvider;

    internal UploadDeadLetterStore(ILogger logger, TimeProvider? timeProvider = null)
    {
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    internal static string MarkerPath(string sessionFolder)
        => Path.Combine(sessionFolder, MarkerName);

    /// <summary>
    /// Read the marker from the folder; <c>null</c> when there is no marker,
    /// it is unreadable, or it records no exhausted cycle. An unreadable
    /// marker is logged and treated as absent.
    /// </summary>
    internal UploadDeadLetterState? TryRead(string sessionFolder)
    {
        var path = MarkerPath(sessionFolder);
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            // A marker whose cycle count is zero or negative is treated as no marker at all.
            var state = JsonSerializer.Deserialize<UploadDeadLetterState>(json, MarkerJson);
            return state is { ExhaustedCycles: > 0 } ? state : null;
        }
        catch (Exception ex)
        {
            // Only the folder name is logged, not the full path.
            _logger.LogWarning(ex, "Unreadable {Marker} in session folder {Folder} — treating the session as never exhausted",
                MarkerName, Path.GetFileName(sessionFolder));
            return null;
        }
    }

    /// <summary>
    /// Record one more exhausted cycle: bump the counter over any existing
    /// marker, stamp the failure time, and write the marker with a freshly
    /// computed <see cref="UploadDeadLetterState.NextAttemptUtc"/>. Returns
    /// the state that was written. <paramref name="reason"/> is redacted with
    /// <see cref="PiiRedactor"/> before it is stored.
    /// </summary>
    internal UploadDeadLetterState Record(
        string sessionFolder,
        TimeSpan initialBackoff,
        TimeSpan maxBackoff,
        string reason)
    {
        var nowUtc = _timeProvider.GetUtcNow().UtcDateTime;
        // An unreadable marker counts as absent, so the count restarts at one.
        var existing = TryRead(sessionFolder);
        var cycles = (existing?.ExhaustedCycles ?? 0) + 1;
        var state = new UploadDeadLetterState
        {
            ExhaustedCycles = cycles,
            // The dead-letter age is anchored on the FIRST exhausted cycle,
            // so a re-record never resets it.
            FirstExhaustedUtc = existing?.FirstExhaustedUtc ?? nowUtc,
            LastAttemptUtc = nowUtc,
            NextAttemptUtc = nowUtc + ResolveBackoff(cycles, initialBackoff, maxBackoff),
            LastReason = PiiRedactor.Redact(reason),
        };
        try
        {
            // On write failure the returned state is still computed, but the next read sees the
            // old marker, so the cycle count does not advance.
            File.WriteAllText(MarkerPath(sessionFolder), JsonSerializer.Serialize(state, MarkerJson));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not write {Marker} for session folder {Folder} — retry interval will not widen",
                MarkerName, Path.GetFileName(sessionFolder));
        }
        return state;
    }

    /// <summary>
    /// Clear an existing marker after a successful upload; no-op when there
    /// is none, so a stale marker does not linger as a false exhausted
    /// verdict.
    /// </summary>
    internal void Clear(string sessionFolder)
    {
        try
        {
            var path = MarkerPath(sessionFolder);
            if (File.Exists(path))
            {
                // Errors here are logged and swallowed, so a failed delete can leave the marker in
                // place.
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not clear {Marker} after a successful upload of session folder {Folder}",
                MarkerName, Path.GetFileName(sessionFolder));
        }
    }

    /// <summary>
    /// The pure backoff doubling:
    /// <c>initialBackoff · 2^(exhaustedCycles − 1)</c>, capped at
    /// <c>max(maxBackoff, initialBackoff)</c>. The comparison and shift run
    /// in <c>long</c> ticks before <see cref="TimeSpan.FromTicks(long)"/> is
    /// called. A non-positive <paramref name="initialBackoff"/> yields
    /// <see cref="TimeSpan.Zero"/>.
    /// </summary>
    internal static TimeSpan ResolveBackoff(int exhaustedCycles, TimeSpan initialBackoff, TimeSpan maxBackoff)
    {
        if (initialBackoff <= TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        // The cap is never below initialBackoff, so a smaller maxBackoff still yields at least the
        // initial wait.
        var cap = maxBackoff > initialBackoff ? maxBackoff : initialBackoff;
        // Exponent 0 for the first exhausted cycle; never negative.
        var doublings = Math.Clamp(exhaustedCycles - 1, 0, MaxDoublings);
        // The exponent bound of 20 keeps the multiplier at most 1,048,576; a large initial tick
        // count times that can still exceed long range.
        var backoffTicks = initialBackoff.Ticks * (1L << doublings);
        return backoffTicks >= cap.Ticks ? cap : TimeSpan.FromTicks(backoffTicks);
    }

    private static readonly JsonSerializerOptions MarkerJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = false,
    };
}
