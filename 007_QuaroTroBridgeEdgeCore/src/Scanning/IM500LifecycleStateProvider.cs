namespace QuaroTro.Bridge.Edge.Core.Scanning;

public interface IM500LifecycleStateProvider
{
    /// <summary>
    /// Where the M500 SDK stands: uninitialized, ready, init failed or disconnected.
    /// </summary>
    M500SdkResult State { get; }
}
