namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Cross-Bridge duplicate alert — describes a recent scan of the same profile that completed
/// on another Bridge: that Bridge's serial and station name and how many minutes ago it ran.
/// </summary>
public sealed record CrossBridgeAlert(
    int ProfileId,
    string OtherSerial,
    string OtherStationName,
    int MinutesAgo);
