namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// One chargeback entry.  <see cref="FolderPath"/> is set only when the
/// chargeback was persisted together with its images.
/// </summary>
public sealed record ChargebackRecord(
    string Id,
    string SessionId,
    string IdNumber,
    string Name,
    string Reason,
    string StaffName,
    DateTime RecordedAtUtc,
    string? FolderPath);
