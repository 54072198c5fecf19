namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// This is a lifecycle state, not a per-call return code; see IM500LifecycleStateProvider.
/// </summary>
public enum M500SdkResult
{
    Uninitialized,
    Ready,
    InitFailed,
    Disconnected,
}
