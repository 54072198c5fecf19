using System.Collections.Generic;

namespace QuaroTro.Bridge.Edge.Core.Imaging;

/// <summary>
/// Tunables for <see cref="IDocumentBoundaryDetector"/>.
/// </summary>
/// <param name="AspectRatios">Accepted long-side/short-side ratios, one per known form factor.</param>
/// <param name="AspectTolerance">
/// Fractional tolerance around each ratio. Generous enough to forgive perspective, which shortens
/// one pair of sides — small enough to keep other shapes out.
/// </param>
/// <param name="MinAreaFraction">Smallest candidate, as a fraction of the frame area, worth cropping to.</param>
/// <param name="MaxAreaFraction">A candidate covering this much or more adds nothing, so the frame is kept whole.</param>
/// <param name="MarginPercent">Pixels added around the result, as a percentage of the frame's shorter side.</param>
/// <param name="MinRectangularity">Smallest ratio of a contour's area to the area of its minimum enclosing rectangle.</param>
public sealed record DocumentBoundaryOptions(
    IReadOnlyList<double> AspectRatios,
    double AspectTolerance,
    double MinAreaFraction,
    double MaxAreaFraction,
    double MarginPercent,
    double MinRectangularity);
