using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroTro.Bridge.Edge.Core.VisitHistory;

/// <summary>
/// Both methods return read-only lists. GetRecentForIdentityAsync reports failure as an empty list,
/// so an empty result does not mean the person has no visits.
/// </summary>
public interface IVisitHistoryService
{
    /// <summary>
    /// Searches visit history by name, date of birth, or ID number.
    /// Multi-word input is split into individual tokens and matched with OR logic.
    /// Returns deduplicated results (latest visit per person key), capped at maxResults.
    /// </summary>
    Task<IReadOnlyList<VisitHistoryEntry>> SearchAsync(string query, int maxResults, CancellationToken ct);

    /// <summary>
    /// Fetches every visit for the given
    /// identity over the lookback window
    /// (<see cref="QuaroTro.Bridge.Edge.Core.Configuration.DeviceSettings.VisitHistoryLookbackHours"/>),
    /// most-recent first. Uses {@code /bridge/search-visits/by-name} when every
    /// provided name/DOB token matches the precomputed SearchIndex; otherwise
    /// falls back to {@code /bridge/search-visits/by-id-rolling-hmac} (raw ID
    /// stays on-device — only the per-day HMAC rides the wire).
    /// <para>
    /// Conservative fallthrough: anything that doesn't pass the by-name
    /// precheck falls to the rolling-HMAC primary lookup. The backend's name
    /// matching is fuzzy (Levenshtein within particle-aware rules), so the
    /// eligibility guard avoids false positives that would otherwise blend
    /// distinct namesakes into one recency card.
    /// </para>
    /// Failures collapse to empty (network errors don't surface — recency is
    /// soft info that should never block the verdict screen).
    /// </summary>
    Task<IReadOnlyList<RecentVisitEntry>> GetRecentForIdentityAsync(
        string idNumber,
        string firstName,
        string lastName,
        DateOnly? dateOfBirth,
        int maxResults,
        string excludeSessionId,
        CancellationToken ct);
}
