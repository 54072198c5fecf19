namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// Interlocked implementation of <see cref="IUnknownScanLookupGate"/>.
/// </summary>
public sealed class UnknownScanLookupGate : IUnknownScanLookupGate
{
    /// <summary>
    /// Stored as an int because Interlocked and Volatile have no bool overloads; 1 means blocking,
    /// 0 means not blocking.
    /// </summary>
    private int _blocking;

    /// <inheritdoc />
    public bool IsBlocking => Volatile.Read(ref _blocking) != 0;

    /// <inheritdoc />
    public void Enter() => Interlocked.Exchange(ref _blocking, 1);

    /// <inheritdoc />
    public void Exit() => Interlocked.Exchange(ref _blocking, 0);
}
