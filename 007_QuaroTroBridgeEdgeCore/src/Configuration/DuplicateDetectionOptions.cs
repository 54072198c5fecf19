/*
 * Settings holder for duplicate detection: two boolean switches (manual-review escalation off,
 * content-hash fallback on), three TimeSpan durations from 5 minutes to 3 hours, and a
 * MaxFoldersScanned default of 2000.
 */
namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class DuplicateDetectionOptions
{
    public const string SectionName = "DuplicateDetection";

    public bool DuplicateEscalatesToManualReview { get; set; } = false;

    public TimeSpan CooldownWindow { get; set; } = TimeSpan.FromMinutes(5);

    public TimeSpan IdentityWindow { get; set; } = TimeSpan.FromHours(3);

    public int MaxFoldersScanned { get; set; } = 2000;

    public bool EnableContentHashFallback { get; set; } = true;

    public TimeSpan OccupancyRecountPromptAfter { get; set; } = TimeSpan.FromMinutes(10);
}
