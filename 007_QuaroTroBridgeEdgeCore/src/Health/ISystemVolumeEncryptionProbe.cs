using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Takes one synchronous reading of the system volume encryption state.
/// </summary>
public interface ISystemVolumeEncryptionProbe
{
    SystemVolumeEncryptionReading Read();
}
