/*
 * Flattens a venue occupancy snapshot into a record of plain fields and rebuilds the snapshot from
 * it. The dedupe mode enum is stored as a lowercase snake_case string and mapped back to the enum
 * when the snapshot is rebuilt.
 */
using System;

namespace QuaroTro.Bridge.Edge.Core.Cloud.Occupancy;

internal sealed record PersistedVenueOccupancy
{
    public bool Enabled { get; init; }

    public bool ShowOnDock { get; init; }

    public bool AutoIncrementOnScan { get; init; }

    public int? MaxCapacity { get; init; }

    /// <summary>
    /// When read back, any text other than once_per_person_per_night (compared ignoring case),
    /// including null, becomes every scan.
    /// </summary>
    public string DedupeMode { get; init; } = "every_scan";

    public int CurrentCount { get; init; }

    public string BusinessDayKey { get; init; }

    public long Version { get; init; }

    public bool AtCapacity { get; init; }

    public int? RemainingCapacity { get; init; }

    /// <summary>
    /// Stamped with the current UTC clock inside FromSnapshot rather than taken from the snapshot,
    /// and ToSnapshot does not pass it on.
    /// </summary>
    public DateTime LastSyncUtc { get; init; }

    /// <summary>
    /// Every dedupe mode other than OncePerPersonPerNight is written as every_scan.
    /// </summary>
    public static PersistedVenueOccupancy FromSnapshot(VenueOccupancySnapshot snapshot) =>
        new()
        {
            Enabled = snapshot.Settings.Enabled,
            ShowOnDock = snapshot.Settings.ShowOnDock,
            AutoIncrementOnScan = snapshot.Settings.AutoIncrementOnScan,
            MaxCapacity = snapshot.Settings.MaxCapacity,
            DedupeMode = snapshot.Settings.DedupeMode == VenueOccupancyDedupeMode.OncePerPersonPerNight
                ? "once_per_person_per_night"
                : "every_scan",
            CurrentCount = snapshot.CurrentCount,
            BusinessDayKey = snapshot.BusinessDayKey,
            Version = snapshot.Version,
            AtCapacity = snapshot.AtCapacity,
            RemainingCapacity = snapshot.RemainingCapacity,
            LastSyncUtc = DateTime.UtcNow
        };

    public VenueOccupancySnapshot ToSnapshot() =>
        new(
            new VenueOccupancySettings(
                Enabled,
                ShowOnDock,
                AutoIncrementOnScan,
                MaxCapacity,
                string.Equals(DedupeMode, "once_per_person_per_night", StringComparison.OrdinalIgnoreCase)
                    ? VenueOccupancyDedupeMode.OncePerPersonPerNight
                    : VenueOccupancyDedupeMode.EveryScan),
            CurrentCount,
            BusinessDayKey,
            Version,
            AtCapacity,
            RemainingCapacity);
}
