/*
 * Holds the runtime on/off switch for the handheld scanner and announces each real change through
 * EnabledChanged, which HandheldScanner uses to wire or unwire keystroke capture. The flag is read
 * and written under _stateLock. The event is raised outside the lock, synchronously on the
 * caller's thread.
 */
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

public sealed class HandheldScannerController : IHandheldScannerController
{
    private readonly ILogger<HandheldScannerController> _logger;
    private readonly object _stateLock = new();
    private bool _isEnabled;

    /// <summary>
    /// Constructs the controller. The controller always begins disarmed: the operator
    /// or boot-time auto-start arms it.
    /// </summary>
    public HandheldScannerController(IUserSettingsStore store, ILogger<HandheldScannerController> logger)
    {
        // The settings store is only null-checked and nothing is read from it, so no stored
        // preference changes the starting state.
        _ = store ?? throw new ArgumentNullException(nameof(store));
        _logger = logger;
        _isEnabled = false;

        _logger.LogInformation(
            "HandheldScannerController initialised (runtime disarmed until operator or boot auto-start arms)");
    }

    public bool IsEnabled
    {
        get { lock (_stateLock) { return _isEnabled; } }
    }

    public event EventHandler<bool>? EnabledChanged;

    public Task EnableAsync(CancellationToken ct) => SetAsync(desired: true, ct);
    public Task DisableAsync(CancellationToken ct) => SetAsync(desired: false, ct);

    private Task SetAsync(bool desired, CancellationToken ct)
    {
        // A cancelled token throws before any change is made. After that check the work is
        // synchronous, and the returned task is already complete.
        ct.ThrowIfCancellationRequested();
        bool stateChanged;
        lock (_stateLock)
        {
            // Setting the current value again returns without logging or raising EnabledChanged,
            // so subscribers see only real transitions.
            if (_isEnabled == desired)
            {
                return Task.CompletedTask;
            }
            _isEnabled = desired;
            stateChanged = true;
        }

        if (stateChanged)
        {
            _logger.LogInformation("Handheld scanner {State} by operator", desired ? "ENABLED" : "DISABLED");
            EnabledChanged?.Invoke(this, desired);
        }

        return Task.CompletedTask;
    }
}
