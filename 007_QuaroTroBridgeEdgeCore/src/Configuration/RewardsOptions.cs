namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
///     Bounds the pre-scan rewards balance lookup. A slow or unreachable endpoint resolves to the
///     unavailable indicator rather than holding the scan open.
/// </summary>
public sealed class RewardsOptions
{
    /// <summary>
    /// Binding section for the rewards lookup.
    /// </summary>
    public const string SectionName = "Rewards";

    /// <summary>
    /// Milliseconds; a lookup exceeding this reports unavailable instead of delaying the scan.
    /// </summary>
    public int LookupTimeoutMs { get; set; } = 3000;
}
