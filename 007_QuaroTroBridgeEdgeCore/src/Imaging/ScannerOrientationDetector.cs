using System.Drawing;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Imaging;

/// <summary>The per-camera rotations to apply to a live scan.</summary>
public sealed record ScannerOrientationDecision(
    RotateFlipType FrontRotation,
    RotateFlipType BackRotation);

public sealed class ScannerOrientationDetector : IScannerOrientationDetector
{
    /// <summary>
    /// Only the front rotation; the back camera rotation is dropped.
    /// </summary>
    public RotateFlipType Resolve(ScannerOrientationSignals signals) => ResolvePair(signals).FrontRotation;

    public ScannerOrientationDecision ResolvePair(ScannerOrientationSignals signals)
    {
        ArgumentNullException.ThrowIfNull(signals);
        return signals.Family switch
        {
            ScannerFamily.Norvevo => SymmetricPair(ResolveNorvevo(signals)),
            ScannerFamily.M500 => OpposedCameraPair(ResolveM500(signals)),

            // Any other family: leave the image untouched rather than guess.
            _ => SymmetricPair(RotateFlipType.RotateNoneFlipNone),
        };
    }

    /// <summary>
    /// Both cameras get the same rotation.
    /// </summary>
    private static ScannerOrientationDecision SymmetricPair(RotateFlipType rotation) => new(rotation, rotation);

    /// <summary>
    /// A single rotation derived from the front camera; the opposed back camera gets the same
    /// rotation turned a further half revolution.
    /// </summary>
    private static ScannerOrientationDecision OpposedCameraPair(RotateFlipType frontRotation) =>
        new(frontRotation, ComposeWith180(frontRotation));

    /// <summary>Add a fixed 180 degree turn on top of the given rotation.</summary>
    private static RotateFlipType ComposeWith180(RotateFlipType rotation) => rotation switch
    {
        RotateFlipType.RotateNoneFlipNone => RotateFlipType.Rotate180FlipNone,
        RotateFlipType.Rotate90FlipNone => RotateFlipType.Rotate270FlipNone,
        RotateFlipType.Rotate180FlipNone => RotateFlipType.RotateNoneFlipNone,
        RotateFlipType.Rotate270FlipNone => RotateFlipType.Rotate90FlipNone,
        _ => rotation,
    };

    private static RotateFlipType ResolveNorvevo(ScannerOrientationSignals signals)
    {
        // The SDK's upright flag is ignored; the image is left alone.
        _ = signals.SdkSaysUpright;
        return RotateFlipType.RotateNoneFlipNone;
    }

    private static RotateFlipType ResolveM500(ScannerOrientationSignals signals)
    {
        // The tuple covers all four boolean combinations, so the switch needs no default arm.
        return (signals.BarcodeOnLeft, signals.TopIsUp) switch
        {
            (false, true) => RotateFlipType.RotateNoneFlipNone,
            (false, false) => RotateFlipType.Rotate180FlipNone,
            (true, true) => RotateFlipType.Rotate90FlipNone,
            (true, false) => RotateFlipType.Rotate270FlipNone,
        };
    }
}
