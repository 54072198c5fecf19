namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// An action requested during scan assembly. None requests nothing.
/// </summary>
public enum AssemblyAction
{
    None,
    CancelPairingTimer,
    ArmPairingTimer,
    AbortScan,
    EmitSession,
}
