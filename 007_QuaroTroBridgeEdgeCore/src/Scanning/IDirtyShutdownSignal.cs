using System.Threading;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

public interface IDirtyShutdownSignal
{
    /// <summary>
    /// Read-only here. This interface gives no way to set or clear the flag.
    /// </summary>
    bool IsDirtyShutdown { get; }
}
