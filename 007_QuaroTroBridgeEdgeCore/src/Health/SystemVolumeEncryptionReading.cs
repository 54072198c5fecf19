namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Point-in-time view of whether the Windows system drive's data volume is
/// encrypted with BitLocker.
/// </summary>
/// <param name="State">The classification the sampling decision produced.</param>
/// <param name="RecordedAt">
/// The ISO-8601 local-time stamp of when the sampling decision ran, or
/// <c>null</c> when no decision has run yet.
/// </param>
public sealed record SystemVolumeEncryptionReading(
    SystemVolumeEncryptionState State,
    string? RecordedAt);
