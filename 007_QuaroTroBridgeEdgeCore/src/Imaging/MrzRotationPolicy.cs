using System.Drawing;
using QuaroTro.Bridge.Edge.Core.Configuration;

namespace QuaroTro.Bridge.Edge.Core.Imaging;

/// <summary>
/// Order in which MRZ band reads try the card's orientations: upright and upside down first
/// (the usual inserts), then the quarter turns. Empty when MRZ recovery is switched off.
/// </summary>
public static class MrzRotationPolicy
{
    private static readonly RotateFlipType[] Order =
    {
        RotateFlipType.RotateNoneFlipNone,
        RotateFlipType.Rotate180FlipNone,
        RotateFlipType.Rotate90FlipNone,
        RotateFlipType.Rotate270FlipNone,
    };

    public static IEnumerable<RotateFlipType> Rotations(MrzRecoveryOptions options)
        => options.Enabled ? Order : Array.Empty<RotateFlipType>();
}
