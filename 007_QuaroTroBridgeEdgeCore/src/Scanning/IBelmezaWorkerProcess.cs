namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Abstraction over a child worker process.
/// </summary>
internal interface IBelmezaWorkerProcess : IDisposable
{
    /// <summary>Writer end of the request pipe (process stdin).</summary>
    TextWriter Input { get; }
    /// <summary>Reader end of the response pipe (process stdout).</summary>
    TextReader Output { get; }
    /// <summary>True if the underlying process has exited (graceful or crash).</summary>
    bool HasExited { get; }
    /// <summary>Best-effort kill.</summary>
    void Kill();
}
