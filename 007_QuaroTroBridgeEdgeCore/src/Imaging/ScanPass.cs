namespace QuaroTro.Bridge.Edge.Core.Imaging;

/// <summary>
/// FirstPass is the zero value, so an unset pass reads as the first.
/// </summary>
public enum ScanPass
{
    FirstPass,
    SecondPass,
}
