/*
 * Settings holder for the backlog uploader that mixes integer day and count limits with TimeSpan
 * durations; every property has a default, for example 3 concurrent uploads and a 5-minute rescan
 * interval.
 */
namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class BacklogUploaderOptions
{
    public const string SectionName = "BacklogUploader";

    public int MaxSessionAgeDays { get; set; } = 30;

    public TimeSpan RescanInterval { get; set; } = TimeSpan.FromMinutes(5);

    public int MaxConcurrentUploads { get; set; } = 3;

    public TimeSpan ManualSyncDrainTimeout { get; set; } = TimeSpan.FromMinutes(10);

    public TimeSpan ExhaustedRetryInitialBackoff { get; set; } = TimeSpan.FromHours(1);

    public TimeSpan ExhaustedRetryMaxBackoff { get; set; } = TimeSpan.FromHours(24);
}
