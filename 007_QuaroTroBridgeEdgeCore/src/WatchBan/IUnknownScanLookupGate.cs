namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// Process-wide gate so a concurrent non-Unknown scan can mark its session
/// <see cref="ScanSession.UnknownSearchInterrupted"/> = true. The
/// Unknown Scan Lookup orchestrator enters this gate while awaiting the
/// customer commit dialog; <see cref="IWatchBanListService"/> calls
/// <see cref="IsBlocking"/> at the end of <c>Check()</c> to decide whether to
/// surface a pending Unknown interruption signal.
///
/// <para>
/// Spec Section 3.11.2 — concurrent Admin Search or ban/watch lookup during
/// commit dialog displays the customer prominently with "Unknown search
/// interrupted" text and persists the flag on the new session.
/// </para>
/// </summary>
public interface IUnknownScanLookupGate
{
    /// <summary>
    /// IsBlocking is read from the ban/watch check path while another flow may hold the gate.
    /// Callers are expected to pair each Enter with an Exit so the gate does not stay blocking.
    /// </summary>
    bool IsBlocking { get; }
    void Enter();
    /// <summary>
    /// Call this on every exit path from the commit dialog, including cancellation and errors.
    /// </summary>
    void Exit();
}
