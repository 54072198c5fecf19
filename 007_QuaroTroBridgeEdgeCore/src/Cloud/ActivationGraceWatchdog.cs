using System;
using System.Threading;
using System.Threading.Tasks;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Background service that periodically revalidates the persisted activation
/// serial and tracks the grace window since the last successful revalidation. Once the
/// window closes the service fires <see cref="GraceExpired"/>; the service itself does
/// not exit the process.
///
/// <para>
/// The window collapses back to "now" on every successful validation, so a clean
/// validation always restores the full grace budget. The first validation tick fires
/// immediately on start, before the first <see cref="ActivationGraceOptions.ValidationInterval"/>.
/// </para>
///
/// <para>
/// When <see cref="ActivationGraceOptions.Enabled"/> is false the service does not run and
/// never fires <see cref="GraceExpired"/>.
/// </para>
/// </summary>
public sealed class ActivationGraceWatchdog : BackgroundService
{
    private readonly ActivationService _activation;
    private readonly ActivationGraceOptions _options;
    private readonly ILogger<ActivationGraceWatchdog> _logger;
    private readonly TimeProvider _timeProvider;

    private DateTime _lastSuccessfulValidationUtc;
    private bool _graceExpiredRaised;

    /// <summary>
    /// Fires once when the grace window has elapsed without a successful revalidation.
    /// </summary>
    public event EventHandler<ActivationGraceExpiredEventArgs>? GraceExpired;

    public ActivationGraceWatchdog(
        ActivationService activation,
        IOptions<ActivationGraceOptions> options,
        ILogger<ActivationGraceWatchdog> logger,
        TimeProvider? timeProvider = null)
    {
        _activation = activation;
        _options = options.Value;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;

        // Seed the last-validation timestamp from the persisted activation state so a
        // restarted process doesn't get a free grace reset.
        var state = _activation.LoadState();
        // Falls back from last validation to activation time, and only to now when no state
        // exists, so a fresh install starts a full window.
        _lastSuccessfulValidationUtc = state?.LastValidatedAtUtc
            ?? state?.ActivatedAtUtc
            ?? _timeProvider.GetUtcNow().UtcDateTime;
    }

    /// <summary>
    /// UTC timestamp of the last time the watchdog successfully revalidated.
    /// </summary>
    public DateTime LastSuccessfulValidationUtc => _lastSuccessfulValidationUtc;

    /// <summary>
    /// Time remaining in the grace window before <see cref="GraceExpired"/> fires. Negative
    /// once the window has closed.
    /// </summary>
    public TimeSpan RemainingGrace => _options.GraceWindow - (_timeProvider.GetUtcNow().UtcDateTime - _lastSuccessfulValidationUtc);

    /// <summary>
    /// Reports whether GraceExpired has already been raised.
    /// </summary>
    public bool GraceExpiredForTests => _graceExpiredRaised;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Disabled means no validation loop runs and GraceExpired is never raised.
        if (!_options.Enabled)
        {
            _logger.LogInformation("ActivationGraceWatchdog disabled via options -- not running");
            return;
        }

        // A zero or negative window turns the feature off rather than expiring immediately.
        if (_options.GraceWindow <= TimeSpan.Zero)
        {
            _logger.LogInformation("ActivationGraceWatchdog grace window is {Window} -- auto-exit disabled", _options.GraceWindow);
            return;
        }

        _logger.LogInformation(
            "ActivationGraceWatchdog started: validation every {Interval}, grace {Grace}",
            _options.ValidationInterval,
            _options.GraceWindow);

        // Fire one validation tick immediately without waiting a full interval.
        await TickOnceAsync(stoppingToken).ConfigureAwait(false);

        // Cancellation during Delay breaks the loop; cancellation during a tick returns from
        // TickOnceAsync and the loop condition then ends.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(_options.ValidationInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            await TickOnceAsync(stoppingToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Run one revalidation pass + grace check.
    /// </summary>
    public async Task TickOnceAsync(CancellationToken ct)
    {
        try
        {
            // Linked so either host shutdown or the per-call ValidationTimeout stops the
            // validation.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_options.ValidationTimeout);

            var result = await _activation.ValidateSerialAsync(cts.Token).ConfigureAwait(false);
            if (result.IsValid)
            {
                // Only success moves the timestamp; invalid results and exceptions leave the
                // window running.
                _lastSuccessfulValidationUtc = _timeProvider.GetUtcNow().UtcDateTime;
                // Persisted so that after a restart the constructor seeds from this time.
                _activation.UpdateLastValidatedUtc(_lastSuccessfulValidationUtc);
                _logger.LogDebug(
                    "ActivationGraceWatchdog: revalidation succeeded at {TimeUtc:O}",
                    _lastSuccessfulValidationUtc);
            }
            else
            {
                _logger.LogWarning(
                    "ActivationGraceWatchdog: revalidation returned invalid ({Error})",
                    result.ErrorMessage ?? "(no message)");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The host is shutting down.
            return;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "ActivationGraceWatchdog: revalidation threw -- grace window continues to tick");
        }

        // Runs after failed attempts too, so repeated failures still reach expiry.
        EvaluateGrace();
    }

    /// <summary>
    /// Check whether the grace window has elapsed since the last successful revalidation
    /// and raise <see cref="GraceExpired"/> exactly once.
    /// </summary>
    internal void EvaluateGrace()
    {
        // Latch makes the event one-shot; later successful validations do not re-arm it.
        if (_graceExpiredRaised)
        {
            return;
        }

        var now = _timeProvider.GetUtcNow().UtcDateTime;
        var sinceLastValidate = now - _lastSuccessfulValidationUtc;
        // Expiry triggers at exactly GraceWindow elapsed, for example 7 days after the last
        // success with a 7-day window.
        if (sinceLastValidate < _options.GraceWindow)
        {
            return;
        }

        // Set before invoking so a throwing or re-entrant subscriber cannot cause a second raise.
        _graceExpiredRaised = true;
        _logger.LogCritical(
            "ActivationGraceWatchdog: activation not validated in {Days:F1} days (grace {Grace}). Firing GraceExpired event for auto-exit subscribers.",
            sinceLastValidate.TotalDays,
            _options.GraceWindow);

        try
        {
            GraceExpired?.Invoke(this, new ActivationGraceExpiredEventArgs(
                _lastSuccessfulValidationUtc,
                sinceLastValidate));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ActivationGraceWatchdog: GraceExpired subscriber threw");
        }
    }

    /// <summary>
    /// Test seam: seed the last-successful-validation timestamp directly.
    /// </summary>
    internal void SetLastSuccessfulValidationForTests(DateTime value)
    {
        _lastSuccessfulValidationUtc = value;
        // Also resets the one-shot latch so the event can fire again.
        _graceExpiredRaised = false;
    }
}
