using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Threading;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Assembles the JSON body of an error report. Gathers OS version,
/// .NET version, bridge version, computer name, process uptime, system uptime,
/// exception type / message / stack trace, per-scanner enable flags, and
/// (optionally) log evidence.
///
/// Every probe is wrapped in try/catch — a missing or denied WMI query
/// must never prevent the report from shipping.
///
/// Fields:
///   error_message, error_type, error_time ("yyyy-MM-dd HH:mm:ss" local time),
///   error_source, error_stack_trace, session_id, stage,
///   bridge_version, os_version, net_framework_version, computer_name,
///   process_id, process_thread_count, app_uptime_seconds,
///   reporting_thread_id, reporting_thread_name,
///   system_uptime_hours, cpu_model, ram_total_mb, ram_available_mb (Windows only),
///   norvevo_enabled, m500_enabled, log_file_content (optional, redacted).
/// </summary>
public sealed class ErrorReportPayloadBuilder
{
    private readonly IOptionsMonitor<ScannerOptions> _scannerOptions;
    private readonly IOptions<ErrorReportingOptions> _errorReportingOptions;
    private readonly ILogger<ErrorReportPayloadBuilder> _logger;
    /// <summary>
    /// Captured when the builder is constructed, not when the OS started the process, so
    /// app_uptime_seconds counts from construction.
    /// </summary>
    private readonly DateTime _processStartUtc = DateTime.UtcNow;

    public ErrorReportPayloadBuilder(
        IOptionsMonitor<ScannerOptions> scannerOptions,
        IOptions<ErrorReportingOptions> errorReportingOptions,
        ILogger<ErrorReportPayloadBuilder> logger)
    {
        _scannerOptions = scannerOptions;
        _errorReportingOptions = errorReportingOptions;
        _logger = logger;
    }

    /// <summary>
    /// Build the wire payload. Always populated:
    ///   error_message, error_type, error_time, error_source,
    ///   error_stack_trace, session_id, stage.
    /// Further fields are added when the probes succeed.
    /// </summary>
    public Dictionary<string, object> Build(ErrorReport report)
    {
        // Normalisation and source resolution both read the raw ErrorType, so error_source can
        // still carry a free-form type that error_type collapses to "exception".
        string normalizedType = NormalizeErrorType(report.ErrorType);

        string resolvedSource = ResolveSource(report);

        // These seven keys are set before any probe runs, so a report always carries them even
        // when every probe below fails.
        var data = new Dictionary<string, object>
        {
            ["error_message"] = PiiRedactor.Redact(report.Message ?? "Unknown error"),
            ["error_type"] = normalizedType,
            ["error_time"] = report.TimestampUtc.ToLocalTime()
                                 .ToString("yyyy-MM-dd HH:mm:ss"),
            ["error_source"] = resolvedSource,
            ["error_stack_trace"] = PiiRedactor.Redact(report.StackTrace),
            ["session_id"] = report.SessionId,
            ["stage"] = report.Stage,
        };

        // Each probe catches its own failures, so one failing probe never stops the probes after
        // it from running.
        TryAddBridgeVersion(data);
        TryAddOsAndFramework(data);
        TryAddProcessInfo(data);

        // The uptime and WMI probes are Windows-only; on other platforms the report simply lacks
        // system_uptime_hours, cpu_model and the RAM fields.
        if (OperatingSystem.IsWindows())
        {
            TryAddSystemUptime(data);
            TryAddHardware(data);
        }

        TryAddScannerFlags(data);
        TryAddLogEvidence(data, report);

        return data;
    }

    /// <summary>
    /// If the caller captured a log slice at exception time, use it. Otherwise
    /// fall back to the tail of the newest log files.
    /// </summary>
    private void TryAddLogEvidence(Dictionary<string, object> data, ErrorReport report)
    {
        // The same switch is checked again inside TryAddLogTail, so calling that method directly
        // still respects it.
        if (!_errorReportingOptions.Value.IncludeLogTail)
            return;

        // A whitespace-only slice counts as absent and falls through to the file tail.
        if (!string.IsNullOrWhiteSpace(report.LogSlice))
        {
            data["log_file_content"] = PiiRedactor.Redact(report.LogSlice);
            return;
        }

        TryAddLogTail(data);
    }

    /// <summary>
    /// Recursively unwind an exception's inner-exception chain into a flat
    /// string, so the real root cause is visible instead of only the outer
    /// exception. AggregateException children are walked too.
    /// </summary>
    public static string BuildExceptionChain(Exception ex, int depth = 0)
    {
        if (ex == null) return string.Empty;
        var sb = new StringBuilder();
        // Top level has no prefix; nested levels read "[Inner 1] ", "[Inner 2] " and so on, so a
        // deep chain stays readable once flattened.
        string indent = depth > 0 ? $"[Inner {depth}] " : string.Empty;
        sb.AppendLine($"{indent}Exception : {ex.GetType().FullName}");
        sb.AppendLine($"{indent}Message   : {ex.Message}");
        try { sb.AppendLine($"{indent}HResult   : 0x{ex.HResult:X8}"); } catch { }

        // Pull Data dictionary entries (often contain context the original
        // library author tucked alongside the throw).
        if (ex.Data != null && ex.Data.Count > 0)
        {
            sb.Append($"{indent}Data      : ");
            foreach (var key in ex.Data.Keys)
            {
                // A key or value whose ToString throws is skipped, so the rest of the Data entries
                // still appear.
                try { sb.Append($"{key}={ex.Data[key]}; "); } catch { }
            }
            sb.AppendLine();
        }

        sb.AppendLine($"{indent}StackTrace:");
        sb.AppendLine(ex.StackTrace ?? "(no stack trace)");

        // AggregateException carries multiple sub-failures.
        if (ex is AggregateException agg)
        {
            // Walks every child, not just InnerException (which is only the first child), so no
            // sub-failure is dropped; the else branch keeps the first child from being printed
            // twice.
            for (int i = 0; i < agg.InnerExceptions.Count; i++)
            {
                sb.AppendLine();
                sb.AppendLine($"{indent}--- AggregateException inner [{i}] ---");
                sb.AppendLine(BuildExceptionChain(agg.InnerExceptions[i], depth + 1));
            }
        }
        else if (ex.InnerException != null)
        {
            sb.AppendLine();
            sb.AppendLine(BuildExceptionChain(ex.InnerException, depth + 1));
        }

        return sb.ToString();
    }

    // ---------------------------------------------------------------
    // Probes — every method is best-effort. Failures log at debug only.
    // ---------------------------------------------------------------

    /// <summary>
    /// Normalise the error_type field to one of: crash | exception | info | warning.
    /// "fatal" and the crash markers map to "crash", "warn" maps to "warning",
    /// anything unrecognised maps to "exception".
    /// Comparison is case-insensitive and trim-tolerant.
    /// </summary>
    internal static string NormalizeErrorType(string? raw)
    {
        // Null, empty and whitespace-only input all fall to "exception", the same default as an
        // unknown value.
        if (string.IsNullOrWhiteSpace(raw)) return "exception";
        var val = raw.Trim().ToLowerInvariant();
        return val switch
        {
            "crash" or "fatal"      => "crash",
            "warning" or "warn"     => "warning",
            "info"                  => "info",
            "exception"             => "exception",
            "unhandledappdomainexception" => "crash", // explicit alias
            "appdomaincrash"        => "crash",
            "crashsentinel"         => "crash",
            "dirtyshutdown"         => "crash",
            _                       => "exception",   // unrecognised → safe default
        };
    }

    /// <summary>
    /// Resolve the human-readable error_source field.
    /// Precedence:
    ///   1. No Source: the raw errorType when non-empty, otherwise "Unknown".
    ///   2. Source with one of the narrow channels (crash/exception/warning/info):
    ///      the Source as-is.
    ///   3. Source with any other errorType: "Source (errorType)".
    /// </summary>
    private static string ResolveSource(ErrorReport report)
    {
        var raw     = (report.ErrorType ?? string.Empty).Trim();
        var src     = (report.Source    ?? string.Empty).Trim();
        // Only these four exact names count as narrow; "fatal" or "warn" are not, so they still
        // get appended as "Source (fatal)".
        var isNarrow = raw.Equals("crash",     StringComparison.OrdinalIgnoreCase)
                    || raw.Equals("exception", StringComparison.OrdinalIgnoreCase)
                    || raw.Equals("warning",   StringComparison.OrdinalIgnoreCase)
                    || raw.Equals("info",      StringComparison.OrdinalIgnoreCase);

        if (src.Length == 0)
        {
            // No human-readable label; fall back to errorType when present.
            return raw.Length > 0 ? raw : "Unknown";
        }

        // Narrow channel + populated Source: trust Source. Free-form non-narrow
        // channel with populated Source: combine "Source (errorType)" so both
        // signals stay distinguishable.
        return isNarrow ? src : $"{src} ({raw})";
    }

    private void TryAddBridgeVersion(Dictionary<string, object> data)
    {
        try
        {
            var productInfo = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var attr = productInfo.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            var v = attr?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(v)) data["bridge_version"] = v!;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "bridge_version probe failed");
        }
    }

    private void TryAddOsAndFramework(Dictionary<string, object> data)
    {
        try { data["os_version"] = Environment.OSVersion.ToString(); } catch { }
        try { data["net_framework_version"] = Environment.Version.ToString(); } catch { }
        try { data["computer_name"] = Environment.MachineName; } catch { }
    }

    private void TryAddProcessInfo(Dictionary<string, object> data)
    {
        try
        {
            using var p = System.Diagnostics.Process.GetCurrentProcess();
            data["process_id"] = p.Id;
            data["process_thread_count"] = p.Threads.Count;
        }
        catch { }

        try
        {
            // Truncated to whole seconds; 90.7 s reports as 90.
            data["app_uptime_seconds"] = (int)(DateTime.UtcNow - _processStartUtc).TotalSeconds;
        }
        catch { }

        try
        {
            data["reporting_thread_id"]   = Thread.CurrentThread.ManagedThreadId;
            // Records the thread that built the report, which need not be the thread that threw.
            data["reporting_thread_name"] = Thread.CurrentThread.Name ?? "(unnamed)";
        }
        catch { }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void TryAddSystemUptime(Dictionary<string, object> data)
    {
        try
        {
            // GetTickCount64 returns ms since boot — safe across the 49-day wrap.
            var ms = GetTickCount64();
            var ts = TimeSpan.FromMilliseconds(ms);
            // Truncated to whole hours; 5,400,000 ms is 1.5 h and reports as 1.
            data["system_uptime_hours"] = (int)ts.TotalHours;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "system_uptime probe failed");
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void TryAddHardware(Dictionary<string, object> data)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
            // Only the first processor row is used; on a multi-socket machine the remaining CPUs
            // are ignored.
            foreach (ManagementObject mo in searcher.Get())
            {
                data["cpu_model"] = mo["Name"]?.ToString();
                mo.Dispose();
                break;
            }
        }
        catch (Exception ex) { _logger.LogDebug(ex, "cpu_model probe failed"); }

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
            foreach (ManagementObject mo in searcher.Get())
            {
                var bytes = Convert.ToInt64(mo["TotalPhysicalMemory"]);
                // Win32_ComputerSystem reports bytes: 17,179,869,184 bytes / 1024 / 1024 = 16,384
                // MB.
                data["ram_total_mb"] = (int)(bytes / 1024 / 1024);
                mo.Dispose();
                break;
            }
        }
        catch (Exception ex) { _logger.LogDebug(ex, "ram_total_mb probe failed"); }

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT FreePhysicalMemory FROM Win32_OperatingSystem");
            foreach (ManagementObject mo in searcher.Get())
            {
                var kb = Convert.ToInt64(mo["FreePhysicalMemory"]);
                // Win32_OperatingSystem reports kilobytes, so a single division suffices:
                // 8,388,608 KB / 1024 = 8,192 MB.
                data["ram_available_mb"] = (int)(kb / 1024);
                mo.Dispose();
                break;
            }
        }
        catch (Exception ex) { _logger.LogDebug(ex, "ram_available_mb probe failed"); }
    }

    private void TryAddScannerFlags(Dictionary<string, object> data)
    {
        try
        {
            // CurrentValue reflects options reloaded since startup, so the flags match
            // configuration at report time.
            var opts = _scannerOptions.CurrentValue;
            data["norvevo_enabled"] = opts.EnableNorvevo;
            data["m500_enabled"] = opts.EnableM500;
        }
        catch (Exception ex) { _logger.LogDebug(ex, "scanner-flag probe failed"); }
    }

    /// <summary>
    /// Reads the last N lines from each of the 2 most recently written log files
    /// and attaches their content (PII-redacted) under "log_file_content".
    /// </summary>
    private void TryAddLogTail(Dictionary<string, object> data)
    {
        var opts = _errorReportingOptions.Value;
        if (!opts.IncludeLogTail) return;

        try
        {
            var dir = string.IsNullOrWhiteSpace(opts.SerilogLogDirectoryOverride)
                ? ErrorReportingOptions.ResolveDefaultSerilogDirectory()
                : opts.SerilogLogDirectoryOverride;
            // A missing log directory is not an error; the report just goes out without log
            // content.
            if (!Directory.Exists(dir)) return;

            const int FilesToInclude = 2;
            // Floor of 10 lines per file; a configured 0 or 5 still yields 10.
            int linesPerFile = Math.Max(10, opts.MaxLogTailLines);

            // Newest by last write time.
            var files = Directory
                .EnumerateFiles(dir, "bridge-edge-*.log")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Take(FilesToInclude)
                .ToArray();

            if (files.Length == 0) return;

            var combined = new StringBuilder();
            foreach (var f in files)
            {
                try
                {
                    var lines = TailLines(f, linesPerFile);
                    combined.AppendLine();
                    // The header shows the requested count next to the actual count, so a short
                    // file reads e.g. "last 200 lines, 37 available".
                    combined.AppendLine($"=== {Path.GetFileName(f)} (last {linesPerFile} lines, {lines.Length} available) ===");
                    combined.AppendLine(string.Join("\n", lines));
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "log tail read failed for {Path}", Path.GetFileName(f));
                }
            }

            // Anything of 1,500,000 characters or more is dropped whole rather than truncated, so
            // an oversized tail leaves the field absent.
            if (combined.Length > 0 && combined.Length < 1_500_000)
            {
                // Redact PII before attaching.
                data["log_file_content"] = PiiRedactor.Redact(combined.ToString());
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "log_file_content probe failed");
        }
    }

    private static string[] TailLines(string path, int count)
    {
        // Reads the whole file once, keeping only the last <count> lines in a
        // bounded queue. Opened with ReadWrite sharing so the active log writer
        // is not blocked.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var sr = new StreamReader(fs);
        // Holds at most count lines, so memory stays bounded however long the file is, although
        // the whole file is still read.
        var ring = new Queue<string>(count);
        string? line;
        while ((line = sr.ReadLine()) != null)
        {
            // Once the queue is full, the oldest line is evicted before the new one goes in.
            if (ring.Count == count) ring.Dequeue();
            ring.Enqueue(line);
        }
        return ring.ToArray();
    }

    // ---------------------------------------------------------------
    // P/Invokes
    // ---------------------------------------------------------------

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern ulong GetTickCount64();
}
