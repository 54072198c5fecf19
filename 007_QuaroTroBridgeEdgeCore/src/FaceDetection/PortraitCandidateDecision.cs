namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// AcceptAsIs is the zero value, so an unset decision reads as acceptance.
/// </summary>
public enum PortraitCandidateDecision
{
    AcceptAsIs,
    AcceptCropped,
    Reject,
    Gated,
}
