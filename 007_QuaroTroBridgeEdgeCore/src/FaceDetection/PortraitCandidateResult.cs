/*
 * Pairs a gate decision with portrait bytes; Accepted depends only on the bytes being non-empty,
 * never on Decision.
 */
namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

public sealed record PortraitCandidateResult(
    PortraitCandidateDecision Decision,
    byte[]? Portrait)
{
    public static PortraitCandidateResult Rejected { get; }
        = new(PortraitCandidateDecision.Reject, Portrait: null);

    public bool Accepted => Portrait is { Length: > 0 };
}
