using System.Threading;
using System.Threading.Tasks;
using QuaroTro.Bridge.Edge.Core.Pipeline;

namespace QuaroTro.Bridge.Edge.Core.VisitHistory;

/// <summary>
/// Builds a synchronous offline pass-state
/// <see cref="ScanSession"/> from the customer's last recorded visit. Used by
/// the customer search flow's "Check in @ Time" tile path when the kiosk has
/// no live scan in front of the operator.
///
/// <para>
/// Contract: never makes a network call, never saves images, never overwrites
/// <see cref="VisitHistoryEntry.FirstVisitTime"/> on StatGuard. The synthetic
/// session carries an OfflineBanner so the UI / audit trail clearly distinguishes
/// it from a real online scan.
/// </para>
/// </summary>
public interface IManualCheckInExecutor
{
    /// <summary>
    /// The returned session is synthetic and built only from this history entry, under the contract
    /// stated above.
    /// </summary>
    Task<ScanSession> ExecuteAsync(VisitHistoryEntry entry, CancellationToken ct);
}
