using System.Drawing;

namespace QuaroTro.Bridge.Edge.Core.Imaging;

/// <summary>
/// Outcome of looking for an ID in a captured frame.
/// </summary>
/// <param name="Outcome">Whether the detector recommends cropping.</param>
/// <param name="Bounds">
/// The border inside the frame, each axis normalised to 0..1 by the frame's size along it.
/// Empty unless <paramref name="Outcome"/> is <see cref="DocumentBoundaryOutcome.Detected"/>.
/// </param>
public readonly record struct DocumentBoundaryResult(
    DocumentBoundaryOutcome Outcome,
    RectangleF Bounds)
{
    /// <summary>The frame was kept whole for the stated reason.</summary>
    public static DocumentBoundaryResult Failed(DocumentBoundaryOutcome outcome) => new(outcome, RectangleF.Empty);
}
