using System.Threading;
using System.Threading.Tasks;

namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// Manager-PIN
/// override path for cross-edge network bans (<see cref="WatchBanKinds.NetworkBan"/>).
///
/// <para>
/// The kiosk no longer self-overrides network bans (clearing the local cache row
/// would just be re-ingested on the next sync, leaving the staff-facing UI
/// looking like the override "took" while the Decision still hit the ban page).
/// Instead, the override POSTs to a new mothership endpoint
/// <c>POST /bridge/ban-override</c> with the manager PIN + ban identifiers.
/// The mothership validates the PIN against
/// <c>ManagerPinService.ValidatePinAsync(pin)</c>, flips the canonical
/// <c>BanListEntries.BanIsActive</c> row to <c>BanIsActive = false</c>, and
/// writes an audit row. The next per-edge sync propagates the
/// inactive row across every edge, lifting the cross-edge ban.
/// </para>
///
/// <para>
/// Callers (the BanPageViewModel UI path) construct a
/// <see cref="WatchBanEntry"/> with the canonical PK fields populated:
/// <c>Id</c> (DynamoDB sort key — for NetworkBan this carries the originating
/// ScanSessions.SessionId), <c>UserUid</c>, <c>BanType</c> (for classification
/// only — the override always targets the <c>(UserUid, BanType="NetworkBan")</c>
/// row regardless of the local cache's BanType value), and <c>Reason</c> +
/// <c>BanSource</c> (display-only context).
/// </para>
///
/// <para>
/// Error semantics mirror the legacy <c>OverrideBanAsync</c> path. Transport
/// failures (DNS, TCP, 5xx, timeout) surface as
/// <see cref="NetworkBanOverrideOutcome.NetworkOffline"/> so the UI can render
/// an inline "needs online override" message and retain the PIN without
/// burning anti-brute-force credit. PIN rejection (401), circuit-breaker (423),
/// and validation errors (400) surface as
/// <see cref="NetworkBanOverrideOutcome.InvalidPin"/> /
/// <see cref="NetworkBanOverrideOutcome.CircuitBreakerActive"/> /
/// <see cref="NetworkBanOverrideOutcome.ValidationError"/>.
/// </para>
/// </summary>
public interface INetworkBanOverrideService
{
    /// <summary>
    /// POSTs the manager PIN plus ban identifiers to
    /// <c>POST /bridge/ban-override</c>. Resolves with a typed outcome; never
    /// throws for transport / business-rule failures. Cancellation propagates
    /// `OperationCanceledException` so the UI can stop its own spinner.
    /// </summary>
    Task<NetworkBanOverrideResult> IgnoreNetworkBanAsync(WatchBanEntry entry, string pin, CancellationToken ct);
}
