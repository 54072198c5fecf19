namespace QuaroTro.Bridge.Edge.Core.Ocr.Layout;

/// <summary>
/// Printed card fields the zone map can locate; Unknown has no zone.
/// </summary>
public enum AamvaFieldCode
{
    Unknown,
    DateOfBirth,
    IdNumber,
    City,
    PostalCode,
    Sex,
}
