using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Fingerprint facts of this machine: the OS platform and version, the Windows installation's
/// MachineGuid (the systemd/dbus machine id where there is no Windows registry) and the MAC of
/// the first physical network adapter.
/// </summary>
public sealed class WindowsFingerprintSource : IFingerprintSource
{
    public static WindowsFingerprintSource Default { get; } = new();

    private WindowsFingerprintSource()
    {
    }

    public string? GetOsDescriptor()
        => $"{Environment.OSVersion.Platform} {Environment.OSVersion.Version}";

    public string? GetMachineGuid()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") as string;
            }

            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(path))
                    return File.ReadAllText(path).Trim();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }

        return null;
    }

    public string? GetFirstPhysicalMac()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211
                            or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(mac => mac.Length > 0 && mac.Any(c => c != '0'))
                .OrderBy(mac => mac, StringComparer.Ordinal)
                .FirstOrDefault();
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }
}
