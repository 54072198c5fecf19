namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Thread-safe Norvevo capture-active flag. The capture path calls
/// <see cref="MarkActive"/> when it starts and <see cref="MarkIdle"/>
/// when it finishes.
/// </summary>
public sealed class NorvevoCaptureState : INorvevoCaptureState
{
    /// <summary>
    /// Held as an int rather than a bool so Volatile.Read and Volatile.Write can be used; any
    /// nonzero value reads as active, though only 0 and 1 are ever written.
    /// </summary>
    private int _active;

    /// <inheritdoc />
    public bool IsNorvevoCaptureActive => Volatile.Read(ref _active) != 0;

    /// <summary>Marks the Norvevo capture path active. Idempotent.</summary>
    public void MarkActive() => Volatile.Write(ref _active, 1);

    /// <summary>Marks the Norvevo capture path idle. Idempotent.</summary>
    public void MarkIdle() => Volatile.Write(ref _active, 0);
}
