namespace QuaroTro.Bridge.Edge.Core.Ocr.Layout;

/// <summary>
/// Card side design; only DL1Front has zones in AamvaZoneMap.
/// </summary>
public enum AamvaLayout
{
    Unknown,
    DL1Front,
    DL1Back,
}
