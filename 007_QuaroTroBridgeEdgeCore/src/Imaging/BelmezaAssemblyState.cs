namespace QuaroTro.Bridge.Edge.Core.Imaging;

/// <summary>
/// Idle is the zero value, so an unset state reads as Idle.
/// </summary>
public enum BelmezaAssemblyState
{
    Idle,
    AwaitingFlip,
    Pass2Complete,
}
