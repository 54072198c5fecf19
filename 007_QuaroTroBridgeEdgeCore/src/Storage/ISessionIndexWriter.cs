/*
 * Write-side contract for a session index keyed by string session id: insert, mark uploaded, link
 * a profile id, delete, and prune against available roots.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroTro.Bridge.Edge.Core.Storage;

public interface ISessionIndexWriter
{
    Task InsertAsync(SessionIndexRow row, CancellationToken ct);
    Task SetUploadedAsync(string sessionId, CancellationToken ct);
    Task SetProfileIdAsync(string sessionId, long profileId, CancellationToken ct);
    Task DeleteAsync(string sessionId, CancellationToken ct);
    Task<int> PruneMissingFoldersAsync(IReadOnlyCollection<string> availableRoots, CancellationToken ct);
}
