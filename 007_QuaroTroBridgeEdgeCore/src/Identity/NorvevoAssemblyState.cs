namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Idle is the zero value, so an unset state reads as Idle.
/// </summary>
public enum NorvevoAssemblyState
{
    Idle,
    FirstPassOpen,
    AwaitingSecondPass,
    SecondPassOpen,
}
