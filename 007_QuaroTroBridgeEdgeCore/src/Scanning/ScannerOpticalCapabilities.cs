namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Optical channel expectations per registered scanner family.
/// </summary>
public static class ScannerOpticalCapabilities
{
    /// <summary>
    /// Returns whether a missing UV channel should be treated as an optical channel deficiency —
    /// <c>false</c> for Norvevo and Belmeza, <c>true</c> for every other family.
    /// </summary>
    public static bool ExpectsUvChannel(ScannerFamily family) => family switch
    {
        ScannerFamily.Norvevo => false,
        ScannerFamily.Belmeza => false,
        _ => true,
    };
}
