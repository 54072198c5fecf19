using System.Threading;
using System.Threading.Tasks;

namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// Thin transport surface for mothership watch/ban actions used by kiosk UI flows.
/// </summary>
public interface IWatchBanCloudOperations
{
    /// <summary>
    /// Adds or updates listed profile/media metadata in the selected list.
    /// </summary>
    Task<WatchBanSyncResult> SyncEntryAsync(
        WatchBanListType listType,
        WatchBanSyncRequest request,
        CancellationToken ct);

    /// <summary>
    /// Removes one listed profile from the selected list.
    /// </summary>
    Task<WatchBanDeleteResult> DeleteEntryAsync(
        WatchBanListType listType,
        WatchBanDeleteRequest request,
        CancellationToken ct);

    /// <summary>
    /// Queues a quiet override. The entry <see cref="WatchBanQuietOverrideRequest.Kind"/>
    /// determines whether the server stamps an admin-bypass audit row
    /// (<c>LogUnblock</c>) or a manager-PIN audit row (<c>UserBans</c>) — the
    /// operator's UI path determines which is set, never the other way around
    /// (Spec Section 1.3 + Section 3.1).
    /// </summary>
    Task<WatchBanOverrideResult> QuietOverrideAsync(
        WatchBanQuietOverrideRequest request,
        CancellationToken ct);
}
