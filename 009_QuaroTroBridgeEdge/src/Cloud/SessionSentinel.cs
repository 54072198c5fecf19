using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// A file that exists while the kiosk runs and is deleted on every deliberate exit. Found at the
/// next start, it means the previous session ended uncleanly (crash, kill, power loss); the phase
/// it last reached is logged and reported.
/// </summary>
public sealed class SessionSentinel
{
    private readonly ILogger<SessionSentinel> _logger;
    private readonly IErrorReporter? _errorReporter;
    private readonly object _gate = new();
    private SentinelRecord? _current;

    public SessionSentinel(ILogger<SessionSentinel> logger, IErrorReporter? errorReporter = null, string? sentinelPath = null)
    {
        _logger = logger;
        _errorReporter = errorReporter;
        SentinelPath = sentinelPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaroTro", "session_sentinel.json");
    }

    public string SentinelPath { get; }

    /// <summary>The sentinel a previous session left behind, read by <see cref="CheckPreviousSessionAsync"/>.</summary>
    public SentinelRecord? PreviousSession { get; private set; }

    /// <summary>Reports an unclean end of the previous session. Must run before <see cref="WriteCurrentSession"/>.</summary>
    public async Task CheckPreviousSessionAsync(CancellationToken ct)
    {
        // No file means the previous session exited through Delete, or this is the first run.
        if (!File.Exists(SentinelPath))
        {
            return;
        }

        try
        {
            PreviousSession = JsonSerializer.Deserialize<SentinelRecord>(File.ReadAllText(SentinelPath));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Previous session sentinel unreadable");
            // An unreadable sentinel still counts as an unclean exit, so a placeholder is logged:
            // pid 0, default start time, "unknown" phase and version.
            PreviousSession = new SentinelRecord(0, default, "unknown", "unknown");
        }

        var previous = PreviousSession!;
        _logger.LogWarning(
            "Previous session (pid {Pid}, v{Version}, started {Started:u}) ended uncleanly in phase {Phase}",
            previous.ProcessId, previous.Version, previous.StartedAtUtc, previous.Phase);
        // Without a reporter, the warning log is the only trace of the unclean exit.
        if (_errorReporter is null)
        {
            return;
        }

        // Reporting failures, cancellation included, are only logged, so startup goes on.
        try
        {
            await _errorReporter.ReportAsync(
                new ErrorReport(
                    ErrorType: "UncleanSessionExit",
                    Message: $"Previous session ended uncleanly in phase {previous.Phase}",
                    StackTrace: null,
                    SessionId: null,
                    Stage: previous.Phase,
                    TimestampUtc: DateTime.UtcNow,
                    Source: nameof(SessionSentinel)),
                ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not report the unclean previous session");
        }
    }

    /// <summary>
    /// Overwrites any leftover sentinel, so CheckPreviousSessionAsync must read it first. Otherwise
    /// this session's own record would be reported as unclean.
    /// </summary>
    public void WriteCurrentSession()
    {
        // The lock serialises record changes and file writes with UpdatePhase and Delete.
        lock (_gate)
        {
            _current = new SentinelRecord(
                System.Diagnostics.Process.GetCurrentProcess().Id, DateTime.UtcNow, "starting", AutoUpdateService.GetCurrentVersion());
            Save(_current);
        }
    }

    /// <summary>Records how far the session got (host_started, activation_validated, shell_shown, ready).</summary>
    public void UpdatePhase(string phase)
    {
        lock (_gate)
        {
            // Before WriteCurrentSession or after Delete this is a no-op, so a late phase update
            // cannot recreate the file after a clean exit.
            if (_current is null)
            {
                return;
            }

            // The with-expression keeps the pid, start time and version and replaces only the
            // phase.
            _current = _current with { Phase = phase };
            Save(_current);
        }
    }

    public void Delete()
    {
        lock (_gate)
        {
            // Cleared first, so any later UpdatePhase is ignored even when the delete throws.
            _current = null;
            try
            {
                // A missing file does not throw here; only I/O or access errors reach the catch.
                File.Delete(SentinelPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not delete session sentinel {Path}", SentinelPath);
            }
        }
    }

    /// <summary>
    /// Overwrites in place. A failed write is only logged, and then the next start cannot see this
    /// session's phase.
    /// </summary>
    private void Save(SentinelRecord record)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SentinelPath)!);
            File.WriteAllText(SentinelPath, JsonSerializer.Serialize(record));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not write session sentinel {Path}", SentinelPath);
        }
    }

    public sealed record SentinelRecord(int ProcessId, DateTime StartedAtUtc, string Phase, string Version);
}
