using System;
using QuaroTro.Bridge.Edge.Core.WatchBan;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Policy for when a cross-Bridge alert should surface to operators.
///
/// <para>Alerts are suppressed for sessions that require a manual Watch Ban lookup (see
/// <see cref="WatchBan.UnknownScanLookupEligibility"/>), and for alerts that point back at this
/// same Bridge — matched by serial, or by station name when the alert carries no serial.</para>
/// </summary>
public static class CrossBridgeAlertEligibility
{
    public static bool ShouldSurface(
        ScanSession session,
        CrossBridgeAlert alert,
        string? currentSerial,
        string? currentStationName)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(alert);

        // The manual Watch Ban lookup check comes first, so those sessions never surface an alert
        // whatever the serials say.
        if (UnknownScanLookupEligibility.RequiresManualBanWatchLookup(session))
        {
            return false;
        }

        if (IsSameBridge(alert, currentSerial, currentStationName))
        {
            return false;
        }

        return true;
    }

    private static bool IsSameBridge(CrossBridgeAlert alert, string? currentSerial, string? currentStationName)
    {
        // Serials match case-insensitively after trimming; blank serials on either side never
        // match here.
        if (!string.IsNullOrWhiteSpace(alert.OtherSerial)
            && !string.IsNullOrWhiteSpace(currentSerial)
            && string.Equals(alert.OtherSerial.Trim(), currentSerial.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The station name is only a fallback when the alert has no serial; if the alert has a
        // serial that differs from ours, a matching station name does not suppress it.
        if (string.IsNullOrWhiteSpace(alert.OtherSerial)
            && !string.IsNullOrWhiteSpace(alert.OtherStationName)
            && !string.IsNullOrWhiteSpace(currentStationName)
            && string.Equals(alert.OtherStationName.Trim(), currentStationName.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }
}
