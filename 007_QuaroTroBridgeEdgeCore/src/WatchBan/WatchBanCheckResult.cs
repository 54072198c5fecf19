/*
 * Holds a watch/ban check outcome: two match flags plus optional matched entries.
 */
namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// Entries default to null, so a caller may pass only the flags.
/// </summary>
public sealed record WatchBanCheckResult(
    bool IsBanMatch,
    bool IsWatchMatch,
    WatchBanEntry? BanEntry = null,
    WatchBanEntry? WatchEntry = null);
