using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Health;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

public interface IScannerUsbPresenceMonitor
{
    bool IsM500Present { get; }
    bool IsNorvevoPresent { get; }
    bool IsBelmezaPresent { get; }
    /// <summary>
    /// Raised when the M500, Norvevo or Belmeza scanner appears or disappears on USB.
    /// </summary>
    event EventHandler<ScannerUsbPresenceChangedEventArgs>? PresenceChanged;
}
