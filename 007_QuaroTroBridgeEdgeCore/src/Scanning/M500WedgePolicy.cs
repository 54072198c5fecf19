namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Decision returned by the M500 post-scan wedge policy. Kept pure so the recovery rule can be
/// tested without hardware.
/// </summary>
public readonly record struct M500WedgeDecision(int NextCount, bool ShouldReset);

/// <summary>Decision from the M500 reset-escalation policy. See <see cref="M500WedgePolicy"/>.</summary>
public readonly record struct M500WedgeEscalation(int NextResetCount, bool ShouldRestart);

/// <summary>
/// Pure decision logic for M500 wedge recovery: the post-scan reset and the escalation that
/// restarts the host when resets stop working. No I/O, no date/time, no shared state.
/// </summary>
public static class M500WedgePolicy
{
    /// <summary>
    /// Counts consecutive scans that completed with no image. Any image clears the count; once the
    /// count reaches <paramref name="threshold"/> a reset is requested and the count starts over.
    /// </summary>
    public static M500WedgeDecision EvaluatePostScan(int previousCount, bool anyImageArrived, int threshold)
    {
        // A negative count from the caller is treated as zero, so the next count is never below
        // one.
        if (previousCount < 0)
        {
            previousCount = 0;
        }

        // A single image clears the streak, so only consecutive imageless scans can trigger a
        // reset.
        if (anyImageArrived)
        {
            return new M500WedgeDecision(NextCount: 0, ShouldReset: false);
        }

        var next = previousCount + 1;
        // A threshold of zero or less disables the reset; the count then keeps climbing. With
        // threshold 3, counts run 0→1→2, and the third imageless scan requests a reset and returns
        // 0.
        if (threshold > 0 && next >= threshold)
        {
            return new M500WedgeDecision(NextCount: 0, ShouldReset: true);
        }

        return new M500WedgeDecision(next, ShouldReset: false);
    }

    /// <summary>
    /// Counts consecutive resets. Once the count reaches <paramref name="restartThreshold"/> a host
    /// restart is requested and the count starts over.
    /// </summary>
    public static M500WedgeEscalation EvaluateResetEscalation(int previousResetCount, int restartThreshold)
    {
        // A negative reset count is treated as zero.
        if (previousResetCount < 0)
        {
            previousResetCount = 0;
        }

        var next = previousResetCount + 1;
        // A threshold of zero or less disables the restart. With threshold 2, the first reset
        // returns 1 and the second requests a restart and returns 0.
        if (restartThreshold > 0 && next >= restartThreshold)
        {
            return new M500WedgeEscalation(NextResetCount: 0, ShouldRestart: true);
        }

        return new M500WedgeEscalation(next, ShouldRestart: false);
    }
}
