namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Outcome of the M500 removal gate: go on, wait, or go on after waiting.
/// </summary>
public enum M500RemovalGateAction
{
    Proceed,
    WaitAndIdle,
    ProceedAfterRemoval,
    ProceedTimedOut,
}
