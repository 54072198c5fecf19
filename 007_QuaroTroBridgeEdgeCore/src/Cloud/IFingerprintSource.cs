namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>The machine facts the activation fingerprint is hashed from; null when unknown.</summary>
public interface IFingerprintSource
{
    string? GetOsDescriptor();

    string? GetMachineGuid();

    string? GetFirstPhysicalMac();
}
