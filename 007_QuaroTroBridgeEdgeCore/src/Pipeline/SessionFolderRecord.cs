/*
 * Carries one session folder's path, upload flag, scan time and optional identity-document fields
 * as an immutable value.
 */
namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// The last six parameters default to null, so callers may pass only the first seven.
/// </summary>
public sealed record SessionFolderRecord(
    string SessionId,
    string DirectoryPath,
    bool IsUploaded,
    DateTime? ScannedAtUtc,
    string? IdNumber,
    string? FirstName,
    string? LastName,
    string? Sex = null,
    string? DocumentType = null,
    string? Nationality = null,
    DateOnly? DateOfBirth = null,
    string? IssuingState = null);
