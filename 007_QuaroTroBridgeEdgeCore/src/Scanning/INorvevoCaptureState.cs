namespace QuaroTro.Bridge.Edge.Core.Scanning;

public interface INorvevoCaptureState
{
    void MarkActive();
    void MarkIdle();
}
