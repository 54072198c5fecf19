using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scanning;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Surfaces M500 hardware faults through the standard .NET health subsystem
/// so ops tooling sees the same signal local <c>/state</c> clients
/// do. Reads the snapshot non-blocking — never calls <c>ic_status</c> here.
/// </summary>
/// <remarks>
/// <para>
/// Jam policy: a "card jammed" report is usually transient (card removal
/// race), so we report Degraded on the first observation. The firmware can
/// wedge in that state for legitimate reasons though (cover open), so the
/// transition to Unhealthy fires as soon as the observation has persisted
/// for <see cref="JamUnhealthyThresholdSeconds"/>.
/// </para>
/// <para>
/// Staleness policy: <see cref="StalePollThresholdSeconds"/> matches the
/// snapshot's stale-threshold so the check flips to Degraded at the same
/// cadence the snapshot's own <see cref="M500StatusSnapshot.IsStale"/>
/// flips. Operators should not see two different stale clocks.
/// </para>
/// </remarks>
public sealed class M500StatusHealthCheck : IHealthCheck
{
    /// <summary>Seconds of contiguous jam observation before Unhealthy.</summary>
    public const int JamUnhealthyThresholdSeconds = 5;

    /// <summary>If no poll has completed in this many seconds, we're Degraded.</summary>
    public const int StalePollThresholdSeconds = 15;

    private readonly M500StatusPoller _poller;
    private readonly IOptions<ScannerOptions> _scannerOptions;
    private readonly IOptions<M500Options> _m500Options;
    private readonly TimeProvider _clock;

    /// <summary>Constructs the check.</summary>
    public M500StatusHealthCheck(
        M500StatusPoller poller,
        IOptions<ScannerOptions> scannerOptions,
        IOptions<M500Options> m500Options,
        TimeProvider clock)
    {
        _poller = poller;
        _scannerOptions = scannerOptions;
        _m500Options = m500Options;
        _clock = clock;
    }

    /// <inheritdoc />
    public string Name => "M500Status";

    /// <inheritdoc />
    public HealthCheckResult Check()
    {
        // Disabled scanner or disabled polling both read Healthy, since no snapshot is expected.
        if (!_scannerOptions.Value.EnableM500)
        {
            return HealthCheckResult.Healthy("M500 disabled");
        }

        if (!_m500Options.Value.StatusPollingEnabled)
        {
            return HealthCheckResult.Healthy("M500 polling disabled");
        }

        M500StatusSnapshot snapshot = _poller.Latest;
        DateTime nowUtc = _clock.GetUtcNow().UtcDateTime;
        var data = new Dictionary<string, object>
        {
            ["coverOpen"] = snapshot.CoverOpen,
            ["cardJammed"] = snapshot.CardJammed,
            ["cardPresent"] = snapshot.CardPresent,
        };

        // Comparison is against the sentinel the poller holds before its first poll, so an
        // unpolled device is Degraded, not stale by age.
        if (snapshot == M500StatusSnapshot.Empty)
        {
            return HealthCheckResult.Degraded("M500 status not yet polled", data);
        }

        // Jam-with-age takes priority — a sustained jam is more interesting
        // than a transient cover-open or stale poll. Uninitialized jam is
        // not contiguous, so it cannot fire the Unhealthy policy.
        if (snapshot.CardJammed && _poller.JamFirstObservedUtc is { } jamFirst)
        {
            double jamSeconds = (nowUtc - jamFirst).TotalSeconds;
            // Inclusive: a jam first seen exactly 5 s ago already reports Unhealthy.
            if (jamSeconds >= JamUnhealthyThresholdSeconds)
            {
                return HealthCheckResult.Unhealthy(
                    "M500 card jam -- intervention required",
                    data);
            }
        }

        // Cover-open outranks a transient jam, so with both set the message names the cover.
        if (snapshot.CoverOpen)
        {
            return HealthCheckResult.Degraded("M500 cover open", data);
        }

        if (snapshot.CardJammed)
        {
            return HealthCheckResult.Degraded("M500 card jam (transient)", data);
        }

        // Stale check applies *only* when the snapshot is otherwise good.
        // Cover-open or jam supersedes staleness in the operator's mental
        // model.
        double pollAge = (nowUtc - snapshot.CapturedAtUtc).TotalSeconds;
        // Strictly greater: a capture 15 s old is fresh, 16 s old is Degraded.
        if (pollAge > StalePollThresholdSeconds)
        {
            return HealthCheckResult.Degraded(
                $"M500 status stale ({pollAge:F0}s old)",
                data);
        }

        return HealthCheckResult.Healthy("M500 ready");
    }
}
