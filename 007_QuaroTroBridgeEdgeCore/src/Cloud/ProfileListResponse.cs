using QuaroTro.Bridge.Edge.Core;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Typed view of the cloud's GET /api/app/profiles/list response.
/// Maps to the typed-result union: Success, NotFound, Retryable,
/// Permanent.
/// </summary>
/// <param name="Status">Round-trip outcome status.</param>
/// <param name="Profiles">
/// Full profile rows in this delta window. May span multiple pages -
/// callers iterate while HasMore is true.
/// </param>
/// <param name="DeletedIds">
/// Cloud-issued profile_id values to remove locally. canDeleteProfile
/// gates the deletion server-side (no recent visits within 24h); the
/// Edge always trusts the cloud's signal and removes locally.
/// </param>
/// <param name="HasMore">
/// True when the page hit ProfileListBatchSize and the caller should
/// send another round-trip with updatedSince = LastSeenUtc of the last
/// row to drain the rest.
/// </param>
/// <param name="ServerUtc">
/// Cloud-side time the response was assembled. Used to advance the local
/// last_profile_sync_utc as Date.now() can drift.
/// </param>
/// <param name="ErrorMessage">
/// Diagnostic detail string. Surfaced in review-log payloads when an
/// outcome is not Success.
/// </param>
public sealed record ProfileListResponse(
    ProfileListStatus   Status,
    IReadOnlyList<ProfileRow> Profiles,
    IReadOnlyList<long> DeletedIds,
    bool                HasMore,
    DateTime?           ServerUtc,
    string?             ErrorMessage = null);
