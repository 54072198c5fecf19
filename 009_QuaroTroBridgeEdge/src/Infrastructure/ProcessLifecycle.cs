using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>Process-wide start and stop: working folder, graceful host stop, and the hard-exit backstop.</summary>
public static class ProcessLifecycle
{
    /// <summary>
    /// Runs first in Main. An autostarted kiosk begins in the system folder; relative paths
    /// (config, resources) must resolve against the install folder.
    /// </summary>
    public static void Configure()
    {
        Environment.CurrentDirectory = AppContext.BaseDirectory;
    }

    /// <summary>
    /// Stops the hosted services within the token's budget; a timeout or fault is logged, never
    /// thrown. The stop runs on the thread pool: a caller blocking the UI thread on it must not be
    /// needed by the services' own continuations.
    /// </summary>
    public static async Task GracefulShutdownAsync(IHost host, CancellationToken ct)
    {
        try
        {
            await Task.Run(() => host.StopAsync(ct)).ConfigureAwait(false);
            Serilog.Log.Information("Graceful shutdown complete");
        }
        catch (OperationCanceledException)
        {
            Serilog.Log.Warning("Graceful shutdown budget elapsed — some services did not stop in time");
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Graceful shutdown threw");
        }
    }

    /// <summary>
    /// Backstop for a stalled teardown: after <paramref name="exitAfter"/> the process exits, and
    /// after <paramref name="killAfter"/> it is killed. A normal exit ends first and the timer
    /// thread dies with it.
    /// </summary>
    public static void ArmHardExitWatchdog(ILogger logger, TimeSpan exitAfter, TimeSpan killAfter)
    {
        var started = Stopwatch.StartNew();
        var thread = new Thread(() =>
        {
            Thread.Sleep(exitAfter);
            logger.LogWarning("Shutdown still running after {Seconds}s — forcing exit", exitAfter.TotalSeconds);
            var exiter = new Thread(() => Environment.Exit(0)) { IsBackground = true };
            exiter.Start();
            var remaining = killAfter - started.Elapsed;
            if (remaining > TimeSpan.Zero)
            {
                Thread.Sleep(remaining);
            }

            Process.GetCurrentProcess().Kill();
        })
        {
            IsBackground = true,
            Name = "HardExitWatchdog",
        };
        thread.Start();
    }
}
