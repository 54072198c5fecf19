/*
 * Settings holder with defaults: a 30-second flush interval and a batch size of 50.
 */
namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class AuditOptions
{
    public const string SectionName = "Audit";

    public int FlushIntervalSeconds { get; set; } = 30;

    public int MaxBatchSize { get; set; } = 50;
}
