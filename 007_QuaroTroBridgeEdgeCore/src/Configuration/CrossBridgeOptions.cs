/*
 * Settings holder with one property, AlertWindowHours, defaulting to 4.
 */
namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class CrossBridgeOptions
{
    public const string SectionName = "CrossBridge";

    public int AlertWindowHours { get; set; } = 4;
}
