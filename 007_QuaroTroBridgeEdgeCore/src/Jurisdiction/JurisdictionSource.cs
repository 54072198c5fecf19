namespace QuaroTro.Bridge.Edge.Core.Jurisdiction;

/// <summary>
/// Which evidence a jurisdiction signal was taken from.
/// </summary>
public enum JurisdictionSource
{
    BarcodeIin,
    MrzCountry,
    Default,
}
