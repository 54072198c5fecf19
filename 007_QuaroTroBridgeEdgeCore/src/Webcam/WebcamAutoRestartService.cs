using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Webcam;

/// <summary>
/// Watchdog that calls <see cref="IWebcamService.ResetAsync"/> when no frames
/// have been captured for <see cref="WebcamOptions.StaleFrameRestartSeconds"/>.
/// </summary>
public sealed class WebcamAutoRestartService : BackgroundService
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(5);

    private readonly IWebcamService _webcam;
    private readonly WebcamOptions _options;
    private readonly ILogger<WebcamAutoRestartService> _logger;

    /// <summary>
    /// Last UTC time a reset was triggered. Successive resets must be
    /// at least <c>StaleFrameRestartSeconds</c> apart so we don't flap.
    /// </summary>
    private DateTime _lastResetAtUtc;

    /// <summary>Test seam — replace to deterministically freeze time.</summary>
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    public WebcamAutoRestartService(
        IWebcamService webcam,
        IOptions<WebcamOptions> options,
        ILogger<WebcamAutoRestartService> logger)
    {
        _webcam = webcam;
        _options = options.Value;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With capture disabled or the stub service, frames never arrive, so the watchdog returns
        // at once and never resets anything.
        if (!_options.Enabled || _webcam is StubWebcamService)
        {
            _logger.LogInformation("WebcamAutoRestartService idle (webcam disabled or stubbed)");
            return;
        }

        _logger.LogInformation(
            "WebcamAutoRestartService started: staleThreshold={StaleSeconds}s",
            _options.StaleFrameRestartSeconds);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes before the first tick, so no check runs during the first 5
                // seconds after start.
                await Task.Delay(TickInterval, stoppingToken).ConfigureAwait(false);
                await TickOnceAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // One failed tick is logged and the loop goes on; only cancellation ends it.
                _logger.LogWarning(ex, "WebcamAutoRestartService tick threw");
            }
        }
    }

    /// <summary>
    /// One watchdog tick. Internal so tests can drive a single step without
    /// running the full polling loop.
    /// </summary>
    internal async Task TickOnceAsync(CancellationToken ct)
    {
        var lastFrame = _webcam.LastFrameUtc;
        // A default LastFrameUtc means no frame has arrived yet, so a camera that never started is
        // left alone by this watchdog.
        if (lastFrame == default)
        {
            return; // nothing captured yet — startup grace
        }

        // The floor of 5 seconds matches the tick interval; with StaleFrameRestartSeconds of 2 the
        // threshold is still 5s, so a frame 4s old is never treated as stale.
        var threshold = TimeSpan.FromSeconds(Math.Max(5, _options.StaleFrameRestartSeconds));
        var now = UtcNow();
        var staleness = now - lastFrame;
        if (staleness < threshold)
        {
            return;
        }

        // The same threshold also spaces out resets: with a 30s threshold and a reset at 12:00:00,
        // no second reset happens before 12:00:30 even if frames stay stale.
        if (_lastResetAtUtc != default && now - _lastResetAtUtc < threshold)
        {
            return; // already reset recently — wait before trying again
        }

        _logger.LogWarning(
            "Webcam stream stale ({AgeSeconds:F0}s >= {ThresholdSeconds:F0}s) — triggering auto-reset",
            staleness.TotalSeconds, threshold.TotalSeconds);

        // The reset time is recorded before the reset runs, so a reset that throws or fails still
        // counts toward the spacing and the next tick does not retry at once.
        _lastResetAtUtc = now;

        try
        {
            var resetResult = await _webcam.ResetAsync(null, ct).ConfigureAwait(false);
            _logger.LogInformation(
                "Webcam auto-reset completed: tier={Tier} success={Success} message={Message}",
                resetResult.Tier, resetResult.Success, resetResult.Message);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the loop in ExecuteAsync sees it and stops; any other
            // failure is only logged and the watchdog keeps running.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Webcam auto-reset threw");
        }
    }
}
