using System;
using System.Drawing;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// The five facial keypoints of a detected face.
///
/// "Right"/"Left" name screen quadrants, not the subject's sides.
/// </summary>
public readonly record struct FaceLandmarks(
    PointF RightEye,
    PointF LeftEye,
    PointF NoseTip,
    PointF RightMouthCorner,
    PointF LeftMouthCorner)
{
    /// <summary>Centre of both eyes.</summary>
    public PointF EyeCentre => Midpoint(RightEye, LeftEye);

    /// <summary>Centre of both mouth corners.</summary>
    public PointF MouthCentre => Midpoint(RightMouthCorner, LeftMouthCorner);

    /// <summary>Distance between the eyes.</summary>
    public float InterocularDistance => Distance(RightEye, LeftEye);

    /// <summary>Eye-centre to mouth-centre distance.</summary>
    public float EyeToMouthDistance => Distance(EyeCentre, MouthCentre);

    /// <summary>
    /// Plain average of the two points, e.g. eyes at (10,20) and (30,20) give (20,20).
    /// </summary>
    private static PointF Midpoint(PointF a, PointF b) => new((a.X + b.X) / 2f, (a.Y + b.Y) / 2f);

    /// <summary>
    /// Euclidean distance; e.g. a 3 by 4 offset gives 5. Always non-negative, and zero when the two
    /// points coincide.
    /// </summary>
    private static float Distance(PointF a, PointF b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return MathF.Sqrt((dx * dx) + (dy * dy));
    }
}
