using System.ComponentModel.DataAnnotations;

namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// Retention policy applied at the edge to both the on-disk session bundle tree and the SQLite
/// store/forward tables.
/// </summary>
public sealed class RetentionOptions
{
    /// <summary>
    /// Binding section shared by the bundle tree and SQLite retention workers.
    /// </summary>
    public const string SectionName = "Retention";

    /// <summary>
    /// Minimum age (in days) before a confirmed-uploaded session bundle becomes eligible for
    /// age-based deletion.
    /// </summary>
    public int RetentionDays { get; set; } = 7;

    /// <summary>
    /// Range attributes reject zero and negatives only when annotation validation is enabled for
    /// this section.
    /// </summary>
    [Range(1, int.MaxValue)]
    public int ProfileRetentionDays { get; set; } = 7;

    [Range(1, int.MaxValue)]
    public int AuditRetentionDays { get; set; } = 7;

    [Range(1, int.MaxValue)]
    public int OutboxRetentionDays { get; set; } = 90;

    [Range(1, int.MaxValue)]
    public int StrippedRecordRetentionDays { get; set; } = 45;

    /// <summary>
    /// Unuploaded data older than this many days triggers a warning, not a purge.
    /// </summary>
    [Range(1, int.MaxValue)]
    public int UnuploadedBacklogWarnDays { get; set; } = 3;

    /// <summary>
    /// Interval between passes of the retention worker.
    /// </summary>
    public TimeSpan CleanupInterval { get; set; } = TimeSpan.FromHours(6);

    /// <summary>
    /// Delay between service start and the first cleanup pass.
    /// </summary>
    public TimeSpan StartupDelay { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Free-space threshold (in bytes) below which confirmed-uploaded session bundles are deleted early.
    /// Default 524,288,000 bytes = 500 MiB.
    /// </summary>
    public long EarlyDeletionDiskThresholdBytes { get; set; } = 524_288_000L;

    /// <summary>
    /// Maximum age, in days, before local fraud-feedback records are purged.
    /// </summary>
    [Range(1, int.MaxValue)]
    public int FraudFeedbackRetentionDays { get; set; } = 30;

    /// <summary>
    /// Local pending-feedback queue cap per channel while the backend is unavailable.
    /// </summary>
    [Range(100, int.MaxValue)]
    public int MaxPendingFraudFeedbackRowsPerChannel { get; set; } = 20_000;

    /// <summary>
    /// Maximum age, in days, before never-delivered pending fraud-feedback rows are purged.
    /// </summary>
    [Range(1, int.MaxValue)]
    public int PendingFraudFeedbackRetentionDays { get; set; } = 90;

    /// <summary>
    /// Maximum age, in days, before a chargeback-state row is purged.
    /// </summary>
    [Range(1, int.MaxValue)]
    public int ChargebackRetentionDays { get; set; } = 180;

    /// <summary>
    /// Release-migration burn-in, in days.
    /// </summary>
    [Range(1, int.MaxValue)]
    public int MigrationBurnInDays { get; set; } = 30;
}
