namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Immutable per-row view of a scan for grid consumption.
/// Carries subject identity, document metadata, capture timestamp,
/// denormalized reason-code aggregates, and repeat-visitor counts.
/// </summary>
public sealed record SessionSummary(
    string SessionId,
    string Verdict,
    string? ScannerFamily,
    DateTime? CapturedAtUtc,
    string FolderPath,
    string? IdNumber,
    string? FirstName,
    string? LastName,
    bool IsUploaded,
    string? Sex = null,
    string? DocumentType = null,
    string? Nationality = null,
    DateOnly? DateOfBirth = null,
    string? IssuingState = null,
    long? ProfileId = null,
    // Denormalised aggregates so the grid can render Prev + Dup
    // columns without a per-row lookup on every repaint.
    int PrevCount = 0,
    int? DupSeconds = null,
    // True when the row's profile has an active hard block.
    bool IsCurrentlyBanned = false,
    // Same-night caution for the row.
    bool IsCurrentlyWatched = false,
    // Most-restrictive active reason code (e.g. "BANNED",
    // "UNDERAGE", "MINOR").
    string? PrimaryReason = null);
