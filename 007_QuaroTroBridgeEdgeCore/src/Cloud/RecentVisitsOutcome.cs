using QuaroTro.Bridge.Edge.Core.VisitHistory;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Cloud recent-visits round-trip outcome. <see cref="Status"/> carries
/// three states the renderer banner needs to distinguish — a 200 with
/// rows (Success), a 200 with zero rows (SuccessEmpty), and a 5xx /
/// timeout / network failure (Failed). <see cref="Visits"/> is populated
/// for Success and SuccessEmpty and empty for Failed; the enricher
/// inspects <see cref="RecentVisitsStatus"/> when deciding whether to
/// emit a parallel "Refreshing..." skeleton vs. "Visit history
/// unavailable." banner.
/// </summary>
/// <param name="Status">Three-state discriminator. Mandatory; the
/// caller cannot distinguish empty from failure without it.</param>
/// <param name="Visits">Rows in ascending order by
/// <see cref="QuaroTro.Bridge.Edge.Core.VisitHistory.RecentVisitEntry.TimestampUtc"/>.
/// Populated on Success / SuccessEmpty; empty list on Failed.</param>
public sealed record RecentVisitsOutcome(
    RecentVisitsStatus                                              Status,
    IReadOnlyList<QuaroTro.Bridge.Edge.Core.VisitHistory.RecentVisitEntry> Visits);
