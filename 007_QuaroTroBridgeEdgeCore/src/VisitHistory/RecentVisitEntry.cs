namespace QuaroTro.Bridge.Edge.Core.VisitHistory;

/// <summary>
/// Small payload returned by
/// <see cref="IVisitHistoryService.GetRecentForIdentityAsync"/> carrying only the
/// fields needed to show a recent visit.
/// </summary>
public sealed record RecentVisitEntry(
    string SessionId,
    DateTime ScanTimeLocal,
    string? Verdict,
    string? ScannerFamily,
    string? IdNumber);
