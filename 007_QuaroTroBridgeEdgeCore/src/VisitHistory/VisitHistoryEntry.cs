using System;

namespace QuaroTro.Bridge.Edge.Core.VisitHistory;

/// <summary>
/// Grouped display row for the kiosk Visit History panel. One entry per
/// ID-scan session, not per individual scan event, carrying the latest
/// scanned identity of that session.
/// </summary>
public sealed record VisitHistoryEntry(
    string SessionId,
    string SessionFolder,
    string? FirstName,
    string? LastName,
    DateOnly? DateOfBirth,
    string? IdNumber,
    string? ScannerFamily,
    DateTime ScanTimeLocal,
    long? ProfileId = null,
    bool HasFaceCrop = false,
    bool? ProfileVerified = null)
{
    /// <summary>
    /// Missing names become empty before trimming, so one null name yields just the other, and both
    /// null yields an empty string rather than a lone space.
    /// </summary>
    public string FullName =>
        $"{FirstName ?? string.Empty} {LastName ?? string.Empty}".Trim();
}
