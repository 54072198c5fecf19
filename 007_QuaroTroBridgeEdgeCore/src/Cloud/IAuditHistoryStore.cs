namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Read-only access to the edge station's local append-only audit log (the privileged
/// <c>audit_log</c> table) for the admin history grid. Core defines
/// only the contract.
/// </summary>
public interface IAuditHistoryStore
{
    /// <summary>
    /// Buffers an audit event from a synchronous caller (e.g. the UI thread) for
    /// durable append. Fire-and-forget; never throws.
    /// </summary>
    void Append(AuditEntry entry);

    /// <summary>
    /// Returns audit rows in <c>[fromUtc, toUtc)</c>, newest first, paginated.
    /// </summary>
    /// <param name="fromUtc">Inclusive window start (UTC).</param>
    /// <param name="toUtc">Exclusive window end (UTC).</param>
    /// <param name="actionFilter">Exact action to filter on, or null/empty for all actions.</param>
    /// <param name="skip">Rows to skip (for paging).</param>
    /// <param name="take">Maximum rows to return.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<IReadOnlyList<AuditEntry>> GetHistoryAsync(
        DateTime fromUtc,
        DateTime toUtc,
        string? actionFilter,
        int skip,
        int take,
        CancellationToken ct);

    /// <summary>
    /// Returns the distinct action set present in the local log, for the UI filter.
    /// </summary>
    Task<IReadOnlyList<string>> GetDistinctActionsAsync(CancellationToken ct);

    /// <summary>
    /// Total number of audit rows across all time. Count support for the
    /// "All Time" scope so the grid can size its pump without loading every row.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    public Task<int> GetTotalCountAsync(CancellationToken ct);

    /// <summary>
    /// Returns the number of audit rows in <c>[fromUtc, toUtc)</c> matching the given
    /// action filter (or all actions when null/empty) — the windowed count
    /// support. Implementations provide a true <c>COUNT(*)</c>.
    /// </summary>
    /// <param name="fromUtc">Inclusive window start (UTC).</param>
    /// <param name="toUtc">Exclusive window end (UTC).</param>
    /// <param name="actionFilter">Exact action to filter on, or null/empty for all actions.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<int> GetFilteredCountAsync(DateTime fromUtc, DateTime toUtc, string? actionFilter, CancellationToken ct);
}
