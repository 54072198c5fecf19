using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Boot-completion latch driving the "Starting QuaroTro" splash lifecycle.
/// Four prerequisites, complete in any order:
/// <list type="bullet">
/// <item>Host services are wired (post <c>host.StartAsync()</c>)</item>
/// <item>Stored configuration has been resolved (mode + UiOptions presence)</item>
/// <item>QuickAccessDock has applied its first commit matching persisted state</item>
/// <item>At least one scanner-loop iteration has completed</item>
/// </list>
/// When all four are true the splash closes. No timer, no minimum display time —
/// the splash is bound to the system completing boot.
/// </summary>
public sealed class BootReadiness
{
    private readonly ILogger<BootReadiness> _logger;

    private readonly object _gate = new object();

    private bool _hostStarted;
    private bool _configurationResolved;
    private bool _dockPainted;
    private bool _scannerLoopStarted;
    private bool _readyRaised;

    public BootReadiness()
        : this(NullLogger<BootReadiness>.Instance)
    {
    }

    public BootReadiness(ILogger<BootReadiness> logger)
    {
        // A null logger falls back to the no-op logger rather than throwing.
        _logger = logger ?? NullLogger<BootReadiness>.Instance;
    }

    public event Action? Ready;

    public bool IsReady
    {
        // Taking the lock gives a reader on another thread the current value written under _gate.
        get { lock (_gate) return _readyRaised; }
    }

    public void MarkHostStarted() => Latch(ref _hostStarted, nameof(MarkHostStarted));

    public void MarkConfigurationResolved() => Latch(ref _configurationResolved, nameof(MarkConfigurationResolved));

    public void MarkDockPainted() => Latch(ref _dockPainted, nameof(MarkDockPainted));

    public void MarkScannerLoopStarted() => Latch(ref _scannerLoopStarted, nameof(MarkScannerLoopStarted));

    private void Latch(ref bool flag, string latchName)
    {
        bool shouldRaise;
        bool alreadyReadyAtLatch;
        lock (_gate)
        {
            // Once Ready has fired, further marks are ignored, so Ready is raised at most once.
            if (_readyRaised) return;
            // A latch marked a second time is not logged again.
            alreadyReadyAtLatch = flag;
            flag = true;

            if (_hostStarted && _configurationResolved && _dockPainted && _scannerLoopStarted)
            {
                _readyRaised = true;
                shouldRaise = true;
            }
            else
            {
                shouldRaise = false;
            }
        }

        // Logging and raising happen outside the lock, so Ready handlers never run while _gate is
        // held.
        if (!alreadyReadyAtLatch)
        {
            _logger.LogDebug("Readiness latch flipped: {Latch}", latchName);
        }

        if (shouldRaise)
        {
            _logger.LogInformation("Boot readiness complete — closing splash");
            // Handlers run on whichever thread supplied the last missing latch.
            Ready?.Invoke();
        }
    }
}
