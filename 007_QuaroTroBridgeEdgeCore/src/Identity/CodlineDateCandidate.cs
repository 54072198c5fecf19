namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// A single date candidate found in a code line, with the field it came from,
/// the transform and pattern used, and its confidence.
/// </summary>
public sealed record CodlineDateCandidate(
    DateOnly Date,
    int FieldIndex,
    string TransformName,
    string TransformedValue,
    string PatternUsed,
    double Confidence);
