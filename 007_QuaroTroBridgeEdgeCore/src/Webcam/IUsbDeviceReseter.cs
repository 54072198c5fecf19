namespace QuaroTro.Bridge.Edge.Core.Webcam;

/// <summary>
/// Sends a Configuration Manager re-enumerate request to a camera whose name matches the given
/// substring. Equivalent to Device Manager → right-click → Disable → Enable but without the
/// driver-install round-trip. Targets USB cameras first, falls back to any device matching.
/// </summary>
public interface IUsbDeviceReseter
{
    /// <summary>
    /// Returns a short human-readable result string ("Reset OK", "Device is disabled", etc.).
    /// </summary>
    string TryReenumerate(string cameraNameSubstring);
}
