using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Scoring;
using QuaroTro.Bridge.Edge.Core.Storage;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Persists a scan session; the call is asynchronous and can be cancelled.
/// </summary>
public interface ISessionPersister
{
    Task<string> PersistAsync(ScanSession session, CancellationToken ct);
}
