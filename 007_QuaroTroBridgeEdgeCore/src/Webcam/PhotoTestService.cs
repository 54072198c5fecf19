/*
 * Tests a webcam by pulling frames from the main slot of an IWebcamService, polling until one
 * arrives or a timeout passes, and wraps each attempt in a PhotoTestResult. Bulk runs repeat the
 * single test with a pause between attempts.
 */
using System.Drawing;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Webcam;

/// <summary>
/// Frame is set only on success, and the receiver then owns and must dispose it.
/// </summary>
public sealed record PhotoTestResult(bool Success, Bitmap? Frame, string Message);

public sealed class PhotoTestService
{
    private readonly IWebcamService _webcam;
    private readonly ILogger<PhotoTestService> _logger;
    public PhotoTestService(IWebcamService webcam, ILogger<PhotoTestService> logger)
    {
        _webcam = webcam;
        _logger = logger;
    }

    public async Task<PhotoTestResult> RunSingleTestAsync(CancellationToken ct)
    {
        if (!_webcam.IsAvailable)
        {
            return new PhotoTestResult(false, null, "Webcam not available");
        }

        var frame = await WaitForFrameAsync(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
        if (frame is null)
        {
            return new PhotoTestResult(false, null, "No frame captured");
        }

        var resolution = $"{frame.Width}x{frame.Height}";
        _logger.LogInformation("Photo test captured: {Resolution}", resolution);
        return new PhotoTestResult(true, frame, $"OK ({resolution})");
    }

    public async Task<IReadOnlyList<PhotoTestResult>> RunBulkTestAsync(int frameCount, int intervalMs, CancellationToken ct)
    {
        var results = new List<PhotoTestResult>();

        // Stops early once cancellation is requested, though a cancel during the pause throws from
        // Task.Delay instead. No pause follows the last attempt: 3 frames at 500 ms give two
        // pauses. A count of zero or less returns an empty list.
        for (var i = 0; i < frameCount && !ct.IsCancellationRequested; i++)
        {
            var result = await RunSingleTestAsync(ct).ConfigureAwait(false);
            results.Add(result);

            if (i < frameCount - 1)
            {
                await Task.Delay(intervalMs, ct).ConfigureAwait(false);
            }
        }

        _logger.LogInformation("Bulk photo test: {Count} frames captured", results.Count);
        return results.AsReadOnly();
    }

    private async Task<Bitmap?> WaitForFrameAsync(TimeSpan timeout, CancellationToken ct)
    {
        // A frame already waiting is returned at once; otherwise the slot is polled every 100 ms,
        // about 50 times for the 5 s single-test timeout. With PersistentWebcamService each grab
        // empties the slot, so the next test waits for a newer frame.
        var frame = _webcam.GrabLatestFrame();
        if (frame is not null)
        {
            return frame;
        }

        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            await Task.Delay(100, ct).ConfigureAwait(false);

            frame = _webcam.GrabLatestFrame();
            if (frame is not null)
            {
                return frame;
            }
        }

        return null;
    }
}
