namespace QuaroTro.Bridge.Edge.Core.Imaging;

/// <summary>
/// VisFront is the zero value; each member pairs a channel with a card side.
/// </summary>
public enum BelmezaChannel
{
    VisFront,
    VisBack,
    IrFront,
    IrBack,
    UvFront,
    UvBack,
}
