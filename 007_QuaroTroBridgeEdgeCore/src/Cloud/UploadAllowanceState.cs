using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Singleton process-wide gate for cloud uploads. Starts paused until
/// startup validation resumes it.
/// </summary>
/// <remarks>
/// <para>
/// Implementation contract: <see cref="Pause"/> and <see cref="Resume"/> are
/// idempotent — re-pausing with the same reason or re-resuming after
/// resuming is a no-op, so repeated pauses do not log the same event
/// over and over.
/// </para>
/// <para>
/// Thread safety: every mutation runs under <see cref="_gate"/> so a tight
/// Pause/Resume race cannot leave <see cref="IsAllowed"/> out of sync with
/// <see cref="PauseReason"/>.
/// </para>
/// </remarks>
public sealed class UploadAllowanceState : IUploadAllowance
{
    private readonly ILogger<UploadAllowanceState> _logger;
    /// <summary>
    /// Starts false so uploads stay blocked until Resume is first called.
    /// </summary>
    private bool _allowed;
    private readonly object _gate = new();
    /// <summary>
    /// A non-null reason at construction means the state reports why it is paused before anything
    /// calls Pause.
    /// </summary>
    private string? _pauseReason = "awaiting_startup_validate";

    public UploadAllowanceState(ILogger<UploadAllowanceState> logger)
    {
        _logger = logger;
    }

    public bool IsAllowed
    {
        get { lock (_gate) return _allowed; }
    }

    public string? PauseReason
    {
        get { lock (_gate) return _pauseReason; }
    }

    public event Action? Resumed;

    public void Pause(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        lock (_gate)
        {
            // Only an identical reason while already paused is a no-op; a new reason overwrites
            // the old one and logs again.
            if (!_allowed && string.Equals(_pauseReason, reason, StringComparison.Ordinal))
            {
                return;
            }
            _allowed = false;
            _pauseReason = reason;
        }

        // Logging happens outside the lock so logger work never runs while holding _gate.
        _logger.LogWarning("Upload allowance paused: {Reason}", reason);
    }

    public void Resume()
    {
        lock (_gate)
        {
            // Resuming while already allowed returns early, so Resumed fires once per
            // paused-to-allowed transition.
            if (_allowed)
            {
                return;
            }
            _allowed = true;
            _pauseReason = null;
        }

        _logger.LogInformation("Upload allowance resumed");

        // Fire outside _gate so a subscriber that calls Pause()/Resume()
        // does not run while the lock is held. The check above makes this
        // run once per pause.
        Resumed?.Invoke();
    }
}
