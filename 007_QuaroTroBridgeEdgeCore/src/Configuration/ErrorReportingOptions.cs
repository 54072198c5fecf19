namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class ErrorReportingOptions
{
    public const string SectionName = "ErrorReporting";

    // Queue root for queued error-report JSON. Relative path is resolved against the working directory
    // at runtime; an absolute path or null/empty disables the relative-anchor logic.
    public string QueuePath { get; set; } = string.Empty;

    /// <summary>
    /// New queue root under the machine-wide ProgramData folder, shared across user profiles.
    /// </summary>
    public static string ResolveDefaultQueuePath()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaroTro",
            "error_log_queue");

    /// <summary>
    /// Older queue root under a differently named folder, kept so queued reports there can still be
    /// found.
    /// </summary>
    public static string ResolveLegacyQueuePath()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaroTro Bridge",
            "error_log_queue");

    /// <summary>
    /// Machine-wide Serilog directory under the same root as the new queue path.
    /// </summary>
    public static string ResolveDefaultSerilogDirectory()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaroTro",
            "logs");

    // How often the background worker tries to deliver queued report files. Default 60s.
    public int RetryIntervalSeconds { get; set; } = 60;

    // Queued report files older than this are dropped before drain. Default 7 days.
    public int RetentionDays { get; set; } = 7;

    // When true, error handlers attach the tail of the current Serilog file to reports. Default true.
    public bool IncludeLogTail { get; set; } = true;

    // Max lines captured when IncludeLogTail is true. Default 300.
    public int MaxLogTailLines { get; set; } = 300;

    // Host startup delay before the background worker begins draining. Default 5 seconds.
    public int StartupDelaySeconds { get; set; } = 5;

    /// <summary>
    /// When true, each ID scan creates a Scan Issue Report with medium telemetry
    /// plus an excerpt of the Serilog file around the scan. Samples and images are not included.
    /// </summary>
    public bool ScanIssueReportsEnabled { get; set; } = true;

    /// <summary>
    /// Maximum automatic Scan Issue Report folders created per business day. 0 = unlimited.
    /// </summary>
    public int MaxScanIssueReportsPerDay { get; set; } = 50;

    /// <summary>
    /// Maximum Serilog lines copied for a Scan Issue Report. Default 400.
    /// </summary>
    public int ScanIssueLogSliceMaxLines { get; set; } = 400;

    /// <summary>
    /// Seconds before scan processing began to start the log slice (matches synthetic log ~2200ms lead).
    /// </summary>
    public int ScanIssueLogSlicePreSeconds { get; set; } = 45;

    /// <summary>
    /// Seconds after scan processing ended to end the log slice.
    /// </summary>
    public int ScanIssueLogSlicePostSeconds { get; set; } = 90;

    /// <summary>
    /// Directory of the Serilog rolling files Scan Issue Reports excerpt around each scan. Empty resolves to the
    /// historical install-relative default (<c>{application directory}/logs</c>); the app's desktop host swaps in
    /// the daily-log root (<c>%ProgramData%\QuaroTro\logs</c>) since rolling diagnostics moved there. Without
    /// this, every per-scan Scan Issue Report and the 90-minute window capture would scan the wrong directory.
    /// </summary>
    public string SerilogLogDirectoryOverride { get; set; } = string.Empty;
}
