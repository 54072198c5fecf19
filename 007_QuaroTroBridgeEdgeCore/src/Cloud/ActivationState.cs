/*
 * Persisted activation record: key, tenant, API base, fingerprints, timestamps.
 */
namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>§8: Persisted activation state.</summary>
public sealed record ActivationState(
    string Key,
    string TenantId,
    string ApiBase,
    string MachineFingerprint,
    DateTime ActivatedAtUtc,
    DateTime? LastValidatedAtUtc = null,
    string? BuildingFingerprint = null)
{
    /// <summary>
    /// A non-empty Key alone makes the state valid.
    /// </summary>
    public bool IsValid => !string.IsNullOrEmpty(Key);
}
