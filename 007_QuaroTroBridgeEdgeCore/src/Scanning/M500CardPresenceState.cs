using System.Diagnostics;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Lock-free latest-reading cache for the M500's card presence channel.
/// One side publishes readings through <see cref="Update"/>; the other
/// reads the most recent one through <see cref="TryGetLatest"/> rather than
/// probing the SDK directly.
/// </summary>
public sealed class M500CardPresenceState
{
    // 0 = absent, 1 = present.
    private int _cardPresent;
    /// <summary>
    /// Zero means nothing was published yet; TryGetLatest relies on this sentinel.
    /// </summary>
    private long _lastUpdateTicks;

    /// <summary>
    /// Publishes the most recent card-presence observation.
    /// </summary>
    public void Update(bool cardPresent)
    {
        // Presence is written before the timestamp, so a reader that sees a nonzero timestamp sees
        // at least the first presence write. The two fields are not updated atomically, so a
        // reading may pair a newer presence value with an older tick.
        Volatile.Write(ref _cardPresent, cardPresent ? 1 : 0);
        Volatile.Write(ref _lastUpdateTicks, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Returns true when at least one observation has been recorded; out
    /// parameters carry the latest reading and its
    /// <see cref="Stopwatch.GetTimestamp"/> tick, so a caller can tell a
    /// fresh reading from a stale one.
    /// </summary>
    public bool TryGetLatest(out bool cardPresent, out long updatedTicks)
    {
        // The tick is read first, matching the reverse of the write order in Update.
        updatedTicks = Volatile.Read(ref _lastUpdateTicks);
        cardPresent = Volatile.Read(ref _cardPresent) == 1;
        return updatedTicks != 0L;
    }
}
