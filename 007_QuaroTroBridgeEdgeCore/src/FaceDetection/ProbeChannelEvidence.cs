using System.Drawing;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// One reading of a channel's portrait-zone frame: how strongly the Haar cascade fired on each of the four
/// rotations.
/// </summary>
/// <param name="HaarHitAt">Per-rotation hit test. Null on paths that only carry the per-rotation scores.</param>
internal readonly record struct ProbeChannelEvidence(
    float C0,
    float C90,
    float C180,
    float C270,
    bool FromBackChannel = false,
    Func<RotateFlipType, bool>? HaarHitAt = null);
