/*
 * Settings holder for handheld suppression, enabled by default with a 10-second suppression
 * window.
 */
namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class HandheldSuppressionOptions
{
    public const string SectionName = "HandheldSuppression";

    public bool Enabled { get; set; } = true;

    public TimeSpan SuppressionWindow { get; set; } = TimeSpan.FromSeconds(10);
}
