using System.Drawing;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Imaging;

/// <summary>
/// Resolve gives a single rotation; ResolvePair gives a decision from the same signals.
/// </summary>
public interface IScannerOrientationDetector
{
    RotateFlipType Resolve(ScannerOrientationSignals signals);
    ScannerOrientationDecision ResolvePair(ScannerOrientationSignals signals);
}
