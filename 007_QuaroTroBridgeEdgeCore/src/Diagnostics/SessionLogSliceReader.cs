using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Diagnostics;

/// <summary>
/// Reads the bounded log slice bridged into a diagnostic report. The app's host logging is
/// Serilog file sinks only, so this probes the canonical log directory directly from the
/// support-triage path (<c>ScanIssueSessionLogProbe</c>). The probe never reconfigures the
/// logger and never enumerates a log store unbounded: file selection by last-write time, then
/// a timestamp-windowed line read capped in both files and characters.
/// </summary>
public sealed class SessionLogSliceReader : ISessionLogSliceReader
{
    // Serilog outputTemplate is "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] ...".
    private const int StampLength = 23;
    /// <summary>
    /// Parse format; its length must equal StampLength (23) or TryParseStamp never matches a
    /// stamped line.
    /// </summary>
    private const string StampFormat = "yyyy-MM-dd HH:mm:ss.fff";
    // Hard ceilings on top of the configured line budget: a corrupt enormous line (the file
    // sink has no per-line cap) must not blow the report.
    private const int MaxSliceChars = 256 * 1024;
    /// <summary>
    /// Files are picked newest-first by last-write time, so at most the four most recent files
    /// touching the window are read.
    /// </summary>
    private const int MaxFilesScanned = 4;

    private readonly IOptions<ErrorReportingOptions> _options;
    private readonly ILogger<SessionLogSliceReader> _logger;

    public SessionLogSliceReader(
        IOptions<ErrorReportingOptions> options,
        ILogger<SessionLogSliceReader> logger)
    {
        _options = options;
        _logger = logger;
    }

    public string? TryReadSlice(string sessionId, DateTime capturedAtUtc)
    {
        try
        {
            var opts = _options.Value;
            var dir = string.IsNullOrWhiteSpace(opts.SerilogLogDirectoryOverride)
                ? ErrorReportingOptions.ResolveDefaultSerilogDirectory()
                : opts.SerilogLogDirectoryOverride!;
            if (!Directory.Exists(dir))
                return null;

            // Stamps are local wall-clock times, so a UTC capture instant is shifted to local
            // before building the window; other kinds are taken as already local.
            var captured = capturedAtUtc.Kind == DateTimeKind.Utc
                ? capturedAtUtc.ToLocalTime()
                : capturedAtUtc;
            // A negative pre-seconds value is clamped to 0, so the window never starts after the
            // capture instant.
            var from = captured.AddSeconds(-Math.Max(0, opts.ScanIssueLogSlicePreSeconds));
            // Serilog stamps in unspecified local kind; widen the upper bound so clock skew
            // between the UTC capture instant and the local stamps never drops the tail.
            var to = captured.AddSeconds(Math.Max(1, opts.ScanIssueLogSlicePostSeconds));
            // Floor of 20 lines even when the configured budget is zero or negative.
            var budget = Math.Max(20, opts.ScanIssueLogSliceMaxLines);

            // A file whose last write predates the window start cannot hold in-window lines and is
            // skipped before any read.
            var files = new DirectoryInfo(dir)
                .EnumerateFiles("bridge-edge-*.log")
                .Where(f => f.LastWriteTime >= from)
                .OrderByDescending(f => f.LastWriteTime)
                .Take(MaxFilesScanned)
                .OrderBy(f => f.LastWriteTime) // oldest-in-window first for a chronological read
                .ToArray();
            if (files.Length == 0)
                return null;

            var sb = new StringBuilder();
            var remaining = budget;
            foreach (var file in files)
            {
                // Stop once the line budget is spent or the character ceiling is reached; a single
                // file can still overshoot the ceiling, which is trimmed below.
                if (remaining <= 0 || sb.Length >= MaxSliceChars) break;
                try
                {
                    var lines = ReadWindow(file.FullName, sessionId, from, to, remaining);
                    if (lines.Count == 0) continue;
                    // Each file gets only the lines left in the shared budget, e.g. budget 200
                    // with 150 read from the first file leaves 50 for the next.
                    remaining -= lines.Count;
                    sb.Append("=== ").Append(file.Name)
                      .Append(" (").Append(lines.Count).Append(" line(s) in window ")
                      .Append(from.ToString(StampFormat, CultureInfo.InvariantCulture))
                      .Append(" .. ")
                      .Append(to.ToString(StampFormat, CultureInfo.InvariantCulture))
                      .Append(") ===").Append('\n');
                    foreach (var line in lines)
                        sb.Append(line).Append('\n');
                    sb.Append('\n');
                }
                catch (Exception per)
                {
                    // One unreadable file is logged and skipped so the other files still
                    // contribute.
                    _logger.LogDebug(per, "Session log slice read failed for {File}", file.Name);
                }
            }

            // Null, not an empty string, when nothing matched, the same signal as a missing
            // directory.
            if (sb.Length == 0)
                return null;
            if (sb.Length > MaxSliceChars)
            {
                // Hard cut to the ceiling, then a marker so the reader can tell the slice was
                // truncated.
                sb.Length = MaxSliceChars;
                sb.Append("\n=== slice truncated at ").Append(MaxSliceChars).Append(" chars ===\n");
            }
            return sb.ToString();
        }
        catch (Exception ex)
        {
            // Any failure yields no slice rather than breaking the report path that asked for it.
            _logger.LogDebug(ex, "Session log slice probe failed");
            return null;
        }
    }

    private static List<string> ReadWindow(
        string path, string sessionId, DateTime from, DateTime to, int budget)
    {
        // Initial capacity capped at 256 so a large budget does not preallocate a big list.
        var lines = new List<string>(Math.Min(budget, 256));
        var hasSession = !string.IsNullOrWhiteSpace(sessionId);

        // Shared read: the file sink keeps this file open for writing while the app runs.
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        var inWindow = false;
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (lines.Count >= budget) break;

            if (TryParseStamp(line, out var stamp))
            {
                // Every stamped line resets inWindow, so continuation lines follow only the stamp
                // just before them.
                inWindow = stamp >= from && stamp <= to;
                if (inWindow)
                {
                    lines.Add(line);
                    continue;
                }
                // The session id can land just outside the time window (final-verdict lines
                // carry it in template properties).
                if (hasSession && line.Contains(sessionId, StringComparison.Ordinal))
                    lines.Add(line);
                // A stamped out-of-window line always ends here, so no continuation lines are
                // attached after it.
                continue;
            }

            // Unstamped continuation line (traceback fragment etc.) belongs to the most
            // recent in-window entry.
            if (inWindow)
                lines.Add(line);
        }
        return lines;
    }

    private static bool TryParseStamp(string line, out DateTime stamp)
    {
        stamp = default;
        // Lines shorter than a stamp cannot start with one and count as continuation lines.
        if (line.Length < StampLength)
            return false;
        return DateTime.TryParseExact(
            line.AsSpan(0, StampLength),
            StampFormat,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out stamp);
    }
}
