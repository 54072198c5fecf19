using QuaroTro.Bridge.Edge.Core.Scanning;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>Hosts the scanners: a hidden window on the UI thread for vendor SDK callbacks, then the scanner loop.</summary>
public interface IScannerSafeHost
{
    /// <summary>Creates the callback window; must run on the UI thread.</summary>
    void EnsureCreated();

    /// <summary>Starts the scanner loop; it stops with the host.</summary>
    Task StartAsync(CancellationToken ct);
}

/// <summary>
/// Vendor SDKs post their callbacks to a window of the thread that initialised them, so the window
/// is created on the UI thread before any scanner starts.
/// </summary>
public sealed class MessageOnlyScannerHost : IScannerSafeHost, IDisposable
{
    private readonly ScannerLoop _loop;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<MessageOnlyScannerHost> _logger;
    private NativeWindow? _window;
    private int _started;

    public MessageOnlyScannerHost(ScannerLoop loop, IHostApplicationLifetime lifetime, ILogger<MessageOnlyScannerHost> logger)
    {
        _loop = loop;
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

        var window = new NativeWindow();
        window.CreateHandle(new CreateParams { Caption = "QuaroTro.Bridge.ScannerHost" });
        _window = window;
        _logger.LogInformation("Scanner host window created");
    }

    public async Task StartAsync(CancellationToken ct)
    {
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        await _loop.StartAsync(ct).ConfigureAwait(false);
        _lifetime.ApplicationStopping.Register(() => _loop.StopAsync(CancellationToken.None).GetAwaiter().GetResult());
        _logger.LogInformation("Scanner loop started");
    }

    public void Dispose()
    {
        _window?.DestroyHandle();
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
