using QuaroTro.Bridge.Edge.Core.Scanning;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>Hosts the scanners: a hidden window on the UI thread for vendor SDK callbacks, then the scanner loop.</summary>
public interface IScannerSafeHost
{
    /// <summary>Creates the callback window; must run on the UI thread.</summary>
    void EnsureCreated();

    /// <summary>Starts the scanners (bound to the host window) and their loop; they stop with the host.</summary>
    Task StartAsync(CancellationToken ct);
}

/// <summary>
/// Vendor SDKs and the handheld's raw keyboard input post to a window of the thread that created
/// it, so the window is created on the UI thread before the scanner manager starts.
/// </summary>
public sealed class MessageOnlyScannerHost : IScannerSafeHost, IDisposable
{
    private readonly IScannerManager _scanners;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<MessageOnlyScannerHost> _logger;
    private static readonly TimeSpan StopBudget = TimeSpan.FromSeconds(5);
    private Control? _window;
    private int _started;

    public MessageOnlyScannerHost(IScannerManager scanners, IHostApplicationLifetime lifetime, ILogger<MessageOnlyScannerHost> logger)
    {
        _scanners = scanners;
        _lifetime = lifetime;
        _logger = logger;
    }

    public IntPtr Handle => _window?.Handle ?? IntPtr.Zero;

    public void EnsureCreated()
    {
        if (_window is not null)
        {
            return;
        }

        // A hidden control's handle: Mono creates and destroys it cleanly, which it does not for a
        // bare NativeWindow.
        var window = new Control { Text = "QuaroTro.Bridge.ScannerHost", Visible = false };
        _ = window.Handle;
        _window = window;
        _logger.LogInformation("Scanner host window created");
    }

    public async Task StartAsync(CancellationToken ct)
    {
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        // Started off the UI thread's context: the scanner loop and the pipeline must not need the
        // UI thread, which blocks in the graceful shutdown while the stop below waits for them.
        var hwnd = Handle;
        await Task.Run(() => _scanners.StartAsync(hwnd, ct), ct).ConfigureAwait(false);
        _lifetime.ApplicationStopping.Register(() =>
        {
            using var budget = new CancellationTokenSource(StopBudget);
            _scanners.StopAsync(budget.Token).GetAwaiter().GetResult();
        });
        _logger.LogInformation("Scanners started");
    }

    public void Dispose()
    {
        _window?.Dispose();
        _window = null;
    }
}

/// <summary>Starts the scanners in the background and marks the boot step whatever the outcome.</summary>
public static class ScannerStartupOrchestrator
{
    public static async Task RunAsync(Func<CancellationToken, Task> start, BootReadiness readiness)
    {
        try
        {
            await start(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Scanner startup failed — scanners will be unavailable");
        }
        finally
        {
            readiness.MarkScannerLoopStarted();
        }
    }
}
