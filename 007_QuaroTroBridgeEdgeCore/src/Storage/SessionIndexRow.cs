/*
 * Immutable index entry for one captured session, with optional document fields and upload state,
 * plus the helper that derives its lowercase name-search key.
 */
using System;

namespace QuaroTro.Bridge.Edge.Core.Storage;

public sealed record SessionIndexRow(
    string SessionId,
    DateTime CapturedAtUtc,
    string Verdict,
    string ScannerFamily,
    string FolderPath,
    string? IdNumber,
    string? FirstName,
    string? LastName,
    string? Sex,
    string? DocumentType,
    string? Nationality,
    DateOnly? DateOfBirth,
    string? IssuingState,
    bool IsUploaded,
    long? ProfileId = null,
    string? PrimaryReason = null)
{
    public static string ComputeNameSearch(string? firstName, string? lastName)
    {
        var first = firstName?.Trim() ?? string.Empty;
        var last = lastName?.Trim() ?? string.Empty;
        if (first.Length == 0 && last.Length == 0)
        {
            return string.Empty;
        }
        // The second Trim drops the joining space when one part is empty: (null, " Smith") gives
        // "smith", while ("John", "Doe") gives "john doe".
        return $"{first} {last}".Trim().ToLowerInvariant();
    }
}
