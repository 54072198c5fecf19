using System.Drawing;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// The outcome of a face-orientation probe: which cardinal rotation to apply,
/// the confidence at each rotation, and whether the call is decisive.
/// </summary>
/// <remarks>
/// <para>
/// <b>Rotation</b> is the <c>RotateFlipType</c> that would make the artefact
/// read upright - 0 / 90 / 180 / 270.
/// </para>
/// <para>
/// <b>IsDecisive</b> must be true for any rotation to be applied. An
/// <c>Inconclusive</c> verdict carries <c>Rotation = 0</c>, all confidences
/// at zero and is not decisive.
/// </para>
/// </remarks>
public sealed record FaceOrientationVerdict(
    RotateFlipType Rotation,
    float ConfidenceAt0,
    float ConfidenceAt180,
    bool IsDecisive,
    float ConfidenceAt90 = 0f,
    float ConfidenceAt270 = 0f,
    bool FromBackChannel = false)
{
    /// <summary>
    /// A non-decisive verdict that leaves the artefact unrotated.
    /// </summary>
    public static FaceOrientationVerdict Inconclusive { get; } =
        new(Rotation: RotateFlipType.RotateNoneFlipNone,
            ConfidenceAt0: 0f,
            ConfidenceAt180: 0f,
            IsDecisive: false);

    /// <summary>
    /// A non-decisive verdict never rotates, even when Rotation holds 180.
    /// </summary>
    public bool ShouldRotate180 =>
        IsDecisive && Rotation == RotateFlipType.Rotate180FlipNone;

    /// <summary>True when the decisive call is anything other than 0.</summary>
    public bool ShouldApplyRotation =>
        IsDecisive && Rotation != RotateFlipType.RotateNoneFlipNone;

    /// <summary>
    /// Picks the confidence matching Rotation; any value other than 90, 180 or 270, including flip
    /// types, reads ConfidenceAt0.
    /// </summary>
    public float WinningConfidence => Rotation switch
    {
        RotateFlipType.Rotate90FlipNone => ConfidenceAt90,
        RotateFlipType.Rotate180FlipNone => ConfidenceAt180,
        RotateFlipType.Rotate270FlipNone => ConfidenceAt270,
        _ => ConfidenceAt0,
    };
}
