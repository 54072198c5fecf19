using System;
using System.Collections.Generic;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.VisitHistory;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Static helper that translates the wire-shape
/// <see cref="ManualCheckInSearchResult"/> into the cockpit's
/// <see cref="VisitHistoryEntry"/> and <see cref="SessionSummary"/> row shapes.
///
/// <para>Cloud-profile rows don't carry a session id, so one is synthesised as
/// <c>"profile:" + ProfileId</c>; the row's SessionId is therefore never
/// empty and the prefix marks the row as a cloud profile.</para>
///
/// <para>This mapper is a pure transformation — it does NOT log, persist,
/// or expose personal data beyond the row shape handed to the caller.</para>
/// </summary>
public static class ManualCheckInSearchMapper
{
    /// <summary>
    /// SessionId prefix for cloud-profile rows, synthesised as
    /// <c>"profile:" + ProfileId</c>.
    /// </summary>
    public const string CloudProfileSessionIdPrefix = "profile:";

    /// <summary>
    /// Maps a wire-shape search result list to cockpit <see cref="VisitHistoryEntry"/>
    /// rows. Insertion order is preserved.
    /// </summary>
    public static IReadOnlyList<VisitHistoryEntry> ToVisitHistoryEntries(
        IReadOnlyList<ManualCheckInSearchResult> results)
    {
        ArgumentNullException.ThrowIfNull(results);

        // Pre-sizing to the input count is exact because every result maps to exactly one row; an
        // empty input gives an empty list.
        var rows = new List<VisitHistoryEntry>(results.Count);
        foreach (var r in results)
            rows.Add(ToVisitHistoryEntry(r));

        return rows;
    }

    /// <summary>
    /// Maps a wire-shape search result list to recent-customer
    /// <see cref="SessionSummary"/> rows. Insertion order is preserved.
    ///
    /// <para>SessionId is the synthesised <c>"profile:" + ProfileId</c>.
    /// CapturedUtc is filled from LastSeenUtc — recent rows don't have an
    /// independent capture event.</para>
    /// </summary>
    public static IReadOnlyList<SessionSummary> ToSessionSummaries(
        IReadOnlyList<ManualCheckInSearchResult> results)
    {
        ArgumentNullException.ThrowIfNull(results);

        var rows = new List<SessionSummary>(results.Count);
        foreach (var r in results)
            rows.Add(ToSessionSummary(r));

        return rows;
    }

    /// <summary>Maps a single wire-shape row to a <see cref="SessionSummary"/>.</summary>
    public static SessionSummary ToSessionSummary(ManualCheckInSearchResult r)
    {
        ArgumentNullException.ThrowIfNull(r);

        // A null ProfileId yields just "profile:", so distinct profiles are only distinguishable
        // when ProfileId is set.
        var syntheticSessionId = $"{CloudProfileSessionIdPrefix}{r.ProfileId}";

        return new SessionSummary(
            SessionId: syntheticSessionId,
            DocumentType: string.Empty,    // cloud row has no document-type signal
            Verdict: string.Empty,         // recent rows are not screening outcomes
            ScannerFamily: null,
            CapturedAtUtc: r.LastSeenUtc,
            FolderPath: string.Empty,
            IdNumber: r.IdNumber,
            FirstName: r.FirstName,
            LastName: r.LastName,
            IsUploaded: false,
            DateOfBirth: r.DateOfBirth,
            IssuingState: r.IdState,
            ProfileId: r.ProfileId);
    }

    /// <summary>Maps a single wire-shape row to a <see cref="VisitHistoryEntry"/>.</summary>
    public static VisitHistoryEntry ToVisitHistoryEntry(ManualCheckInSearchResult r)
    {
        ArgumentNullException.ThrowIfNull(r);

        var syntheticSessionId = $"{CloudProfileSessionIdPrefix}{r.ProfileId}";
        // A missing LastSeenUtc becomes DateTime.MinValue rather than null, so such rows carry the
        // earliest possible timestamp and sort before all real visits.
        var capturedLocal = r.LastSeenUtc.HasValue ? r.LastSeenUtc.Value.ToLocalTime() : DateTime.MinValue;

        return new VisitHistoryEntry(
            SessionId: syntheticSessionId,
            SessionFolder: string.Empty,
            ScanTimeLocal: capturedLocal,
            IdNumber: r.IdNumber,
            ScannerFamily: null,
            FirstName: r.FirstName,
            LastName: r.LastName,
            DateOfBirth: r.DateOfBirth,
            ProfileId: r.ProfileId,
            HasFaceCrop: r.HasFaceCrop,
            ProfileVerified: r.ProfileVerified);
    }
}
