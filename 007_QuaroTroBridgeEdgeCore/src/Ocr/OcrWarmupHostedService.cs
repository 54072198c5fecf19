using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Ocr;

/// <summary>
/// Hosted service that pre-initializes OCR engines at startup so the *first* scan never
/// pays cold-init cost. Without this, both engines lazy-init on their first invocation.
///
/// Runs detached on a background task after the host has started — never blocks the host
/// from serving requests. If warm-up fails (e.g. model artifact missing), the first scan
/// will see the same cold-init cost as before, but a warning is logged.
/// </summary>
public sealed class OcrWarmupHostedService : IHostedService
{
    private readonly TesseractOcrService _ocr;
    private readonly ILogger<OcrWarmupHostedService> _logger;
    private readonly RapidOcrService? _rapidOcr;
    private readonly RapidOcrOptions? _rapidOcrOptions;
    private CancellationTokenSource? _cts;
    private Task? _warmupTask;

    public OcrWarmupHostedService(
        TesseractOcrService ocr,
        ILogger<OcrWarmupHostedService> logger,
        RapidOcrService? rapidOcr = null,
        RapidOcrOptions? rapidOcrOptions = null)
    {
        _ocr = ocr;
        _logger = logger;
        _rapidOcr = rapidOcr;
        _rapidOcrOptions = rapidOcrOptions;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The linked source lets StopAsync cancel the warm-up even after the host's start token
        // has gone out of scope.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The task is kept but not awaited, so StartAsync returns at once and the host is never
        // held up by model loading.
        _warmupTask = WarmUpAsync(_cts.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_cts is null) return;
        _cts.Cancel();
        if (_warmupTask is not null)
        {
            // Awaiting here keeps the token source alive until the warm-up has seen the
            // cancellation; disposing it first could fault a running delay.
            try { await _warmupTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { /* expected */ }
        }
        _cts.Dispose();
        _cts = null;
    }

    /// <summary>
    /// RapidOCR is warmed only when it is both registered and enabled; missing options count as
    /// disabled.
    /// </summary>
    private bool ShouldWarmRapidOcr => _rapidOcr is not null && (_rapidOcrOptions?.Enabled ?? false);

    private async Task WarmUpAsync(CancellationToken ct)
    {
        try
        {
            // Small delay so HTTP/admin endpoints are bound and responsive before warm-up
            // competes for CPU. Warm-up is best-effort and does not gate readiness.
            await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);

            await _ocr.WarmUpAsync(ct).ConfigureAwait(false);

            if (ShouldWarmRapidOcr)
            {
                // Tesseract warms first and alone, so a Tesseract failure skips the RapidOCR
                // warm-up as well.
                await _rapidOcr!.WarmUpAsync(ct).ConfigureAwait(false);
            }

            _logger.LogInformation("OCR warm-up completed");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than logged as a failure, so a normal shutdown
            // produces no warning.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "OCR warm-up failed; first scan will cold-init the OCR engines");
        }
    }
}
