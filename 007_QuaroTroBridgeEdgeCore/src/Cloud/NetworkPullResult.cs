using System.Text.Json;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Outcome of a single network-list pull (v87). Carries raw JsonElements so
/// <see cref="NetworkListManager"/> can re-extract per-event fields via
/// <see cref="WatchlistManager.GetIntFieldValue"/> and
/// <see cref="WatchlistManager.ConvertVersionedJsonToEvent"/>, both of which
/// already handle the manager and bridge wire-shape variants.
/// </summary>
public sealed record NetworkPullResult(
    bool Success,
    List<JsonElement> BanEntries,
    List<JsonElement> WatchEntries,
    string? ErrorMessage
);
