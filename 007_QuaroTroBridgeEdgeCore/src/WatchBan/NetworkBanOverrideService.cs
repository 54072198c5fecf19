using System.Globalization;
using QuaroTro.Bridge.Edge.Core.Cloud;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// B8 — venue staff waives an INBOUND network BAN. Writes a venue-scoped quiet override
/// (ban + source_tenant_serial) to the cloud so this venue stops seeing that peer's
/// network ban. The Bridge only authors the scoped override. PIN-gated like every other override path.
/// </summary>
public sealed class NetworkBanOverrideService : INetworkBanOverrideService
{
    private readonly IAdminPinService _adminPin;
    private readonly IWatchBanCloudOperations _cloudOps;
    private readonly ILogger<NetworkBanOverrideService> _logger;

    public NetworkBanOverrideService(
        IAdminPinService adminPin,
        IWatchBanCloudOperations cloudOps,
        ILogger<NetworkBanOverrideService> logger)
    {
        _adminPin = adminPin;
        _cloudOps = cloudOps;
        _logger = logger;
    }

    /// <param name="entry">The network ban entry itself (carries the source venue serial + ids).</param>
    public async Task<NetworkBanOverrideResult> IgnoreNetworkBanAsync(
        WatchBanEntry entry,
        string pin,
        CancellationToken ct)
    {
        // A missing source serial means the entry belongs to this venue, so there is no peer ban
        // to waive; checked before the PIN so no PIN attempt is spent on it.
        if (string.IsNullOrWhiteSpace(entry.SourceTenantSerial))
        {
            _logger.LogWarning("Ignore Network Ban rejected: entry has no source tenant serial (not a network ban)");
            return new NetworkBanOverrideResult(false, "This is not a network ban.");
        }

        // The cloud write only happens after the PIN returns Ok; any other result stops here.
        var pinResult = await _adminPin.VerifyPinAsync(pin, ct).ConfigureAwait(false);
        if (pinResult != PinVerificationResult.Ok)
        {
            // A wrong PIN and an unreachable PIN service get different messages so staff know
            // whether retrying can help.
            if (pinResult == PinVerificationResult.Rejected)
            {
                _logger.LogWarning("Ignore Network Ban rejected: incorrect admin PIN");
                return new NetworkBanOverrideResult(false, "Incorrect PIN.");
            }

            _logger.LogWarning("Ignore Network Ban blocked: PIN verification service unavailable");
            return new NetworkBanOverrideResult(false, "Cannot reach server to verify PIN. Try again.");
        }

        // Venue-scoped override: only suppresses THIS venue's view of the ban; the peer's own
        // ban stays intact.
        var request = new WatchBanQuietOverrideRequest(
            Action: "add",
            ListType: "ban",
            IdNumber: entry.IdNumber,
            FirstName: entry.FirstName,
            LastName: entry.LastName,
            DateOfBirth: entry.DateOfBirth?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            SourceTenantSerial: entry.SourceTenantSerial);

        // Nothing is stored locally, so a failed cloud write leaves the ban fully in force for
        // this venue.
        var result = await _cloudOps.QuietOverrideAsync(request, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            _logger.LogWarning("Ignore Network Ban failed at cloud write: {Error}", result.ErrorMessage);
            // Falls back to a generic message when the cloud reports failure without text.
            return new NetworkBanOverrideResult(false, result.ErrorMessage ?? "Failed to save override.");
        }

        _logger.LogInformation(
            "Network ban ignored (venue-scoped quiet override written to cloud)");
        return new NetworkBanOverrideResult(true, null);
    }
}
