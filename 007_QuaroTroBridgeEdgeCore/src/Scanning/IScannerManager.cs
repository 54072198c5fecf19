using QuaroTro.Bridge.Edge.Core;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Manages the registered scanners, the active scanner and the scanner loop lifecycle.
/// </summary>
public interface IScannerManager
{
    IReadOnlyList<IScanner> RegisteredScanners { get; }
    IScanner? ActiveScanner { get; }
    ScannerFamily? ActiveFamily { get; }
    void Register(IScanner scanner);
    void SetActive(IScanner scanner);

    /// <summary>
    /// Calling again after a start, before a stop, does nothing.
    /// </summary>
    Task StartAsync(nint shellHwnd, CancellationToken ct);
    Task StopAsync(CancellationToken ct);
}
