namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>Thrown for any wfx/RPC/process-level failure of the worker.</summary>
internal sealed class BelmezaWorkerException : Exception
{
    /// <summary>
    /// Used for SDK, RPC and process failures alike, so the message is the only thing that tells
    /// them apart.
    /// </summary>
    public BelmezaWorkerException(string message) : base(message) { }
    /// <summary>
    /// Keeps the underlying pipe or process exception as the inner exception so its cause and stack
    /// survive rethrow.
    /// </summary>
    public BelmezaWorkerException(string message, Exception innerException) : base(message, innerException) { }
}
