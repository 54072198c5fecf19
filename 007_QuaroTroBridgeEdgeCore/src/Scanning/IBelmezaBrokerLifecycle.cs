using System.Text.Json;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Broker-child lifecycle.
/// </summary>
public interface IBelmezaBrokerLifecycle
{
    /// <summary>
    /// Restarts the broker child for the given reason.
    /// </summary>
    Task RestartBrokerAsync(string reason, CancellationToken ct);
}
