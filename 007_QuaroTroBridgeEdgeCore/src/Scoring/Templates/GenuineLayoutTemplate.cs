using System.Collections.Generic;

namespace QuaroTro.Bridge.Edge.Core.Scoring.Templates;

/// <summary>
/// Canonical layout of a genuine doc expressed as relative zones plus aspect bounds.
/// <para>
/// Currently constructed exclusively through <see cref="Generic"/>.
/// </para>
/// </summary>
public sealed record GenuineLayoutTemplate(
    string Name,
    string Source,
    double AspectRatioMin,
    double AspectRatioMax,
    int MinWidthPx,
    int MinHeightPx,
    IReadOnlyList<GenuineLayoutRegion> Regions)
{
    /// <summary>
    /// Module-level fallback used when no jurisdiction-specific template is loaded.
    /// Accepts landscape aspect ratios between 1.45:1 and 1.7:1.
    /// </summary>
    public static GenuineLayoutTemplate Generic { get; } = new(
        Name: "generic_dl",
        Source: "built-in",
        AspectRatioMin: 1.45,
        AspectRatioMax: 1.7,
        MinWidthPx: 300,
        MinHeightPx: 180,
        Regions: new[]
        {
            new GenuineLayoutRegion("photo",        0.00, 0.38, 0.08, 0.70),
            new GenuineLayoutRegion("name_area",    0.30, 0.95, 0.05, 0.35),
            new GenuineLayoutRegion("data_fields",  0.30, 0.95, 0.30, 0.75),
            new GenuineLayoutRegion("barcode_area", 0.00, 1.00, 0.70, 1.00),
        });
}

/// <summary>
/// Relative-coordinate rectangle (0..1) describing where a feature lives on the doc.
/// </summary>
public sealed record GenuineLayoutRegion(string Name, double XMin, double XMax, double YMin, double YMax);
