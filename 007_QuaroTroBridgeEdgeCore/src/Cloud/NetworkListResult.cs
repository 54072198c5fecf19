namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Connections and Peers may be the same list instance, and Self may be null even when Success is
/// true.
/// </summary>
public sealed record NetworkListResult(
    bool Success,
    NetworkSelf? Self,
    List<NetworkPeer> Connections,
    List<NetworkPeer> Peers,
    string? ErrorMessage);

public sealed record NetworkSelf(
    bool Optin,
    bool ShareBanGlobal,
    bool ShareWatchGlobal,
    string? NetworkKey,
    /// <summary>
    /// Friendly hostname reported by the bridge, surfaced as `display_name`
    /// (preferred) or `name` (fallback) in the cloud's `network_list.php`
    /// response. Powers the Status hero pill and the Connected-bridges
    /// hostname column.
    /// </summary>
    string? Name)
{
    public bool NetworkOptIn => Optin;

    public string? DisplayName => Name;
}

/// <summary>
/// Serial is never empty and Name is never null when built from a server response.
/// </summary>
public sealed record NetworkPeer(
    string Serial,
    string Name,
    bool ShareBan,
    bool ShareWatch,
    string? Status);

public sealed record NetworkOperationResult(
    bool Success,
    string? ErrorMessage);
