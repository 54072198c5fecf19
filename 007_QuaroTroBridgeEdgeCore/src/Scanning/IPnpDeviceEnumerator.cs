using System.Collections.Generic;
using System.Management;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

internal interface IPnpDeviceEnumerator
{
    /// <summary>
    /// Yields the Plug and Play devices seen at the time of the call.
    /// </summary>
    IEnumerable<PnpDevice> Enumerate();
}
