using System.Drawing;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
///   Orientation escalation ladder for the portrait cropper.
/// </summary>
public enum PortraitEscalationRung
{
    Upright = 0,
    ContrastEnhanced = 1,
    Rotate180 = 2,
    Rotate90 = 3,
    Rotate270 = 4,

    /// <summary>The unescalated rung: the portrait as captured.</summary>
    Original = Upright,
    None = Upright,
}

/// <summary>
/// The ladder order is a contract. Callers walk the rungs upright first, so moving a rotation
/// earlier changes which orientation is tried first.
/// </summary>
public static class PortraitEscalation
{
    /// <summary>
    ///   The rungs in the order they are tried: upright first, then contrast enhancement,
    ///   then the rotations.
    /// </summary>
    public static IReadOnlyList<PortraitEscalationRung> Ladder { get; } = new[]
    {
        PortraitEscalationRung.Upright,
        PortraitEscalationRung.ContrastEnhanced,
        PortraitEscalationRung.Rotate180,
        PortraitEscalationRung.Rotate90,
        PortraitEscalationRung.Rotate270,
    };

    /// <summary>Whether a rung belongs to the guaranteed set.</summary>
    public static bool IsGuaranteed(PortraitEscalationRung rung) => rung switch
    {
        PortraitEscalationRung.Upright => true,
        PortraitEscalationRung.ContrastEnhanced => true,
        PortraitEscalationRung.Rotate180 => true,
        _ => false,
    };

    /// <summary>
    ///   The guaranteed rungs, in ladder order.
    /// </summary>
    public static IReadOnlyList<PortraitEscalationRung> GuaranteedRungs { get; } = new[]
    {
        PortraitEscalationRung.Upright,
        PortraitEscalationRung.ContrastEnhanced,
        PortraitEscalationRung.Rotate180,
    };

    /// <summary>
    ///   Whether a rung's output crop is cut from the untouched frame: only the
    ///   contrast-enhanced rung, whose enhancement serves detection alone.
    /// </summary>
    public static bool CropsFromUntouchedFrame(PortraitEscalationRung rung)
    {
        // Every other rung, including the rotations, crops from its own transformed frame.
        return rung == PortraitEscalationRung.ContrastEnhanced;
    }

    /// <summary>
    ///   The frame rotation a rung asks for.
    /// </summary>
    public static RotateFlipType FrameRotation(PortraitEscalationRung rung) => rung switch
    {
        PortraitEscalationRung.Rotate90 => RotateFlipType.Rotate90FlipNone,
        PortraitEscalationRung.Rotate180 => RotateFlipType.Rotate180FlipNone,
        PortraitEscalationRung.Rotate270 => RotateFlipType.Rotate270FlipNone,
        _ => RotateFlipType.RotateNoneFlipNone,
    };

    /// <summary>
    ///   Composes two rotations by adding their quarter turns; flip components are ignored.
    /// </summary>
    public static RotateFlipType Compose(RotateFlipType frame, RotateFlipType landmark)
    {
        // The turns add modulo four. For example, a Rotate270 frame composed with a Rotate180
        // landmark gives 5 turns, which wraps to Rotate90.
        return FromQuarterTurns(QuarterTurns(frame) + QuarterTurns(landmark));
    }

    /// <summary>
    /// Any value other than the three plain rotations, including the flipped ones, counts as zero
    /// turns.
    /// </summary>
    internal static int QuarterTurns(RotateFlipType rotation) => rotation switch
    {
        RotateFlipType.Rotate90FlipNone => 1,
        RotateFlipType.Rotate180FlipNone => 2,
        RotateFlipType.Rotate270FlipNone => 3,
        _ => 0,
    };

    /// <summary>
    /// The double modulo keeps the result in 0 to 3 even for negative input, so -1 maps to
    /// Rotate270 instead of falling through to no rotation.
    /// </summary>
    internal static RotateFlipType FromQuarterTurns(int turns) => (((turns % 4) + 4) % 4) switch
    {
        1 => RotateFlipType.Rotate90FlipNone,
        2 => RotateFlipType.Rotate180FlipNone,
        3 => RotateFlipType.Rotate270FlipNone,
        _ => RotateFlipType.RotateNoneFlipNone,
    };
}
