using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scanning;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;

namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Disposable, so hold it in a using block; TryRequestCancellation's return value tells whether the
/// request took effect.
/// </summary>
public interface ISessionInFlightScope : IDisposable
{
    Guid ScopeId { get; }
    string SessionId { get; }
    ScannerFamily Family { get; }
    DateTime StartedUtc { get; }
    CancellationToken CancellationToken { get; }
    bool CancellationRequested { get; }
    bool TryRequestCancellation();
}
