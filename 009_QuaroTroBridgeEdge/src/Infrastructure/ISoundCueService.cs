using QuaroTro.Bridge.Edge.Core.Decision;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>Audible cues: one per verdict, and the capture click.</summary>
public interface ISoundCueService
{
    void PlayForVerdict(DecisionVerdict verdict);

    void PlayCaptureCue();
}
