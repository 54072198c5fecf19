using System;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Record of a stale update: the version, when it was first seen (UTC), and
/// the local dates on which it was last deferred and last failed. Both dates
/// stay null until the update has been deferred or has failed.
/// </summary>
public sealed record StaleUpdateRecord(
    string Version,
    DateTime FirstSeenUtc,
    DateOnly? LastDeferredLocalDate,
    DateOnly? LastFailedLocalDate);
