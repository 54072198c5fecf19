namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Command that drives one lifecycle event of the session assembly.
/// </summary>
/// <param name="Action">Which lifecycle event to drive.</param>
/// <param name="EmittedSession">The emitted session, when the action carries one; otherwise null.</param>
/// <param name="PairingWindowOverride">Optional per-call pairing window override.</param>
public readonly record struct AssemblyCommand(
    AssemblyAction Action,
    CapturedSession? EmittedSession = null,
    TimeSpan? PairingWindowOverride = null);
