using System.Threading;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Volatile boolean-style flag that records a dirty shutdown. Once set it stays set.
/// </summary>
public sealed class DirtyShutdownSignal : IDirtyShutdownSignal
{
    private int _dirty; // 0 = clean, 1 = dirty (Interlocked-compatible)

    public bool IsDirtyShutdown => Volatile.Read(ref _dirty) != 0;

    public void Set(bool dirty)
    {
        // Only a true value has effect; a dirty flag can never be cleared back to clean.
        if (!dirty)
        {
            return;
        }
        // Moves 0 to 1 atomically; later calls find 1 and leave it unchanged.
        Interlocked.CompareExchange(ref _dirty, 1, 0);
    }
}
