/*
 * Settings record and dedupe modes that the HTTP occupancy client builds from parsed replies.
 */
using System.Text.Json;

namespace QuaroTro.Bridge.Edge.Core.Cloud.Occupancy;

public enum VenueOccupancyDedupeMode
{
    EveryScan,
    OncePerPersonPerNight,
}

public sealed record VenueOccupancySettings(
    bool Enabled,
    bool ShowOnDock,
    bool AutoIncrementOnScan,
    int? MaxCapacity,
    VenueOccupancyDedupeMode DedupeMode);
