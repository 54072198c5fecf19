namespace QuaroTro.Bridge.Edge.Core.Ocr.Layout;

/// <summary>
/// Where the AAMVA DL/ID card design puts each printed field on the front of a card, as
/// fractions of the card raster. The portrait fills the left third; the numbered data fields
/// (4d number, 3 birth date, 8 address, 15 sex) run down the right two thirds. Other layouts
/// and fields have no zone, and the field search then looks at the whole card.
/// </summary>
public static class AamvaZoneMap
{
    private static readonly Dictionary<(AamvaLayout, AamvaFieldCode), RelativeZoneBbox> Zones = new()
    {
        [(AamvaLayout.DL1Front, AamvaFieldCode.IdNumber)] = new RelativeZoneBbox(0.30, 0.15, 0.70, 0.25),
        [(AamvaLayout.DL1Front, AamvaFieldCode.DateOfBirth)] = new RelativeZoneBbox(0.30, 0.30, 0.70, 0.30),
        [(AamvaLayout.DL1Front, AamvaFieldCode.City)] = new RelativeZoneBbox(0.30, 0.45, 0.70, 0.35),
        [(AamvaLayout.DL1Front, AamvaFieldCode.PostalCode)] = new RelativeZoneBbox(0.30, 0.45, 0.70, 0.35),
        [(AamvaLayout.DL1Front, AamvaFieldCode.Sex)] = new RelativeZoneBbox(0.30, 0.60, 0.70, 0.35),
    };

    public static bool TryGetZone(AamvaLayout layout, AamvaFieldCode field, out RelativeZoneBbox zone)
        => Zones.TryGetValue((layout, field), out zone);
}
