using System;
using System.Threading;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Thread-safe tracker for the most recent successful handheld barcode read, with a check
/// for whether a given moment falls within a window after that read.
/// </summary>
public sealed class HandheldSuccessTracker : IHandheldSuccessTracker
{
    /// <summary>
    /// long.MinValue means no read yet; Interlocked on a long keeps reads and writes from tearing
    /// on 32-bit runtimes.
    /// </summary>
    private long _lastSuccessTicks = long.MinValue;

    public DateTime? LastSuccessUtc
    {
        get
        {
            long ticks = Interlocked.Read(ref _lastSuccessTicks);
            return ticks == long.MinValue ? null : new DateTime(ticks, DateTimeKind.Utc);
        }
    }

    public void NoteSuccess(DateTime utcNow)
    {
        // Local or Unspecified times are converted with ToUniversalTime, which treats Unspecified
        // as local.
        var utc = utcNow.Kind == DateTimeKind.Utc ? utcNow : utcNow.ToUniversalTime();
        Interlocked.Exchange(ref _lastSuccessTicks, utc.Ticks);
    }

    public bool IsWithinWindow(DateTime utcNow, TimeSpan window)
    {
        // A zero or negative window is never satisfied.
        if (window <= TimeSpan.Zero)
        {
            return false;
        }

        long last = Interlocked.Read(ref _lastSuccessTicks);
        if (last == long.MinValue)
        {
            return false;
        }

        var utc = utcNow.Kind == DateTimeKind.Utc ? utcNow : utcNow.ToUniversalTime();
        var delta = utc - new DateTime(last, DateTimeKind.Utc);
        // A moment before the last read falls outside the window; both ends count, so delta equal
        // to window is inside.
        return delta >= TimeSpan.Zero && delta <= window;
    }
}
