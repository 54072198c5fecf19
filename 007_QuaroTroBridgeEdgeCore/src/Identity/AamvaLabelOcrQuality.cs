namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// None is the zero value, so an unset quality reads as None.
/// </summary>
public enum AamvaLabelOcrQuality
{
    None,
    Partial,
    Full,
}
