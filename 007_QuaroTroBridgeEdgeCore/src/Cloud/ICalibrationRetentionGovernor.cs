namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Decides which uploaded sessions keep their raw captures in the calibration corpus, and keeps
/// the corpus inside its session, size and age limits.
/// </summary>
public interface ICalibrationRetentionGovernor
{
    /// <summary>True when this session's raw captures are copied into the corpus before deletion.</summary>
    bool ShouldRetain(string sessionId);

    /// <summary>Deletes corpus sessions past the age limit, then the oldest until count and size fit.</summary>
    void EnforceQuotas();
}
