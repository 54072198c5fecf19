namespace QuaroTro.Bridge.Edge.Core.Imaging;

/// <summary>
/// NoCandidate is the zero value, so an unset outcome reads as no candidate.
/// </summary>
public enum DocumentBoundaryOutcome
{
    NoCandidate,
    Detected,
    FillsFrame,
    DecodeFailed,
}
