using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Imaging;

/// <summary>The raw per-scan signals a camera-family orientation decision is derived from.</summary>
public sealed record ScannerOrientationSignals(
    ScannerFamily Family,
    bool SdkSaysUpright = false,
    bool SdkOrientationUnknown = false,
    bool BarcodeOnLeft = false,
    bool TopIsUp = true);
