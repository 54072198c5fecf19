using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Switches handheld scanning on and off and announces each change.
/// </summary>
public interface IHandheldScannerController
{
    bool IsEnabled { get; }
    event EventHandler<bool>? EnabledChanged;
    Task EnableAsync(CancellationToken ct);
    Task DisableAsync(CancellationToken ct);
}
