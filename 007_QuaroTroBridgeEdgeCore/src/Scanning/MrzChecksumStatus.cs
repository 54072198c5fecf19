namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Result of the MRZ check digits; Warning sits between Valid and Invalid.
/// </summary>
public enum MrzChecksumStatus
{
    Unknown,
    NotValidated,
    Valid,
    Warning,
    Invalid,
}
