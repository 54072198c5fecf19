using System.IO;

namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// Settings for the QUAROTRO_*.jpg temp-file purge worker. MaxFileAgeMinutes must comfortably
/// exceed the longest legitimate scan.
/// </summary>
public sealed class TempFileOptions
{
    /// <summary>
    /// Binding section for the temp-file purge worker.
    /// </summary>
    public const string SectionName = "TempFiles";

    /// <summary>
    /// Root the purge worker scans. Defaults to Path.GetTempPath() if left null or blank.
    /// </summary>
    public string? TempRootPath { get; set; }

    /// <summary>
    /// Maximum age, in minutes, before the worker considers an QUAROTRO_*.jpg eligible for
    /// removal.
    /// </summary>
    public int MaxFileAgeMinutes { get; set; } = 60;

    /// <summary>
    /// Interval between worker passes, in minutes.
    /// </summary>
    public int PurgeIntervalMinutes { get; set; } = 5;
}
