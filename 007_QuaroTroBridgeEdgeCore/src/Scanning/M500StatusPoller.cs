/*
 * Polls the M500's status in a background loop and publishes each result as the latest snapshot. A
 * poll runs only while the SDK lifecycle reports Ready, and it holds the shared WDAPI semaphore
 * just for the native UpdateStatus call. It then interprets the raw words, feeds the card-presence
 * latch and updates the jam counters, which persist across polls as instance state. StatusChanged
 * is raised when a new snapshot differs from the previous one. JamPersisted is raised once per
 * continuous jam, after a configured number of consecutive jammed polls.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

public sealed class M500StatusPoller : BackgroundService
{
    private readonly IM500Native _native;
    private readonly WdapiSemaphore _wdapi;
    private readonly IOptions<M500Options> _options;
    private readonly IOptions<ScannerOptions> _scannerOptions;
    private readonly TimeProvider _clock;
    private readonly ILogger<M500StatusPoller> _logger;
    /// <summary>
    /// Optional; when absent, polls are not gated on the lifecycle state.
    /// </summary>
    private readonly IM500LifecycleStateProvider? _lifecycleState;
    private readonly M500CardPresenceState? _cardPresence;

    private const int MinPollIntervalMs = 100;
    /// <summary>
    /// How long a poll waits for the WDAPI semaphore before giving up on that cycle.
    /// </summary>
    private const int SemaphoreWaitMs = 500;

    /// <summary>
    /// Jam-tracking state, changed only by PollOnceAsync: when the current jam was first seen, how
    /// many jammed polls in a row, and whether JamPersisted already fired for this run.
    /// </summary>
    private DateTime? _jamFirstObservedUtc;
    private int _consecutiveJamPolls;
    private bool _jamEscalated;

    public M500StatusPoller(
        WdapiSemaphore wdapi,
        IOptions<M500Options> options,
        IOptions<ScannerOptions> scannerOptions,
        TimeProvider clock,
        ILogger<M500StatusPoller> logger,
        IM500LifecycleStateProvider? lifecycleState = null,
        M500CardPresenceState? cardPresence = null)
        : this(new DefaultM500Native(), wdapi, options, scannerOptions, clock, logger, lifecycleState, cardPresence)
    {
    }

    /// <summary>
    /// Starts as Empty, which EmitTransitionIfNeeded treats as no previous reading, so the first
    /// real poll raises no StatusChanged.
    /// </summary>
    private M500StatusSnapshot _latest = M500StatusSnapshot.Empty;

    internal M500StatusPoller(
        IM500Native native,
        WdapiSemaphore wdapi,
        IOptions<M500Options> options,
        IOptions<ScannerOptions> scannerOptions,
        TimeProvider clock,
        ILogger<M500StatusPoller> logger,
        IM500LifecycleStateProvider? lifecycleState = null,
        M500CardPresenceState? cardPresence = null)
    {
        _native = native;
        _wdapi = wdapi;
        _options = options;
        _scannerOptions = scannerOptions;
        _clock = clock;
        _logger = logger;
        _lifecycleState = lifecycleState;
        _cardPresence = cardPresence;
    }

    /// <summary>
    /// Pairs with the volatile write in PollOnceAsync so readers on other threads get the most
    /// recently published snapshot.
    /// </summary>
    public M500StatusSnapshot Latest => Volatile.Read(ref _latest);

    /// <summary>The UTC timestamp the current jam was first observed, or <c>null</c> if no jam is active.</summary>
    public DateTime? JamFirstObservedUtc => _jamFirstObservedUtc;

    public event EventHandler<M500StatusChangedEventArgs>? StatusChanged;

    /// <summary>
    /// Raised once per continuous jam condition once the jam has been observed for
    /// <see cref="M500Options.JamEscalationPollCount"/> consecutive polls — the trigger for an SDK reset recovery attempt.
    /// </summary>
    public event EventHandler<M500JamPersistedEventArgs>? JamPersisted;

    /// <summary>
    /// Returns at once, polling nothing, if either enable flag is off. Otherwise it polls, then
    /// delays, until stopped; a non-cancellation exception from a poll is logged and the loop
    /// carries on, while cancellation in the poll or the delay ends it.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_scannerOptions.Value.EnableM500)
        {
            _logger.LogInformation("M500StatusPoller idle -- ScannerOptions.EnableM500 is false.");
            return;
        }

        if (!_options.Value.StatusPollingEnabled)
        {
            _logger.LogInformation("M500StatusPoller idle -- M500Options.StatusPollingEnabled is false.");
            return;
        }

        // Clamped to at least 100 ms: a configured 50 becomes 100, a configured 250 stays 250.
        int intervalMs = Math.Max(MinPollIntervalMs, _options.Value.StatusPollIntervalMs);
        _logger.LogInformation("M500StatusPoller starting. Interval={IntervalMs}ms", intervalMs);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await PollOnceAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "M500 status poll threw.");
            }

            try
            {
                await Task.Delay(intervalMs, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        _logger.LogInformation("M500StatusPoller stopped.");
    }

    internal async Task PollOnceAsync(CancellationToken ct)
    {
        // Never poll (and never touch the native SDK) unless the lifecycle is Ready.
        if (_lifecycleState is not null && _lifecycleState.State != M500SdkResult.Ready)
        {
            _logger.LogTrace(
                "M500 status poll skipped -- SDK lifecycle not Ready (state={State}).",
                _lifecycleState.State);
            return;
        }

        // A busy semaphore skips the whole cycle and leaves the snapshot and jam counters
        // untouched, so consecutive counts cover completed polls only.
        if (!await _wdapi.WaitAsync(SemaphoreWaitMs, ct).ConfigureAwait(false))
        {
            _logger.LogTrace("M500 status poll skipped -- WDAPI semaphore busy.");
            return;
        }

        ushort wRunState;
        ushort wScanState;
        ushort wSensors;
        try
        {
            _native.UpdateStatus(out wRunState, out wScanState, out wSensors);
        }
        finally
        {
            // Released right after the native read, so interpretation and event handlers run
            // without holding the semaphore.
            _wdapi.Release();
        }

        var now = _clock.GetUtcNow().UtcDateTime;
        var snapshot = M500StatusInterpreter.Interpret(wRunState, wScanState, wSensors, now);

        // Feed the card-presence latch before the jam/transition logic.
        _cardPresence?.Update(snapshot.CardPresent);

        // Jam persistence tracking: a jam is a state, not an instantaneous reading.
        if (snapshot.CardJammed)
        {
            // Keeps the time of the first jammed poll across a run of jammed polls.
            _jamFirstObservedUtc ??= now;
        }
        else
        {
            _jamFirstObservedUtc = null;
        }

        // Escalate only after a fixed number of consecutive jammed polls,
        // and re-arm the escalation only once the jam state clears.
        int escalationThreshold = Math.Max(1, _options.Value.JamEscalationPollCount);
        bool raiseJamPersisted = false;
        // The threshold is at least 1, so a configured 0 or negative value escalates on the first
        // jammed poll. With threshold 3, jammed polls one and two raise nothing, the third raises
        // JamPersisted, and further jammed polls raise nothing; one clear poll resets the count
        // and re-arms it.
        if (snapshot.CardJammed)
        {
            _consecutiveJamPolls++;
            if (!_jamEscalated && _consecutiveJamPolls >= escalationThreshold)
            {
                _jamEscalated = true;
                raiseJamPersisted = true;
            }
        }
        else
        {
            _consecutiveJamPolls = 0;
            _jamEscalated = false;
        }

        // Read before the new snapshot is published, so the transition check compares the old
        // reading with the new one.
        var previous = Volatile.Read(ref _latest);
        Volatile.Write(ref _latest, snapshot);

        // Within one poll, StatusChanged is raised before JamPersisted.
        EmitTransitionIfNeeded(previous, snapshot);

        if (raiseJamPersisted)
        {
            EmitJamPersisted(snapshot, escalationThreshold);
        }
    }

    /// <summary>
    /// Logs the threshold as the poll count; the two are equal because the event fires exactly when
    /// the consecutive count reaches the threshold. A subscriber exception is logged and swallowed,
    /// which keeps polling alive but skips any later subscribers in the invocation list.
    /// </summary>
    private void EmitJamPersisted(M500StatusSnapshot snapshot, int threshold)
    {
        _logger.LogWarning(
            "M500 jam persisted for {Polls} consecutive polls; raising JamPersisted for SDK reset",
            threshold);

        try
        {
            JamPersisted?.Invoke(this, new M500JamPersistedEventArgs(snapshot, threshold));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "M500 JamPersisted subscriber threw.");
        }
    }

    /// <summary>
    /// Change detection uses the snapshot type's inequality operator; the Empty check suppresses an
    /// event for the very first reading.
    /// </summary>
    private void EmitTransitionIfNeeded(M500StatusSnapshot previous, M500StatusSnapshot snapshot)
    {
        if (previous != snapshot && previous != M500StatusSnapshot.Empty)
        {
            _logger.LogInformation(
                "M500 status transition: cover={CoverOpen} card={CardPresent} jam={CardJammed} eject={Eject}",
                snapshot.CoverOpen,
                snapshot.CardPresent,
                snapshot.CardJammed,
                snapshot.EjectButtonPressed);

            try
            {
                StatusChanged?.Invoke(this, new M500StatusChangedEventArgs(previous, snapshot));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "M500 StatusChanged subscriber threw.");
            }
        }
    }
}

public sealed class M500StatusChangedEventArgs : EventArgs
{
    public M500StatusChangedEventArgs(M500StatusSnapshot previous, M500StatusSnapshot current)
    {
        Previous = previous;
        Current = current;
    }

    public M500StatusSnapshot Previous { get; }
    public M500StatusSnapshot Current { get; }
}

/// <summary>
/// ConsecutivePollThreshold equals the number of consecutive jammed polls at the moment the event
/// fired.
/// </summary>
public sealed class M500JamPersistedEventArgs : EventArgs
{
    public M500JamPersistedEventArgs(M500StatusSnapshot snapshot, int consecutivePollThreshold)
    {
        Snapshot = snapshot;
        ConsecutivePollThreshold = consecutivePollThreshold;
    }

    public M500StatusSnapshot Snapshot { get; }
    public int ConsecutivePollThreshold { get; }
}
