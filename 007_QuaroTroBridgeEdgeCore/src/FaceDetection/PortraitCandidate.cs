using System.Drawing;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
///   One face candidate, with every cue the discriminator weighs: <see cref="Box"/> and
///   <see cref="Landmarks"/> service the geometry test; <see cref="DetectorScore"/> and
///   <see cref="AreaFraction"/> are the detector's own opinion of the face; <see cref="Contrast"/>
///   and <see cref="SkinFraction"/> say how much of a portrait the region holds. <see
///   cref="IsFromBackChannel"/> marks a candidate that came from the back channel.
/// </summary>
public readonly record struct PortraitCandidate(
    RectangleF Box,
    FaceLandmarks Landmarks,
    float DetectorScore,
    float AreaFraction,
    float Contrast,
    float SkinFraction,
    bool IsFromBackChannel);
