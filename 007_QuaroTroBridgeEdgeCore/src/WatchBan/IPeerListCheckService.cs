using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// On-demand peer-list lookup against
/// <c>POST /bridge/check-peer-bans</c>. Called once per scan by
/// <c>ScanPipelineEngine</c>; the matching flags land on the scan session
/// for analytics only — they are NEVER added to the local Ban/Watch caches
/// or used to flip a pass verdict.
///
/// <para>
/// Defense in depth: the server only matches entries with
/// <c>isNetworkEntry=1</c>, but the client also gates by
/// <c>li.user_uid != clientUserUid</c> when ingesting — a malformed server
/// response can never paint the operator's own ban.
/// </para>
///
/// <para>
/// Failure handling matches <see cref="ISqliteWatchBanStore"/>'s
/// <c>IncludeNetworkBans</c> path: any HTTP / network failure collapses to an
/// empty result so a flaky network never blocks the verdict.
/// </para>
/// </summary>
public interface IPeerListCheckService
{
    /// <summary>
    /// Hands a single-identity check to the mothership. Empty result on offline /
    /// failure / single-edge install (no peers to compare against).
    /// </summary>
    Task<PeerListCheckResult> CheckAsync(
        string idNumber,
        string firstName,
        string lastName,
        DateOnly? dob,
        CancellationToken ct);
}
