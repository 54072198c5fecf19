namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// Watch/Ban sync request.
/// </summary>
public sealed record WatchBanSyncRequest(
    string Action,
    string IdNumber,
    string FirstName,
    string LastName,
    string DateOfBirth,
    string Reason,
    string ExpiresAt)
{
    /// <summary>
    /// Set only through an object initializer, not the positional constructor, so it stays null
    /// unless the caller assigns it; the same holds for the three properties below.
    /// </summary>
    public string AddedDate { get; init; }
    public string AddedBy { get; init; }
    /// <summary>
    /// Nullable, so null means "not supplied" and stays distinct from zero days.
    /// </summary>
    public int? RetentionDays { get; init; }
    /// <summary>
    /// Nullable, so null means "not supplied" rather than false.
    /// </summary>
    public bool? IsPermanent { get; init; }
}

/// <summary>
/// Watch/Ban sync result.
/// </summary>
public sealed record WatchBanSyncResult(
    bool Success,
    string ErrorMessage);

/// <summary>
/// Watch/Ban delete request.
/// </summary>
public sealed record WatchBanDeleteRequest(
    string IdNumber,
    string FirstName,
    string LastName,
    string DateOfBirth);

/// <summary>
/// Watch/Ban delete result.
/// </summary>
public sealed record WatchBanDeleteResult(
    bool Success,
    string ErrorMessage);

/// <summary>
/// Quiet override request.
/// </summary>
public sealed record WatchBanQuietOverrideRequest(
    string Action,
    string ListType,
    string IdNumber,
    string FirstName,
    string LastName,
    string DateOfBirth,
    string SourceTenantSerial);

/// <summary>
/// Quiet override result.
/// </summary>
public sealed record WatchBanOverrideResult(
    bool Success,
    string ErrorMessage);
