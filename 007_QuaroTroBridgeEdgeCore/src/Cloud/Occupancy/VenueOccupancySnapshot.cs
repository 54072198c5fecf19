using System;

namespace QuaroTro.Bridge.Edge.Core.Cloud.Occupancy;

/// <summary>
/// Edge-owned, non-authoritative copy of the current venue occupancy. The cloud remains
/// the source of truth.
/// </summary>
public sealed record VenueOccupancySnapshot(
    VenueOccupancySettings Settings,
    int CurrentCount,
    string BusinessDayKey,
    long Version,
    bool AtCapacity,
    int? RemainingCapacity);

/// <summary>
/// Outcome of reading the occupancy from the cloud. Snapshot may be null, so check Success and
/// Snapshot before use; ErrorMessage carries the reason on failure.
/// </summary>
public sealed record VenueOccupancyGetResult(
    bool Success,
    VenueOccupancySnapshot? Snapshot,
    string? ErrorMessage);

/// <summary>A delta the edge asks the cloud to record (+1 admitted / -1 released).</summary>
public sealed record VenueOccupancyAdjustRequest(
    int Delta,
    string Reason,
    string Source,
    string? StationName = null,
    string? ScanId = null,
    string? PersonKey = null,
    string? Note = null);

/// <summary>
/// Skipped is separate from Success, and CurrentCount can be present without a full Snapshot, so
/// callers should handle each field as possibly null.
/// </summary>
public sealed record VenueOccupancyAdjustResult(
    bool Success,
    bool Skipped,
    VenueOccupancySnapshot? Snapshot,
    int? CurrentCount,
    string? ErrorCode,
    string? ErrorMessage);
