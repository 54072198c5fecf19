namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Shared flag telling other components whether a Norvevo capture is running.
/// </summary>
public interface INorvevoCaptureState
{
    bool IsNorvevoCaptureActive { get; }
    void MarkActive();
    void MarkIdle();
}
