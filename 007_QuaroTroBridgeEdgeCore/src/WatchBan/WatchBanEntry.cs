namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// A stored watch/ban entry. Parameters that have defaults are optional, so a bare construction
/// gets RetentionDays 0 and IsPermanent false. AddedAtUtc is expected in UTC, and the Source tenant
/// fields stay null unless a caller supplies them.
/// </summary>
public sealed record WatchBanEntry(
    string IdNumber,
    string LastName,
    string FirstName,
    DateOnly? DateOfBirth,
    WatchBanListType ListType,
    string Reason,
    DateTime AddedAtUtc,
    string? AddedBy = null,
    int RetentionDays = 0,
    bool IsPermanent = false,
    string? SourceTenantSerial = null,
    string? SourceTenantDisplayName = null);

/// <summary>
/// Data needed to record a new watch/ban entry.
/// </summary>
public sealed record WatchBanEntryAddRequest(
    WatchBanListType ListType,
    string IdNumber,
    string FirstName,
    string LastName,
    DateOnly? DateOfBirth,
    string Reason,
    int RetentionDays,
    bool IsPermanent,
    string? InlineNotes = null,
    string? AddedBy = null);

/// <summary>
/// Result of attempting to add a watch/ban entry. LocalAdded reflects the local
/// insert outcome; CloudSynced + CloudWarning reflect the optional cloud upload.
/// </summary>
public sealed record WatchBanEntryAddResult(
    bool LocalAdded,
    bool CloudSynced,
    string? CloudWarning,
    WatchBanEntry Entry);
