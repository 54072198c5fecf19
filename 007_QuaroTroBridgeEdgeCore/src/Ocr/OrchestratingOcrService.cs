/*
 * Runs every registered OCR engine adapter in parallel over the same candidates, labels and
 * budgets, then calibrates each raw result's confidence and returns all of them as one flat array.
 * Output follows engine order set at construction, not finish order. A faulting engine contributes
 * no results, while cancellation of the caller's token propagates. With no candidates or no
 * engines it returns an empty array without starting any task.
 */
using System.Diagnostics;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Ocr;

/// <summary>
/// Pipeline-facing OCR facade that runs all registered engine adapters and returns
/// confidence-calibrated <see cref="TaggedOcrResult"/>s. Selection and stitching do not
/// happen in this type.
/// </summary>
public sealed class OrchestratingOcrService : IOcrService
{
    private readonly IOcrEngineAdapter[] _engines;
    private readonly ILogger<OrchestratingOcrService> _logger;
    private readonly OcrConfidenceCalibrationOptions _calibration;

    public OrchestratingOcrService(
        IEnumerable<IOcrEngineAdapter> engines,
        ILogger<OrchestratingOcrService> logger,
        IOptions<OcrConfidenceCalibrationOptions>? calibration = null)
    {
        // Sorting by engine fixes the output order regardless of registration order.
        _engines = engines.OrderBy(e => e.Engine).ToArray();
        _logger = logger;
        _calibration = calibration?.Value ?? new OcrConfidenceCalibrationOptions();
    }

    /// <summary>Registered engines, ordered by <see cref="OcrEngine"/>.</summary>
    internal IReadOnlyList<IOcrEngineAdapter> Engines => _engines;

    /// <inheritdoc />
    public async Task<TaggedOcrResult[]> RunOcrAsync(
        byte[][] candidates, string[] labels, OcrCandidateBudget[] budgets, CancellationToken ct)
    {
        if (candidates.Length == 0 || _engines.Length == 0)
            return [];

        var sw = Stopwatch.StartNew();

        // Engines run in parallel.
        var tasks = new Task<TaggedOcrResult[]>[_engines.Length];
        for (var i = 0; i < _engines.Length; i++)
        {
            var engine = _engines[i];
            // Copying the element into a local keeps each lambda from capturing the changing loop
            // index i.
            tasks[i] = Task.Run(() => RunEngineSafelyAsync(engine, candidates, labels, budgets, ct), ct);
        }

        // Task.WhenAll returns results in task order, so allResults[i] belongs to _engines[i] in
        // the loop below.
        var allResults = await Task.WhenAll(tasks);

        var calibrated = new List<TaggedOcrResult>();
        for (var i = 0; i < _engines.Length; i++)
            foreach (var result in allResults[i])
                calibrated.Add(OcrConfidenceCalibrator.Calibrate(result, _calibration));

        sw.Stop();
        _logger.LogDebug(
            "OCR orchestrator ran {EngineCount} engine(s) in {Ms}ms, produced {Count} tagged result(s)",
            _engines.Length, sw.ElapsedMilliseconds, calibrated.Count);

        return calibrated.ToArray();
    }

    // Cancellation still propagates — only a genuine engine fault degrades to empty.
    private async Task<TaggedOcrResult[]> RunEngineSafelyAsync(
        IOcrEngineAdapter engine, byte[][] candidates, string[] labels, OcrCandidateBudget[] budgets, CancellationToken ct)
    {
        try
        {
            return await engine.RunAsync(candidates, labels, budgets, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrown only when the caller's token is cancelled; an OperationCanceledException
            // from an engine's own timeout falls through to the next catch and yields empty
            // results.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex, "OCR engine {Engine} threw — returning empty results from this engine", engine.Engine);
            return [];
        }
    }
}
