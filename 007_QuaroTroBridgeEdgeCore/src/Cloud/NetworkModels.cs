/*
 * Immutable records carrying this bridge's network sharing flags and key, each peer's sharing
 * flags and status, and an operation's success or error.
 */
namespace QuaroTro.Bridge.Edge.Core.Cloud;

public sealed record NetworkSelf(
    bool NetworkOptIn,
    bool ShareBanGlobal,
    bool ShareWatchGlobal,
    string NetworkKey,
    string? DisplayName = null);

public sealed record NetworkPeer(
    string Serial,
    string Name,
    bool ShareBan,
    bool ShareWatch,
    string Status);

public sealed record NetworkOperationResult(
    bool Success,
    string? ErrorMessage);
