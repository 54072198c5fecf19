namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Failure of the out-of-process AviScan worker: it could not be started, closed its pipe, sent an
/// unreadable frame or reported a fault.
/// </summary>
public sealed class BelmezaAviScanWorkerException : Exception
{
    public BelmezaAviScanWorkerException(string message)
        : base(message)
    {
    }

    public BelmezaAviScanWorkerException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
