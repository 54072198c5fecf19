using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuaroTro.Bridge.Edge.Core.WatchBan;

namespace QuaroTro.Bridge.Edge.Core.Storage;

/// <summary>
/// Local SQLite cache of the Ban and Watch lists, selected by WatchBanListType.
/// </summary>
public interface ISqliteWatchBanStore
{
    /// <summary>
    /// Writes the whole entry list for one list type in a single call. UpsertEntryAsync handles one
    /// entry at a time.
    /// </summary>
    Task PersistListAsync(WatchBanListType listType, IReadOnlyList<WatchBanEntry> entries, CancellationToken ct);
    Task UpsertEntryAsync(WatchBanEntry entry, CancellationToken ct);

    /// <summary>
    /// Loads Ban + Watch entries from the local SQLite cache.
    /// Cold startup path — the UI thread reads this once on launch so the kiosk
    /// paints cached data even on a network-down cold start.
    /// </summary>
    Task<IReadOnlyList<WatchBanEntry>> LoadAllAsync(CancellationToken ct);

    /// <summary>
    /// Counts entries for a single list type, not both lists combined.
    /// </summary>
    Task<int> CountAsync(WatchBanListType listType, CancellationToken ct);
}
