using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Health;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Background service that triggers the standard application restart flow at
/// the operator-configured <see cref="UserSettings.ScheduledRestartTime"/> every
/// day. Rides the existing <see cref="ITrayMenuActions.RestartApplication"/>
/// path so all registered cleanup, runner shutdown, and graceful Application
/// .Restart invariants are reused — no second restart code path.
///
/// A long-running process accumulates state (connection pools, handles,
/// scanner session state); a daily scheduled restart resets it.
///
/// Polling cadence: 10 seconds. Tight enough to fire close to the configured
/// minute without meaningful CPU or wakeups; loose enough to be a no-op
/// during a busy scan because there is no shared lock.
///
/// Date-change catch-up: if the operator settings change the time value or
/// the service restarts mid-day after the scheduled minute has passed, the
/// next tick no-ops because the trigger comparison is exact on hour and
/// minute. Repeated firings within the configured minute are suppressed by
/// a per-process timestamp of the last firing and a five-minute debounce.
/// </summary>
public sealed class ScheduledRestartService : BackgroundService, IHealthCheck
{
    // The schedule trigger is HH:mm granular by definition, so polling faster
    // than 10s would bring no behavioural benefit.
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Cool-down between repeated firings on the same local-date key. The
    /// poll cadence is 10s, so without this the service would re-fire on
    /// every tick that lands inside the configured minute.
    /// </summary>
    private static readonly TimeSpan TriggerDebounce = TimeSpan.FromMinutes(5);

    private readonly IUserSettingsStore _store;
    /// <summary>
    /// Called afresh on every firing rather than resolved here, so the tray actions are only looked
    /// up once a restart is actually due.
    /// </summary>
    private readonly Func<ITrayMenuActions> _trayActionsFactory;
    // Optional countdown dialog. When null the service restarts directly.
    private readonly IRestartCountdownPresenter? _countdownPresenter;
    // Optional stale-update coordinator: when non-null and reporting a
    // known-newer build, the scheduled restart becomes the auto-install
    // instead. Null preserves the direct-restart behaviour.
    private readonly Func<IStaleUpdateCoordinator>? _staleCoordinatorFactory;
    private readonly ILogger<ScheduledRestartService> _logger;

    /// <summary>
    /// Held in memory only and null until the first firing, so the first tick inside the configured
    /// minute always fires.
    /// </summary>
    private DateTime? _lastTriggerLocal;
    private HealthCheckResult _lastHealth = HealthCheckResult.Healthy("initialising");

    /// <summary>Legacy direct-restart constructor (no countdown, no stale path).</summary>
    public ScheduledRestartService(
        IUserSettingsStore store,
        Func<ITrayMenuActions> trayActionsFactory,
        ILogger<ScheduledRestartService> logger)
        : this(store, trayActionsFactory, logger, countdownPresenter: null, staleCoordinatorFactory: null) { }

    /// <summary>Constructor with optional countdown presenter, no stale path.</summary>
    public ScheduledRestartService(
        IUserSettingsStore store,
        Func<ITrayMenuActions> trayActionsFactory,
        ILogger<ScheduledRestartService> logger,
        IRestartCountdownPresenter? countdownPresenter)
        : this(store, trayActionsFactory, logger, countdownPresenter, staleCoordinatorFactory: null) { }

    /// <param name="countdownPresenter">
    /// When non-null, the scheduled firing shows the restart countdown banner
    /// (with a "Delay 5 Minutes" button) before delegating
    /// to <see cref="ITrayMenuActions.RestartApplication"/>. When null the
    /// service restarts immediately as before.
    /// </param>
    /// <param name="staleCoordinatorFactory">
    /// Stale-update coordinator. When non-null, the scheduled moment first
    /// polls for a known-newer build and, if the installer succeeds, lets it
    /// replace the relaunch (no countdown). Only ever consulted once the
    /// schedule is due, and a false return falls straight back to the normal
    /// restart.
    /// </param>
    public ScheduledRestartService(
        IUserSettingsStore store,
        Func<ITrayMenuActions> trayActionsFactory,
        ILogger<ScheduledRestartService> logger,
        IRestartCountdownPresenter? countdownPresenter,
        Func<IStaleUpdateCoordinator>? staleCoordinatorFactory)
    {
        _store = store;
        _trayActionsFactory = trayActionsFactory;
        _logger = logger;
        _countdownPresenter = countdownPresenter;
        _staleCoordinatorFactory = staleCoordinatorFactory;
    }

    // ============================================================== IHealthCheck

    string IHealthCheck.Name => "ScheduledRestart";

    /// <summary>
    /// Returns the cached result from the last tick; a health query never loads settings or touches
    /// the schedule.
    /// </summary>
    HealthCheckResult IHealthCheck.Check() => _lastHealth;

    // ====================================================== BackgroundService pump

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("ScheduledRestartService started");
        UpdateHealth();

        // A tick that throws marks health Degraded but never ends the loop; the next successful
        // tick overwrites that status.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                TickOnce();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ScheduledRestartService tick threw");
                _lastHealth = HealthCheckResult.Degraded("poll threw; see logs");
            }

            try
            {
                // Stopping the host cancels this delay, and the loop exits through the break below
                // rather than running one more tick.
                await Task.Delay(PollInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Invokes a single poll cycle synchronously. Internal for unit-test
    /// access only; not part of the DI surface.
    /// </summary>
    internal void TickOnce()
    {
        // Settings are reloaded on every tick, so a changed restart time takes effect within one
        // poll without restarting the service. A null time uses the default.
        var scheduled = _store.Load().ScheduledRestartTime ?? UserSettings.DefaultScheduledRestartTime;
        var now = DateTime.Now;
        var currentTime = TimeOnly.FromDateTime(now);

        // Match on hour + minute only — sub-minute jitter would otherwise miss
        // the target by a second or two on a slow tick.
        var sameMinute = currentTime.Hour == scheduled.Hour && currentTime.Minute == scheduled.Minute;
        // Outside the target minute the health message is reset, which also clears any Degraded
        // status left by an earlier throw.
        if (!sameMinute)
        {
            UpdateHealth();
            return;
        }

        // Debounce: a poll cadence of 10s means we'd fire ~6 times within
        // the 1-minute target window without this guard.
        if (_lastTriggerLocal is { } last && (now - last) < TriggerDebounce)
        {
            // Reached by the later ticks in the same minute. For example, a firing at 03:00:04
            // makes the ticks at 03:00:14 through 03:00:54 return here. Five minutes is longer
            // than the one-minute match window, so the next possible firing is the next day.
            _lastHealth = HealthCheckResult.Healthy(
                $"fired at {scheduled:HH\\:mm}; waiting next day");
            return;
        }

        // Recorded before the restart is attempted, so a firing that throws is not retried on the
        // remaining ticks of this minute.
        _lastTriggerLocal = now;
        _logger.LogInformation(
            "ScheduledRestartService firing at configured time {Scheduled}",
            scheduled);

        try
        {
            // With neither optional dependency, the restart runs synchronously on the polling
            // thread.
            if (_staleCoordinatorFactory is null && _countdownPresenter is null)
            {
                // Legacy path: no stale check, fire directly.
                _trayActionsFactory().RestartApplication();
            }
            else
            {
                // Stale-update auto-install is tried first and, when it
                // succeeds, replaces the countdown banner and the restart.
                _ = FireAsync(scheduled);
            }
            // On the asynchronous path this reports "fired" as soon as FireAsync has started,
            // before any install, countdown or restart has finished.
            _lastHealth = HealthCheckResult.Healthy(
                $"fired at {scheduled:HH\\:mm}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Scheduled restart firing threw");
            _lastHealth = HealthCheckResult.Degraded("restart invocation threw");
        }
    }

    /// <summary>
    /// Runs without being awaited by TickOnce; the poll loop keeps ticking meanwhile, and the
    /// debounce keeps those ticks from starting a second run.
    /// </summary>
    private async Task FireAsync(TimeOnly scheduled)
    {
        // A known-newer build takes the restart moment — the coordinator
        // installs it (replace-relaunch). No countdown: this is scheduled
        // (non-interactive) work.
        if (await TryStaleInstallAsync().ConfigureAwait(false))
        {
            _logger.LogInformation(
                "Stale update auto-install replaced the scheduled restart (installer is relaunching the app)");
            return;
        }

        // A coordinator without a presenter restarts directly once the install attempt returns
        // false.
        if (_countdownPresenter is null)
        {
            _trayActionsFactory().RestartApplication();
        }
        else
        {
            await FireWithCountdownAsync(scheduled).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Stale-update gate: asks the coordinator to install a pending newer
    /// build. A false return falls straight back to the normal restart, so
    /// this is strictly additive.
    /// </summary>
    private async Task<bool> TryStaleInstallAsync()
    {
        if (_staleCoordinatorFactory is null) return false;
        try
        {
            // The factory is called on each firing. CancellationToken.None means stopping the host
            // does not cancel an install already in progress.
            return await _staleCoordinatorFactory()
                .TryInstallStaleUpdateAsync(CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any coordinator failure becomes false, so the normal restart still runs.
            _logger.LogError(ex, "Stale update coordinator threw; falling through to normal restart");
            return false;
        }
    }

    /// <summary>
    /// Fans the scheduled firing through the restart countdown banner, so an
    /// in-flight scan is not killed without warning. The banner results:
    ///
    /// - <b>Restart Now</b>: explicit immediate restart.
    /// - <b>Delay</b>: skip today's scheduled restart; the trigger fires
    ///   again at the configured minute tomorrow.
    /// - Elapsed: proceed with restart.
    /// - Unavailable: log + skip. Scheduled restart is not blocking work;
    ///   the next schedule trigger retries.
    /// </summary>
    private async Task FireWithCountdownAsync(TimeOnly scheduled)
    {
        try
        {
            // The null-forgiving operator holds because FireAsync only calls this method when the
            // presenter is non-null.
            var result = await _countdownPresenter!.PresentAsync(
                prompt: $"QuaroTro Bridge will restart at {scheduled:HH\\:mm} in:",
                secondaryLabel: "Delay 5 Minutes",
                ct: CancellationToken.None).ConfigureAwait(false);

            switch (result)
            {
                // RestartNow and Elapsed share one branch and both restart.
                case RestartCountdownResult.RestartNow:
                case RestartCountdownResult.Elapsed:
                    _logger.LogInformation(
                        "ScheduledRestartService countdown {Result} — restarting",
                        result);
                    _trayActionsFactory().RestartApplication();
                    break;

                case RestartCountdownResult.Delay:
                    // Nothing to restart today; the minute match means the
                    // trigger next fires at the configured minute tomorrow.
                    _logger.LogInformation(
                        "ScheduledRestartService countdown delayed by operator — skipping today");
                    break;

                // No restart today. The debounce window and the exact minute match mean the next
                // attempt is at the configured minute tomorrow.
                case RestartCountdownResult.Unavailable:
                    _logger.LogWarning(
                        "ScheduledRestartService countdown unavailable — skipping restart. " +
                        "Will retry at next schedule trigger.");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Logged only; health keeps the "fired" status that TickOnce already set.
            _logger.LogError(ex, "ScheduledRestartService countdown flow threw");
        }
    }

    private void UpdateHealth()
    {
        // Uses the same null-to-default fallback as TickOnce, so the reported time matches the one
        // the trigger compares against.
        var scheduled = _store.Load().ScheduledRestartTime ?? UserSettings.DefaultScheduledRestartTime;
        _lastHealth = HealthCheckResult.Healthy($"next fire at {scheduled:HH\\:mm} local");
    }
}
