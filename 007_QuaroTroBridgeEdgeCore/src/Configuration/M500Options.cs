namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class M500Options
{
    /// <summary>
    /// Binding section for this class; every property keeps its initializer when the key is absent
    /// from configuration.
    /// </summary>
    public const string SectionName = "Scanner:M500";

    public int IllumOption { get; set; }
    public bool UseAssureId { get; set; } = true;
    public bool CompleteWithoutUvAfterBarcodeDrop { get; set; }
    public bool MagstripeEnabled { get; set; }
    public bool IrEnhance { get; set; } = true;
    public bool UvEnhance { get; set; } = true;
    public bool BarcodeDecoderEnabled { get; set; } = true;
    public bool FaceUpPlacement { get; set; }
    /// <summary>
    /// Timeouts and intervals are in milliseconds; nothing in this class validates or clamps them.
    /// </summary>
    public int BarcodeTimeoutMs { get; set; } = 2000;
    public int ChannelTimeoutMs { get; set; } = 3500;
    public int OcrFallbackTimeoutMs { get; set; } = 8000;
    public int StatusPollIntervalMs { get; set; } = 2000;
    public int NoHardwareIdleDelayMs { get; set; } = 2000;

    /// <summary>
    ///     Enables late status polling when the native international-card path did not
    ///     report document detection. Disable this for hardware configurations where
    ///     <c>M5HW_GetStatus</c> is not implemented and times out after <c>M5HW_Notify</c>.
    /// </summary>
    public bool StatusPollingEnabled { get; set; } = true;

    /// <summary>
    /// Count of consecutive status polls reporting a jam before the condition is escalated.
    /// </summary>
    public int JamEscalationPollCount { get; set; } = 3;
    /// <summary>
    /// Consecutive resets tolerated before the wedged reader is restarted rather than reset again.
    /// </summary>
    public int WedgeRestartAfterConsecutiveResets { get; set; } = 5;

    /// <summary>
    ///     When true, a successful scan waits for the card to be removed from the reader before the
    ///     reader is re-armed for the next scan.
    /// </summary>
    public bool WaitForCardRemovalAfterScan { get; set; } = true;

    /// <summary>
    ///     Poll interval, in milliseconds, while waiting for the operator to lift the ID.
    /// </summary>
    public int CardRemovalPollIntervalMs { get; set; } = 300;

    /// <summary>
    ///     How long, in milliseconds, the card must read as absent before the reader is allowed to re-arm,
    ///     so a single transient empty read never ends the wait over a still-present ID.
    /// </summary>
    public int CardRemovalDebounceMs { get; set; } = 400;

    /// <summary>
    ///     Safety net: if the card is still in the reader after this long, the wait resolves anyway so the
    ///     operator is never stranded waiting on a dead sensor.
    /// </summary>
    public int CardRemovalMaxWaitMs { get; set; } = 15000;
}
