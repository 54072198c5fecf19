using System.Collections.Generic;
using System.Management;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// One PnP node enumerated off <c>Win32_PnPEntity</c> — the friendly <c>Name</c> Windows
/// reports and the <c>PNPDeviceID</c> the OS bound the device to. Either value may be null
/// when WMI reports none for the row.
/// </summary>
internal readonly record struct PnpDevice(string Name, string PnpDeviceId);

/// <summary>
/// Production <see cref="IPnpDeviceEnumerator"/> backed by WMI's
/// <c>Win32_PnPEntity</c> class. Runs in the machine's default WMI namespace (root\cimv2)
/// and reads the full PnP tree.
///
/// Each row is disposed after reading Name + PNPDeviceID. The enclosing
/// <see cref="ManagementObjectSearcher"/> and its collection are also disposed when the
/// returned sequence completes or is abandoned by the consumer.
///
/// This enumerator only reads PnP metadata; it does not open or capture from the devices.
/// </summary>
internal sealed class WmiPnpDeviceEnumerator : IPnpDeviceEnumerator
{
    private const string Query = "SELECT Name, PNPDeviceID FROM Win32_PnPEntity";

    public IEnumerable<PnpDevice> Enumerate()
    {
        // The searcher and collection are disposed only when the caller finishes or abandons
        // enumeration, so a caller that never iterates runs no WMI query at all.
        using var searcher = new ManagementObjectSearcher(Query);
        using var collection = searcher.Get();
        foreach (ManagementBaseObject row in collection)
        {
            using ManagementBaseObject owned = row;
            string? name = owned["Name"]?.ToString();
            string? pnp = owned["PNPDeviceID"]?.ToString();
            // The null-forgiving operators only silence the compiler; Name or PNPDeviceID can
            // still arrive as null.
            yield return new PnpDevice(name!, pnp!);
        }
    }
}
