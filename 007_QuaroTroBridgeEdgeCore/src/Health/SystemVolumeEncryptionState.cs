namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Unknown is the zero value and stays distinct from Unprotected.
/// </summary>
public enum SystemVolumeEncryptionState
{
    Unknown,
    Protected,
    Unprotected,
}
