namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// Unknown is the zero value, so an unset status never reads as Healthy.
/// </summary>
public enum BelmezaLicenseStatus
{
    Unknown,
    Healthy,
}
