using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Aggregates registered <see cref="IHealthCheck"/> instances into an
/// <see cref="AggregateHealthReport"/>, logs state transitions, and raises
/// <see cref="Transition"/> events so alerting can consume them.
/// </summary>
public sealed class ServiceHealthMonitor
{
    private readonly IReadOnlyList<IHealthCheck> _checks;
    private readonly ILogger<ServiceHealthMonitor> _logger;
    /// <summary>
    /// Remembers each check's last state so only changes raise transitions; ordinal keys match the
    /// ordering in the constructor.
    /// </summary>
    private readonly Dictionary<string, HealthState> _lastStates = new(StringComparer.Ordinal);
    private readonly object _sync = new();
    private AggregateHealthReport? _lastReport;

    /// <summary>
    /// Creates a new <see cref="ServiceHealthMonitor"/>.
    /// </summary>
    /// <param name="checks">Registered health checks — will be materialized into an
    /// immutable ordered list, sorted by <see cref="IHealthCheck.Name"/>.</param>
    /// <param name="logger">Service logger.</param>
    public ServiceHealthMonitor(
        IEnumerable<IHealthCheck> checks,
        ILogger<ServiceHealthMonitor> logger)
    {
        // Sorting once gives a stable run order, so log output and transition order do not depend
        // on registration order.
        _checks = checks.OrderBy(c => c.Name, StringComparer.Ordinal).ToList();
        _logger = logger;
    }

    /// <summary>
    /// Raised when a registered check's <see cref="HealthState"/> transitions.
    /// Subscribers should not throw — exceptions propagate back to the caller of
    /// <see cref="CheckAll"/>.
    /// </summary>
    public event EventHandler<HealthTransitionEventArgs>? Transition;

    /// <summary>
    /// Gets the most recent <see cref="AggregateHealthReport"/> produced by
    /// <see cref="CheckAll"/>, or <see langword="null"/> before the first call.
    /// </summary>
    public AggregateHealthReport? LastReport
    {
        get
        {
            lock (_sync)
            {
                return _lastReport;
            }
        }
    }

    /// <summary>
    /// Runs every registered check, captures their results into an
    /// <see cref="AggregateHealthReport"/>, logs and surfaces transitions, and
    /// returns the report. Check exceptions are converted to Unhealthy so a
    /// single failing check cannot suppress the rest of the report.
    /// </summary>
    /// <returns>A fresh, immutable <see cref="AggregateHealthReport"/>.</returns>
    public AggregateHealthReport CheckAll()
    {
        var results = new Dictionary<string, HealthCheckResult>(StringComparer.Ordinal);
        var overall = HealthState.Healthy;
        var transitions = new List<HealthTransitionEventArgs>();
        var observedAt = DateTime.UtcNow;

        // Checks run outside the lock, so a slow check does not block readers of LastReport.
        foreach (var check in _checks)
        {
            HealthCheckResult result;
            try
            {
                result = check.Check();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Health check {HealthCheckName} threw an exception", check.Name);
                result = HealthCheckResult.Unhealthy("Check threw: " + ex.Message);
            }

            // A duplicate check name overwrites the earlier result here, while overall still
            // reflects the worse of the two.
            results[check.Name] = result;
            // Relies on HealthState ordering Healthy < Degraded < Unhealthy; the overall state is
            // the worst one seen, and Healthy when there are no checks.
            if (result.State > overall)
            {
                overall = result.State;
            }

            lock (_sync)
            {
                // The first observation of a check only seeds its state and raises no transition,
                // so startup never reports Healthy -> Healthy style noise.
                if (_lastStates.TryGetValue(check.Name, out var previous))
                {
                    if (previous != result.State)
                    {
                        transitions.Add(new HealthTransitionEventArgs(
                            check.Name,
                            previous,
                            result.State,
                            result.Description,
                            observedAt));
                        _lastStates[check.Name] = result.State;
                    }
                }
                else
                {
                    _lastStates[check.Name] = result.State;
                }
            }
        }

        var report = new AggregateHealthReport(overall, results, observedAt);

        // The report is published before transitions fire, so handlers reading LastReport see this
        // run.
        lock (_sync)
        {
            _lastReport = report;
        }

        // Logging and events run after the lock is released, so a handler can call back into the
        // monitor without deadlocking.
        foreach (var transition in transitions)
        {
            LogTransition(transition);
            Transition?.Invoke(this, transition);
        }

        return report;
    }

    private void LogTransition(HealthTransitionEventArgs transition)
    {
        // Severity follows the new state, so a recovery logs at Information and a regression at
        // Warning or Error.
        var level = transition.NewState switch
        {
            HealthState.Healthy => LogLevel.Information,
            HealthState.Degraded => LogLevel.Warning,
            HealthState.Unhealthy => LogLevel.Error,
            _ => LogLevel.Information,
        };

        _logger.Log(
            level,
            "Health transition: {HealthCheckName} {PreviousHealthState} -> {NewHealthState} ({HealthDescription})",
            transition.CheckName,
            transition.PreviousState,
            transition.NewState,
            transition.Description);
    }
}
