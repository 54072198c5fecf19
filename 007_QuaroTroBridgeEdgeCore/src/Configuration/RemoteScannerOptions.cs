namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class RemoteScannerOptions
{
    /// <summary>
    /// Binding section for remote scanning.
    /// </summary>
    public const string SectionName = "RemoteScanner";

    public bool Enabled { get; set; } = true;
    public int PollIntervalMs { get; set; } = 1000;
    public int PollLimit { get; set; } = 25;
    /// <summary>
    /// Queue cap; equal to PollLimit by default but not tied to it.
    /// </summary>
    public int MaxFifo { get; set; } = 25;
    public int AttachRetryCount { get; set; } = 3;
    public int AttachRetryBackoffMs { get; set; } = 500;

    /// <summary>
    ///     Minutes before a pairing session expires that it is treated as no longer eligible for attaching.
    ///     A 0 disables the safety margin.
    /// </summary>
    public int PairingRefreshSkewMinutes { get; set; } = 15;
}
