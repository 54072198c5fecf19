namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Cloud connection settings, bound from configuration section "Cloud"; the persisted activation
/// overrides the bridge key, API base and fingerprints (<see cref="ActivationOptionsConfigurator"/>).
/// </summary>
public sealed class CloudClientOptions
{
    public string ApiBase { get; set; } = string.Empty;

    public string Serial { get; set; } = string.Empty;

    public string BridgeKey { get; set; } = string.Empty;

    public string MachineFingerprint { get; set; } = string.Empty;

    public string BuildingFingerprint { get; set; } = string.Empty;

    /// <summary>The configured serial trimmed and lower-cased, as the cloud keys tenants.</summary>
    public TenantSerial NormalizedSerial => new(Serial);
}
