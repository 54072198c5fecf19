/*
 * Mutable settings holder for activation grace; every property has a default, such as a 12-hour
 * validation interval and a 7-day grace window.
 */
namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class ActivationGraceOptions
{
    public const string SectionName = "ActivationGrace";

    public bool Enabled { get; set; } = true;

    public TimeSpan ValidationInterval { get; set; } = TimeSpan.FromHours(12);

    public TimeSpan GraceWindow { get; set; } = TimeSpan.FromDays(7);

    public TimeSpan ValidationTimeout { get; set; } = TimeSpan.FromSeconds(30);

    public TimeSpan WarnThreshold { get; set; } = TimeSpan.FromDays(3);
}
