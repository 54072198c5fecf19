/*
 * Runs a one-off face-model warm-up in the background and waits for it when the host stops.
 * StartAsync creates a token source linked to the host's start token and launches WarmUpAsync
 * without awaiting it. StopAsync cancels that source, awaits the task and then disposes the
 * source. The warm-up waits two seconds, then gets the detector's model status on the thread pool
 * and logs at information or error level depending on the mode.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// Initialises <see cref="DnnFaceDetector"/> in the background shortly after
/// the host starts, so the first scan does not pay for loading the model.
///
/// Failure is non-fatal: it is logged and the first scan cold-initialises
/// the detector.
/// </summary>
public sealed class FaceModelWarmupHostedService : IHostedService
{
    private readonly DnnFaceDetector _detector;
    private readonly ILogger<FaceModelWarmupHostedService> _logger;
    private CancellationTokenSource? _cts;
    private Task? _warmupTask;

    public FaceModelWarmupHostedService(
        DnnFaceDetector detector,
        ILogger<FaceModelWarmupHostedService> logger)
    {
        _detector = detector;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Not awaited, so host startup is not held up by the delay or by the detector.
        _warmupTask = WarmUpAsync(_cts.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Returns early if StartAsync never ran or StopAsync already ran, because either leaves
        // _cts null.
        if (_cts is null) return;
        _cts.Cancel();
        if (_warmupTask is not null)
        {
            // Only cancellation can surface here, because WarmUpAsync catches every other
            // exception itself.
            try { await _warmupTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        // The source is disposed only after the task has finished, so the warm-up never sees a
        // disposed source.
        _cts.Dispose();
        _cts = null;
    }

    private async Task WarmUpAsync(CancellationToken ct)
    {
        try
        {
            // If the host stops during this delay, cancellation is thrown here and the detector is
            // never touched.
            await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);

            // The token only stops the work if it is cancelled before the work starts; once
            // GetModelStatus is running, it runs to completion.
            var status = await Task.Run(_detector.GetModelStatus, ct).ConfigureAwait(false);
            switch (status.Mode)
            {
                // Both of these modes count as a successful warm-up.
                case FaceDetectionModelMode.Dnn:
                case FaceDetectionModelMode.YuNetOnly:
                    _logger.LogInformation(
                        "Face model warm-up completed: mode={Mode} weights={Weights} haar={Haar}",
                        status.Mode,
                        status.DnnModelFile,
                        status.HaarCascadeFile ?? "unavailable");
                    break;

                case FaceDetectionModelMode.Haar:
                    _logger.LogError(
                        "Face model warm-up: DNN SSD unavailable, running HAAR-ONLY ({Haar}). " +
                        "Profile photos will be unreliable (missed faces, ghost crops, no 180-degree orientation correction). " +
                        "This install is missing models/face - reinstall the bridge",
                        status.HaarCascadeFile);
                    break;

                // Any other mode is reported as no model loaded.
                default:
                    _logger.LogError(
                        "Face model warm-up: NO face-detection model loaded. " +
                        "Face crops and the orientation probe are inoperable. " +
                        "This install is missing models/face - reinstall the bridge");
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that a shutdown is not logged as a failure, and StopAsync swallows it.
            throw;
        }
        catch (Exception ex)
        {
            // The task still completes normally, so StopAsync sees no fault.
            _logger.LogWarning(ex,
                "Face model warm-up failed; first scan will cold-init the detector");
        }
    }
}
