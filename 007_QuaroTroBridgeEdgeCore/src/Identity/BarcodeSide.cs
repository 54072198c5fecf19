namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Unknown is the zero value, used when the side is not set.
/// </summary>
public enum BarcodeSide
{
    Unknown,
    Front,
    Back,
}
