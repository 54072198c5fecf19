/*
 * Settings holder for the image barcode fallback: on by default, MaxRotations 4, millisecond
 * timeouts and budgets, 3 parallel decodes, and a soft-rescan switch that is also on.
 */
namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class ImageBarcodeFallbackOptions
{
    public const string SectionName = "ImageBarcodeFallback";

    public bool Enabled { get; set; } = true;

    public int MaxRotations { get; set; } = 4;

    public int PerCandidateTimeoutMs { get; set; } = 2000;

    public int TotalBudgetMs { get; set; } = 2000;

    public int MaxParallelDecodes { get; set; } = 3;

    public bool SoftRescanWhenImageFails { get; set; } = true;

    public int SoftRescanTimeoutMs { get; set; } = 2000;

    public int SideProbeTimeoutMs { get; set; } = 120;

    public int SideProbeTotalBudgetMs { get; set; } = 200;
}
