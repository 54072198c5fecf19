// Layout-sample learner: extracts a layout signature from the front image of an automatically
// accepted document and appends it to the local store in the background.

using System;
using System.Threading.Tasks;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scoring.Templates;

/// <summary>
/// Learn returns at once. Decoding, extraction and the store write run on a thread-pool task, so
/// image work never holds up the caller.
/// </summary>
public sealed class LayoutSampleLearner : ILayoutSampleLearner
{
    private readonly ITemplateSampleExtractor _extractor;
    private readonly ILayoutSampleStore _store;
    private readonly ILogger<LayoutSampleLearner> _logger;

    public LayoutSampleLearner(
        ITemplateSampleExtractor extractor,
        ILayoutSampleStore store,
        ILogger<LayoutSampleLearner> logger)
    {
        _extractor = extractor;
        _store = store;
        _logger = logger;
    }

    public void Learn(ScanSession session)
    {
        // Only Allow verdicts are learned. A missing decision yields null, which never equals
        // Allow.
        if (session.Decision?.Verdict != DecisionVerdict.Allow) return;
        var jurisdiction = session.Jurisdiction?.Code;
        if (string.IsNullOrWhiteSpace(jurisdiction)) return;

        var captured = session.Captured;
        // Binds a non-empty front image to jpeg. A null or zero-length image ends the call before
        // any task starts.
        if (captured?.VisFrontImage is not { Length: > 0 } jpeg) return;

        // The task is not awaited, so every failure is caught inside it and logged as a warning
        // rather than left unobserved.
        Task.Run(() =>
        {
            try
            {
                var sample = _extractor.Extract(jpeg, jurisdiction);
                // The shown extractor returns null for images under 200x120, bytes it cannot
                // decode, or a blank jurisdiction.
                if (sample is null)
                {
                    _logger.LogDebug("Layout sample skipped for {Jurisdiction}: extractor returned null", jurisdiction);
                    return;
                }

                _store.Append(sample);
                _logger.LogDebug(
                    "Layout sample captured: {Jurisdiction}_{Orientation}",
                    sample.Jurisdiction, sample.Orientation);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Layout-sample learner threw for {Jurisdiction}", jurisdiction);
            }
        });
    }
}
