/*
 * Finds a camera's USB device through WMI by name and asks the Windows configuration manager in
 * cfgmgr32 to re-enumerate it. TryReenumerate returns null on success and a readable message
 * otherwise, and it catches exceptions from the lookup and the native calls, so callers only need
 * to check the string. The lookup tries camera and imaging classes first, then every PnP entity.
 */
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Webcam;

public sealed class UsbDeviceReseter : IUsbDeviceReseter
{
    private readonly ILogger<UsbDeviceReseter> _logger;

    public UsbDeviceReseter(ILogger<UsbDeviceReseter> logger)
    {
        _logger = logger;
    }

    public string? TryReenumerate(string cameraNameSubstring)
    {
        if (string.IsNullOrEmpty(cameraNameSubstring))
        {
            return "No camera name available for USB lookup.";
        }

        try
        {
            // Find PnP device instance ID by name match via WMI
            var instanceId = FindByWmi("SELECT PNPDeviceID, Name FROM Win32_PnPEntity WHERE PNPClass = 'Camera' OR PNPClass = 'Image'", cameraNameSubstring)
                ?? FindByWmi("SELECT PNPDeviceID, Name FROM Win32_PnPEntity", cameraNameSubstring);

            if (instanceId is null)
            {
                return $"Could not find USB device matching '{cameraNameSubstring}' in WMI.";
            }

            _logger.LogInformation("USB re-enumerate target: {DeviceInstanceId}", instanceId);

            // Locate the device node
            var cr = CM_Locate_DevNodeW(out var devInst, instanceId, CM_LOCATE_DEVNODE_NORMAL);
            // Native result codes appear in messages as eight hex digits through the X8 format.
            if (cr != CR_SUCCESS)
            {
                return $"CM_Locate_DevNode failed (cr=0x{cr:X8}) for {instanceId}";
            }

            // Re-enumerate with retry installation (triggers driver re-install)
            cr = CM_Reenumerate_DevNode(devInst, CM_REENUMERATE_RETRY_INSTALLATION);
            // An access-denied result gets its own message asking for administrator rights; any
            // other failure code is reported in hex.
            if (cr == CR_ACCESS_DENIED)
            {
                return "USB reset requires administrator privileges.";
            }

            if (cr != CR_SUCCESS)
            {
                return $"CM_Reenumerate_DevNode failed (cr=0x{cr:X8})";
            }

            _logger.LogInformation("USB re-enumeration succeeded for {DeviceInstanceId}", instanceId);
            return null; // success
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "USB re-enumerate threw");
            return $"USB reset error: {ex.Message}";
        }
    }

    private static string? FindByWmi(string query, string cameraNameSubstring)
    {
        using var searcher = new System.Management.ManagementObjectSearcher(query);
        // The first match wins: Name must contain the substring case-insensitively and PNPDeviceID
        // must start with USB\. Entries lacking either property are skipped, and each object is
        // disposed after it is checked.
        foreach (System.Management.ManagementObject obj in searcher.Get())
        {
            using (obj)
            {
                var name = obj["Name"]?.ToString();
                var pnp = obj["PNPDeviceID"]?.ToString();
                if (name is null || pnp is null) continue;

                // Match name substring and must be USB (re-enumeration only works on USB)
                if (name.IndexOf(cameraNameSubstring, StringComparison.OrdinalIgnoreCase) >= 0
                    && pnp.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase))
                {
                    return pnp;
                }
            }
        }
        return null;
    }

    // -- cfgmgr32.dll P/Invoke constants --
    private const uint CM_LOCATE_DEVNODE_NORMAL = 0x00000000;
    private const uint CM_REENUMERATE_RETRY_INSTALLATION = 0x00000002;
    private const uint CR_SUCCESS = 0x00000000;
    private const uint CR_ACCESS_DENIED = 0x00000033;

    /// <summary>
    /// CharSet.Unicode marshals the device ID as UTF-16, which matches the W entry point.
    /// </summary>
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, EntryPoint = "CM_Locate_DevNodeW")]
    private static extern uint CM_Locate_DevNodeW(out uint pdnDevInst, string pDeviceID, uint ulFlags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Reenumerate_DevNode")]
    private static extern uint CM_Reenumerate_DevNode(uint dnDevInst, uint ulFlags);
}
