namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Pure decision function backing the post-scan card-removal gate of the
/// M500 scanner. The caller owns the IO, the sleep cadence and the sample
/// retrieval; this type owns the policy.
/// </summary>
public static class M500RemovalGateDecision
{
    /// <summary>
    /// Returns the path the gate should take for the current wait tick:
    /// <see cref="M500RemovalGateAction.Proceed"/> when the gate is disabled
    /// or no removal is awaited,
    /// <see cref="M500RemovalGateAction.ProceedTimedOut"/> when the maximum
    /// wait elapsed,
    /// <see cref="M500RemovalGateAction.ProceedAfterRemoval"/> when a fresh
    /// reading shows the card absent, and
    /// <see cref="M500RemovalGateAction.WaitAndIdle"/> otherwise.
    /// </summary>
    public static M500RemovalGateAction Evaluate(
        bool gateEnabled,
        bool awaitingRemoval,
        bool hasFreshPostScanReading,
        bool cardPresent,
        long elapsedSinceWaitStartedMs,
        int maxWaitMs)
    {
        // Gate disabled or no card observed this attempt: nothing to wait
        // for, caller proceeds at zero added latency.
        if (!gateEnabled || !awaitingRemoval)
        {
            // Checked before the watchdog, so a disabled gate never reports a timeout.
            return M500RemovalGateAction.Proceed;
        }

        // Watchdog: a stuck poller or persistent driver-side condition the
        // gate cannot release on should not stall the scan indefinitely.
        // <= 0 disables the watchdog (sample-driven exits only).
        if (maxWaitMs > 0 && elapsedSinceWaitStartedMs >= maxWaitMs)
        {
            // The timeout wins over a fresh absent reading on the same tick; with maxWaitMs 3000,
            // elapsed 3000 gives ProceedTimedOut even if the card is gone.
            return M500RemovalGateAction.ProceedTimedOut;
        }

        // No fresh reading yet: keep waiting; the next iteration of the
        // caller's loop will re-evaluate against a potentially fresh reading.
        if (!hasFreshPostScanReading)
        {
            // A stale reading is ignored even if it shows the card absent, since it may predate
            // the scan.
            return M500RemovalGateAction.WaitAndIdle;
        }

        // Fresh reading: card seen absent -> release the gate. Card still
        // seen present -> keep waiting.
        if (!cardPresent)
        {
            // Only a fresh absence releases the gate early; with the watchdog disabled, a card
            // left in place waits indefinitely.
            return M500RemovalGateAction.ProceedAfterRemoval;
        }

        return M500RemovalGateAction.WaitAndIdle;
    }
}
