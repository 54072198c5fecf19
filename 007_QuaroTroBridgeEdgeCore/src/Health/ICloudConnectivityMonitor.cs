namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Connectivity-tracking surface: current online state and a notification
/// when that state changes.
/// </summary>
public interface ICloudConnectivityMonitor
{
    bool IsOnline { get; }

    event EventHandler<bool>? OnlineStateChanged;

    /// <summary>Refreshes the connectivity probe target.</summary>
    void RefreshProbeTarget();
}
