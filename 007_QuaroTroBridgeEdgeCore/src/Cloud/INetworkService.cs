using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

public interface INetworkService
{
    Task<NetworkListResult> GetNetworkListAsync(CancellationToken ct);
    /// <summary>
    /// Saves the network opt-in together with the global ban and watch sharing flags in one call.
    /// </summary>
    Task<NetworkOperationResult> SaveNetworkOptInAsync(bool networkOptIn, bool shareBanGlobal, bool shareWatchGlobal, CancellationToken ct);
    Task<NetworkOperationResult> RequestLinkAsync(string peerNetworkKey, bool shareBan, bool shareWatch, CancellationToken ct);
    Task<NetworkOperationResult> ConfirmLinkAsync(string peerSerial, string action, CancellationToken ct);
}
