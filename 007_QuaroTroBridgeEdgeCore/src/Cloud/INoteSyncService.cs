using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Storage;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

public interface INoteSyncService
{
    /// <summary>
    /// Queues one note entry in the outbox for cloud sync.
    /// </summary>
    Task<long> EnqueueAsync(NoteOutboxEntry entry, CancellationToken ct);
}
