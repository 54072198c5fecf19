namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Outcome of an admin PIN check. The alias names are the same three states under the names
/// the various screens use.
/// </summary>
public enum PinVerificationResult
{
    Verified,
    Rejected,
    ServiceUnavailable,

    Ok = Verified,
    Match = Verified,
    Unavailable = ServiceUnavailable,
    Unreachable = ServiceUnavailable,
}

/// <summary>The tenant's admin PIN, held by the cloud and checked there.</summary>
public interface IAdminPinService
{
    /// <summary>Whether the tenant has set an admin PIN. Throws when the cloud cannot be reached.</summary>
    Task<bool> HasPinAsync(CancellationToken ct = default);

    Task<PinVerificationResult> VerifyPinAsync(string pin, CancellationToken ct = default);
}
