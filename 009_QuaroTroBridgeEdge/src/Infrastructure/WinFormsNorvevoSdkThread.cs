using QuaroTro.Bridge.Edge.Core.Scanning;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// A dedicated STA thread with its own message loop for the Norvevo reader SDK, whose callbacks
/// arrive as window messages of the thread that initialised it.
/// </summary>
public sealed class WinFormsNorvevoSdkThread : INorvevoSdkThread
{
    private readonly ILogger<WinFormsNorvevoSdkThread> _logger;
    private readonly ManualResetEventSlim _ready = new();
    private Thread? _thread;
    private Control? _dispatcher;
    private Action? _exitLoop;

    public WinFormsNorvevoSdkThread(ILogger<WinFormsNorvevoSdkThread> logger) => _logger = logger;

    public bool IsRunning => _thread is { IsAlive: true } && _dispatcher is not null;

    public bool InvokeRequired => _dispatcher?.InvokeRequired ?? true;

    public void Invoke(Action action)
    {
        var dispatcher = _dispatcher ?? throw new InvalidOperationException("Norvevo SDK thread is not running");
        if (dispatcher.InvokeRequired)
        {
            dispatcher.Invoke(action);
        }
        else
        {
            action();
        }
    }

    public void Start()
    {
        if (_thread is not null)
        {
            return;
        }

        _thread = new Thread(() =>
        {
            var dispatcher = new Control();
            _ = dispatcher.Handle;
            var loop = new ApplicationContext();
            Form? quit = null;
            var stopping = false;
            // The loop's own context ends it. Mono sends that quit message to the context's main
            // form (else to the first GUI thread), so a form, never shown, is made here first.
            _exitLoop = () =>
            {
                stopping = true;
                quit = new Form();
                _ = quit.Handle;
                loop.MainForm = quit;
                loop.ExitThread();
            };
            _dispatcher = dispatcher;
            _ready.Set();
            // Under Mono's X11 driver this loop also reads the exposes of the UI thread's windows
            // and can race that thread on them; such a fault is logged and the loop runs again.
            while (true)
            {
                try
                {
                    Application.Run(loop);
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Norvevo SDK thread message loop threw (stopping={Stopping}); it runs again unless stopping", stopping);
                    if (stopping)
                    {
                        break;
                    }
                }
            }
            quit?.Dispose();
            dispatcher.Dispose();
        })
        {
            IsBackground = true,
            Name = "NorvevoSdk",
        };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        _ready.Wait(TimeSpan.FromSeconds(10));
        _logger.LogInformation("Norvevo SDK thread started");
    }

    public Task StopAsync(CancellationToken ct)
    {
        if (_dispatcher is { IsDisposed: false } dispatcher)
        {
            dispatcher.BeginInvoke(_exitLoop);
        }

        return Task.Run(() =>
        {
            var stopped = _thread?.Join(TimeSpan.FromSeconds(2)) ?? true;
            _logger.LogInformation("Norvevo SDK thread stop: exited={Exited}", stopped);
        }, ct);
    }
}
