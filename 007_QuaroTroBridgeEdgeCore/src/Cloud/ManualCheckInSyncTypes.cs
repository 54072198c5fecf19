/*
 * Records that carry a manual check-in search result: a status plus the matched profiles, each
 * with optional identity fields.
 */
namespace QuaroTro.Bridge.Edge.Core.Cloud;

public sealed record ManualCheckInSearchOutcome(
    ManualCheckInSearchStatus Status,
    IReadOnlyList<ManualCheckInSearchResult> Results);

/// <summary>
/// ProfileVerified defaults to null when omitted, which keeps it apart from an explicit false.
/// </summary>
public sealed record ManualCheckInSearchResult(
    long ProfileId,
    string? FirstName,
    string? LastName,
    DateOnly? DateOfBirth,
    string? IdNumber,
    string? IdState,
    DateTime? LastSeenUtc,
    bool HasFaceCrop,
    bool? ProfileVerified = null);
