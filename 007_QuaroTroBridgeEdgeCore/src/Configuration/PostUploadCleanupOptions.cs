using System.ComponentModel.DataAnnotations;
using System.IO;

namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// Edge-side policy for trimming the local image footprint of sessions once the backend
/// has confirmed receipt.
/// </summary>
public sealed class PostUploadCleanupOptions
{
    /// <summary>
    /// Binding section for post-upload cleanup.
    /// </summary>
    public const string SectionName = "PostUploadCleanup";

    /// <summary>
    /// Deletes RAW.bin (the raw stream buffer) immediately after the backend confirms acceptance.
    /// </summary>
    public bool RawDeleteAfterUpload { get; set; } = true;

    /// <summary>
    /// Retention for remaining session images after a confirmed upload, in hours. A value of 0
    /// keeps them; a positive value deletes owned images once their recorded upload timestamp is
    /// at least this many hours old.
    /// </summary>
    [Range(0, MaxImageRetentionHours)]
    public int ImageRetentionHours { get; set; } = 720;

    /// <summary>
    /// Gates the day-boundary purge of identified-card images.
    /// </summary>
    public bool PurgeIdentifiedCardImagesAtDayBoundary { get; set; } = true;

    /// <summary>
    /// Off by default; the sampling and retention settings below govern text only when this is on.
    /// </summary>
    public bool PersistRecognizedOcrText { get; set; }

    /// <summary>
    /// Persists OCR text for every Nth successful recognition. Values below one are normalized to one.
    /// </summary>
    [Range(1, 1000)]
    public int OcrTextSampleEveryNth { get; set; } = 1;

    /// <summary>
    /// Deletes persisted OCR text once this age, in hours, is reached.
    /// </summary>
    [Range(1, MaxImageRetentionHours)]
    public int OcrTextRetentionHours { get; set; } = 24;

    /// <summary>
    /// When enabled, the RAW stream buffer of every Nth successful recognition is copied to the
    /// calibration directory before it can be deleted.
    /// </summary>
    public bool RetainRawForCalibration { get; set; }

    /// <summary>Directory for the calibration corpus. See <see cref="ResolveCalibrationDirectory" />.</summary>
    public string? CalibrationDirectoryPath { get; set; }

    /// <summary>
    /// Root of the calibration corpus. Empty resolves to the QuaroTro\calibration directory under
    /// the common application data folder.
    /// </summary>
    public string ResolveCalibrationDirectory()
    {
        // Whitespace-only paths fall through to the default location.
        if (!string.IsNullOrWhiteSpace(CalibrationDirectoryPath))
        {
            return CalibrationDirectoryPath;
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaroTro",
            "calibration");
    }

    /// <summary>
    /// Captures every Nth successful session into the calibration corpus. Values below one are normalized to one.
    /// </summary>
    [Range(1, 1000)]
    public int CalibrationSampleEveryNth { get; set; } = 5;

    /// <summary>
    /// Maximum sessions held in the corpus. Values below one are normalized to one.
    /// </summary>
    [Range(1, 100000)]
    public int MaxCalibrationSessions { get; set; } = 200;

    /// <summary>
    /// Disk budget for the corpus in megabytes. Values below one are normalized to one.
    /// </summary>
    [Range(1, 1000000)]
    public int MaxCalibrationDiskMegabytes { get; set; } = 2048;

    /// <summary>
    /// Deletes calibration artifacts older than this many hours. Values below one are normalized to one.
    /// </summary>
    [Range(1, MaxImageRetentionHours)]
    public int CalibrationRetentionHours { get; set; } = 72;

    /// <summary>
    /// 8760 hours, one year; shared ceiling for every retention clamp below.
    /// </summary>
    public const int MaxImageRetentionHours = 24 * 365;

    /// <summary>
    /// Clamps even if DataAnnotations validation is not wired, e.g. -5 becomes 0 (keep images).
    /// </summary>
    internal int EffectiveImageRetentionHours =>
        Math.Clamp(ImageRetentionHours, 0, MaxImageRetentionHours);

    /// <summary>
    /// Zero or negative becomes 1, i.e. every recognition is sampled.
    /// </summary>
    internal int EffectiveOcrTextSampleEveryNth => Math.Max(1, OcrTextSampleEveryNth);

    internal int EffectiveOcrTextRetentionHours =>
        Math.Clamp(OcrTextRetentionHours, 1, MaxImageRetentionHours);

    internal int EffectiveCalibrationSampleEveryNth => Math.Max(1, CalibrationSampleEveryNth);

    internal int EffectiveMaxCalibrationSessions => Math.Max(1, MaxCalibrationSessions);

    /// <summary>
    /// Long multiplication avoids int overflow: the 2048 default becomes 2,147,483,648 bytes, just
    /// past int.MaxValue.
    /// </summary>
    internal long EffectiveMaxCalibrationBytes => Math.Max(1, MaxCalibrationDiskMegabytes) * 1024L * 1024L;

    internal int EffectiveCalibrationRetentionHours =>
        Math.Clamp(CalibrationRetentionHours, 1, MaxImageRetentionHours);
}
