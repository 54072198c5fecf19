namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Maps the M500 scanner family's bail-reason string and SDK event ledger
/// to the typed <see cref="ScanWaitStatus"/> result, so a harmless
/// scan-mode bounce with no card on the reader is reported as
/// <see cref="ScanWaitStatus.Idle"/> rather than as a fault.
///
/// <para>
/// A <see cref="SdkAbortReason"/> reason always classifies as
/// <see cref="ScanWaitStatus.Failed"/>. Otherwise the result is
/// <see cref="ScanWaitStatus.Idle"/> when every ledger entry is a known
/// lifecycle ping (scan begin, scan end, transfer 1, 2, 3 and 8), and
/// <see cref="ScanWaitStatus.Failed"/> when any other code is present.
/// </para>
/// </summary>
public static class M500AbandonClassifier
{
    /// <summary>
    /// Reason value reported when the SDK exits scan-mode without any
    /// payload bytes.
    /// </summary>
    public const string AbandonedReason = "abandoned";

    /// <summary>
    /// Reason value reported when the SDK aborts the scan. Always
    /// classified as <see cref="ScanWaitStatus.Failed"/> regardless of
    /// the ledger contents.
    /// </summary>
    public const string SdkAbortReason = "sdk-abort";

    /// <summary>
    /// Projects a raw M500 bail reason and event ledger onto the typed
    /// <see cref="ScanWaitStatus"/>.
    /// </summary>
    /// <param name="reason">
    /// The bail reason string. Case-sensitive exact match against
    /// <see cref="SdkAbortReason"/>.
    /// </param>
    /// <param name="eventLedger">
    /// The SDK event codes accumulated before bailing. An empty ledger
    /// classifies as <see cref="ScanWaitStatus.Idle"/> unless the reason is
    /// <see cref="SdkAbortReason"/>.
    /// </param>
    /// <returns>
    /// <see cref="ScanWaitStatus.Idle"/> when the cycle was a harmless
    /// scan-mode bounce; otherwise <see cref="ScanWaitStatus.Failed"/>.
    /// </returns>
    public static ScanWaitStatus Classify(string? reason, IReadOnlyList<int> eventLedger)
    {
        // Only the ledger is checked for null; a null reason is allowed and simply does not match
        // SdkAbortReason.
        ArgumentNullException.ThrowIfNull(eventLedger);

        // The reason is checked before the ledger, so an abort fails even when the ledger holds
        // only lifecycle pings.
        if (string.Equals(reason, SdkAbortReason, StringComparison.Ordinal))
        {
            return ScanWaitStatus.Failed;
        }

        // A single unknown code fails the whole cycle, so ledger [20, 1, 21] is Idle while [20, 5,
        // 21] is Failed because image-ready code 5 is not a ping.
        for (var i = 0; i < eventLedger.Count; i++)
        {
            if (!IsLifecyclePing(eventLedger[i]))
            {
                return ScanWaitStatus.Failed;
            }
        }

        return ScanWaitStatus.Idle;
    }

    /// <summary>
    /// Heartbeat, code 11 and the image-ready codes are deliberately absent, so their presence in
    /// the ledger counts as a fault.
    /// </summary>
    private static bool IsLifecyclePing(int sdkEventCode) => sdkEventCode switch
    {
        M500ScanBudgetDecision.SdkEvScanBegin => true,
        M500ScanBudgetDecision.SdkEvScanEnd => true,
        M500ScanBudgetDecision.SdkEvXfer1 => true,
        M500ScanBudgetDecision.SdkEvXfer2 => true,
        M500ScanBudgetDecision.SdkEvXfer3 => true,
        M500ScanBudgetDecision.SdkEvXfer8 => true,
        _ => false,
    };
}
