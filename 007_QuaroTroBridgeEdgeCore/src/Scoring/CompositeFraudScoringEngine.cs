using System.Diagnostics;
using System.Text;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Jurisdiction;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Ocr.Telemetry;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Scoring.Tamper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

/// <summary>
/// Composite fraud scoring engine that evaluates multiple fraud checks and computes
/// a weighted aggregate score. Skips scoring for handheld-only (wand) scans.
/// Individual checks that fail are skipped without blocking the overall pipeline.
/// </summary>
public sealed class CompositeFraudScoringEngine : IFraudScoringEngine
{
    private readonly IReadOnlyList<IFraudCheck> _checks;
    private readonly ILogger<CompositeFraudScoringEngine> _logger;
    private readonly FraudOrchestrationOptions _options;
    private readonly IAdaptiveScorer? _adaptiveScorer;
    private readonly IOcrQualitySink? _ocrQuality;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Creates the engine. <paramref name="options"/>, <paramref name="adaptiveScorer"/>,
    /// <paramref name="ocrQuality"/>, and <paramref name="clock"/> are optional so existing
    /// constructions (and tests) keep working without wiring them.
    /// </summary>
    public CompositeFraudScoringEngine(
        IEnumerable<IFraudCheck> checks,
        ILogger<CompositeFraudScoringEngine> logger,
        IOptions<FraudOrchestrationOptions>? options = null,
        IAdaptiveScorer? adaptiveScorer = null,
        IOcrQualitySink? ocrQuality = null,
        TimeProvider? clock = null)
    {
        // Checks are sorted by name (ordinal) so the breakdown order and the order of float
        // additions stay the same whatever order dependency injection supplies them in.
        _checks = checks.OrderBy(c => c.Name, StringComparer.Ordinal).ToList();
        _logger = logger;
        _options = options?.Value ?? new FraudOrchestrationOptions();
        _adaptiveScorer = adaptiveScorer;
        _ocrQuality = ocrQuality;
        _clock = clock ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public async Task<FraudScoringResult> ScoreAsync(
        CapturedSession captured,
        ExtractedBarcodeData? barcodeData,
        TaggedOcrResult? bestOcr,
        JurisdictionResult? jurisdiction,
        CancellationToken ct,
        IReadOnlyList<TaggedOcrResult>? allOcrResults = null)
    {
        // Handheld-only scans (wand scanners) cannot be tamper-analyzed — skip entirely
        if (captured.IsHandheldOnly)
        {
            // Handheld scans return a score of 0 with no tamper result and no breakdown, and no
            // OCR-quality sample is recorded for them.
            return new FraudScoringResult(
                0f,
                jurisdiction,
                null,
                null,
                false,
                false);
        }

        // Capture tamper analysis results from the tamper channel
        TamperAnalysisResult? capturedTamper = null;

        // Capture field comparison so it can be written to OCR-quality telemetry
        // (FieldRecovery).
        FieldComparisonResult? capturedFieldComparison = null;

        // Concatenate text from ALL OCR engines and channels for maximum field coverage.
        // By merging all engine outputs, checks can match barcode fields against any
        // engine's successful read.
        string? allText = ConcatenateAllOcrText(allOcrResults, bestOcr);

        // Per-word geometry across every OCR result, rebased into the canonical frame
        // when every source frame is known.
        MergedOcrWords mergedWords = ConcatenateAllOcrWords(allOcrResults, bestOcr);

        // Single decision point for which PDF417 sub-fields are OCR-derivable for this
        // scan; computed once and shared by all checks through the context.
        string? textForProjection = allText ?? (bestOcr is { HasText: true } ? bestOcr.Text : null);
        // The projection is built once here and shared through the context. A null projection
        // later counts as readable when the hard-fail floor is chosen.
        var ocrFields = OcrFieldsProjection.From(textForProjection, barcodeData);

        var context = new FraudCheckContext(
            Captured: captured,
            BarcodeData: barcodeData,
            BestOcr: bestOcr,
            Jurisdiction: jurisdiction)
        {
            TamperAnalysisCapture = result => capturedTamper = result,
            FieldComparisonCapture = result => capturedFieldComparison = result,
            OcrFields = ocrFields,
            AllOcrText = allText,
            AllOcrWords = mergedWords.Words,
            AllOcrWordsFrame = mergedWords.Frame
        };

        int budgetMs = _options.BudgetMs;
        int graceMs = Math.Max(0, _options.OcrGraceMs);
        // A budget of zero or less turns off the time limit, and the grace period is then ignored.
        // For example, BudgetMs 800 and OcrGraceMs 200 give 1000 ms, and a negative grace counts
        // as 0.
        int totalMs = budgetMs > 0 ? budgetMs + graceMs : 0;
        using CancellationTokenSource budgetCts = totalMs > 0
            ? CancellationTokenSource.CreateLinkedTokenSource(ct)
            : CancellationTokenSource.CreateLinkedTokenSource(ct);

        Task<CheckRunResult>[] runners;
        if (totalMs > 0)
        {
            // Without a budget, the linked token is cancelled only when the caller's token is.
            budgetCts.CancelAfter(totalMs);
        }

        // Run all checks in parallel — each is independent CPU/IO work over
        // the same immutable context. Registered order is the deterministic
        // merge order below regardless of completion order.
        runners = new Task<CheckRunResult>[_checks.Count];
        for (int i = 0; i < _checks.Count; i++)
        {
            IFraudCheck check = _checks[i];
            // Every check starts before anything is awaited, and all of them share one token, so
            // when the budget expires the unfinished checks are cancelled together.
            runners[i] = RunCheckAsync(check, context, budgetCts.Token);
        }

        try
        {
            // If the wait times out, WaitAsync throws TimeoutException while some runners may
            // still be running. Those runners are seen as not completed in the loop below.
            if (totalMs > 0)
            {
                // Every check is handed the budget token and gets the grace
                // window to unwind.
                await Task.WhenAll(runners)
                          .WaitAsync(TimeSpan.FromMilliseconds(totalMs), ct)
                          .ConfigureAwait(false);
            }
            else
            {
                await Task.WhenAll(runners).ConfigureAwait(false);
            }
        }
        catch (TimeoutException)
        {
            _logger.LogWarning(
                "Fraud scoring budget ({Budget}ms) exceeded; scoring with completed checks only.",
                totalMs);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Outer cancellation is graceful cancel-propagation.
            // Propagate so the orchestrator maps a cancel request back to a
            // cancelled outcome rather than scoring with partial checks.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Budget+grace expiry cancelled the stragglers (budgetCts fired,
            // outer ct did not). Continue scoring with the completed checks
            // and mark the rest TimedOut below.
            _logger.LogWarning(
                "Fraud scoring budget ({Budget}ms) cancelled in-flight checks.",
                totalMs);
        }

        // Collect results, skipping faulted or timed-out checks
        float weightedSum = 0f;
        float totalWeight = 0f;
        int appliedCount = 0;
        int skippedCount = 0;
        bool hasDemoCard = false;
        float maxSentinelScore = 0f;
        bool hasHardFail = false;
        // Checks in registration order, index-positional. Every slot is filled on
        // every path below (faulted / timed-out checks still report — they are
        // observably distinct from checks that simply had nothing to say).
        FraudCheckBreakdown[] breakdown = new FraudCheckBreakdown[_checks.Count];

        for (int i = 0; i < runners.Length; i++)
        {
            Task<CheckRunResult> runner = runners[i];
            IFraudCheck check = _checks[i];

            // An unfinished task reports 0 elapsed time, because its stopwatch result is not
            // available yet.
            if (!runner.IsCompleted)
            {
                // Budget elapsed before this check finished; it contributes nothing.
                skippedCount++;
                _logger.LogWarning("Fraud check {Name}: timed out past budget -- dropped.", check.Name);
                breakdown[i] = new FraudCheckBreakdown(
                    check.Name, 0f, 0f, false, 0, FraudCheckStatus.TimedOut, "exceeded scoring budget");
                continue;
            }

            // This branch covers the runner task itself ending faulted or cancelled. It is
            // separate from exceptions that RunCheckAsync catches and stores in CheckRunResult.
            if (runner.IsFaulted || runner.IsCanceled)
            {
                skippedCount++;
                _logger.LogWarning(
                    runner.Exception?.GetBaseException(),
                    "Fraud check {Name}: did not complete (faulted={Faulted}, cancelled={Cancelled}).",
                    check.Name, runner.IsFaulted, runner.IsCanceled);
                breakdown[i] = new FraudCheckBreakdown(
                    check.Name, 0f, 0f, false, 0,
                    runner.IsCanceled ? FraudCheckStatus.Cancelled : FraudCheckStatus.Faulted,
                    runner.Exception?.GetBaseException().GetType().Name);
                continue;
            }

            CheckRunResult run = runner.Result;

            // Run.Faulted is also true when the check was cancelled by the budget token. In that
            // case Exception is null, so the status is Faulted with no detail type.
            if (run.Faulted)
            {
                _logger.LogWarning(run.Exception, "Fraud check {Name} failed, skipping.", check.Name);
                breakdown[i] = new FraudCheckBreakdown(
                    check.Name, 0f, 0f, false, run.ElapsedMs, FraudCheckStatus.Faulted,
                    run.Exception?.GetType().Name);
                continue;
            }

            // Result is non-null here, because only the success path in RunCheckAsync creates a
            // CheckRunResult with Faulted false.
            FraudCheckResult result = run.Result!;

            if (result.IsApplicable)
            {
                // Apply per-jurisdiction adaptive weight multiplier (default 1.0 when no adaptive scorer)
                float effectiveWeight = result.Weight;
                // Multipliers are looked up by check name. A check with no entry keeps its own
                // weight. For example, weight 2 with multiplier 0.5 gives an effective weight of
                // 1.
                if (_adaptiveScorer is not null)
                {
                    IReadOnlyDictionary<string, float> multipliers =
                        _adaptiveScorer.GetWeightMultipliers(jurisdiction?.Code);
                    if (multipliers.TryGetValue(check.Name, out float multiplier))
                    {
                        effectiveWeight = result.Weight * multiplier;
                    }
                }

                // Example of the weighted average: scores 80 at weight 2 and 20 at weight 1 give
                // (160 + 20) / 3 = 60.
                weightedSum += result.Score * effectiveWeight;
                totalWeight += effectiveWeight;
                appliedCount++;

                if (result.IsDemoCardSentinel)
                {
                    hasDemoCard = true;
                    // With several demo-card sentinels, the highest sentinel score wins.
                    maxSentinelScore = Math.Max(maxSentinelScore, result.Score);
                }

                if (result.HasHardFail)
                {
                    hasHardFail = true;
                }

                _logger.LogDebug(
                    "Fraud check {Name}: score={Score:F1} weight={Weight:F2} applicable=true",
                    check.Name, result.Score, effectiveWeight);
                breakdown[i] = new FraudCheckBreakdown(
                    check.Name, result.Score, effectiveWeight, result.IsApplicable,
                    run.ElapsedMs, FraudCheckStatus.Completed, null, result.DetailJson);
            }
            else
            {
                // Checks that are not applicable still add to appliedCount but add nothing to the
                // weighted sum or the total weight.
                appliedCount++;
                _logger.LogDebug("Fraud check {Name}: not applicable for this scan", check.Name);
                breakdown[i] = new FraudCheckBreakdown(
                    check.Name, result.Score, result.Weight, result.IsApplicable,
                    run.ElapsedMs, FraudCheckStatus.Completed, null, result.DetailJson);
            }
        }

        // Weighted average of applicable checks
        float rawScore = totalWeight > 0 ? weightedSum / totalWeight : 0f;
        // If no applicable check carried weight (total weight 0), the score is 0. The result is
        // clamped to 0–100 because multipliers or check scores may fall outside that range.
        rawScore = Math.Clamp(rawScore, 0f, 100f);

        bool hardFailDegraded = false;
        // A demo card takes precedence over a hard fail. It replaces the average entirely with the
        // highest sentinel score.
        if (hasDemoCard)
        {
            // Demo card sentinel overrides the composite score
            rawScore = Math.Clamp(maxSentinelScore, 0f, 100f);
        }
        else if (hasHardFail)
        {
            // Hard-fail: a cross-channel contradiction lifts the score to a floor.
            // The degraded floor applies when OCR read fewer fields than the configured
            // threshold; otherwise the full floor is the release gate.
            OcrFieldsProjection? projOrNull = ocrFields;
            // A scan counts as readable when the projection is missing or found at least
            // LowOcrFieldThreshold fields. Readable scans get the full floor; others get the
            // degraded floor.
            bool readable = projOrNull is null
                            || projOrNull.FieldsFound >= _options.LowOcrFieldThreshold;
            float floor = readable
                ? _options.HardFailFullFloor   // full band
                : _options.HardFailDegradedFloor; // too few fields read -> degraded band
            float lifted = rawScore;
            // The floor only raises the score and never lowers it. For example, raw 40 with floor
            // 60 gives 60, while raw 75 stays 75.
            rawScore = Math.Max(rawScore, floor);
            rawScore = Math.Clamp(rawScore, 0f, 100f);
            // Degraded is set only when the degraded floor actually raised the score. Raw 40 with
            // a degraded floor of 60 gives true; raw 70 gives false.
            hardFailDegraded = !readable && rawScore > lifted;
        }

        _logger.LogDebug(
            "Composite fraud score: {Score:F1} from {Completed}/{Total} checks ({TimedOut} dropped) sentinel={Sentinel} hardFail={HardFail} degradedFloor={Degraded}",
            rawScore, appliedCount, _checks.Count, skippedCount, hasDemoCard, hasHardFail, hardFailDegraded);

        // Telemetry is recorded after all checks are settled. capturedFieldComparison stays null
        // if no check called the capture callback.
        RecordOcrQuality(
            captured,
            barcodeData,
            bestOcr,
            jurisdiction,
            allOcrResults,
            capturedFieldComparison);

        return new FraudScoringResult(rawScore, jurisdiction, capturedTamper, breakdown, hasDemoCard,
            hardFailDegraded);
    }
    // Files one OCR-quality sample per scan for the OCR telemetry pipeline.
    // Every engine's read is recorded, not just the one that won.
    private void RecordOcrQuality(
        CapturedSession captured,
        ExtractedBarcodeData? barcodeData,
        TaggedOcrResult? bestOcr,
        JurisdictionResult? jurisdiction,
        IReadOnlyList<TaggedOcrResult>? allOcrResults,
        FieldComparisonResult? fieldComparison)
    {
        // Without a sink, nothing is recorded and no work is done.
        if (_ocrQuality is null)
        {
            return;
        }

        // Any error while building or adding the sample is logged and never affects the scoring
        // result.
        try
        {
            // With no tagged results, the best result alone is recorded, or nothing if it is null
            // too.
            IReadOnlyList<TaggedOcrResult> engines =
                allOcrResults ?? (bestOcr is not null ? [bestOcr] : Array.Empty<TaggedOcrResult>());

            var engineQuality = new List<OcrEngineQuality>(engines.Count);
            foreach (TaggedOcrResult result in engines)
            {
                // Selected uses reference identity, so an equal but separate result object is not
                // marked as selected.
                engineQuality.Add(new OcrEngineQuality
                {
                    Engine = result.Engine.ToString(),
                    Channel = result.ChannelLabel,
                    Confidence = result.RawConfidence,
                    CharCount = result.Text?.Length ?? 0,
                    WordCount = result.Words?.Count ?? 0,
                    DurationMs = (long)result.Duration.TotalMilliseconds,
                    Selected = ReferenceEquals(result, bestOcr)
                });
            }

            var fieldRecovery = new Dictionary<string, string>(StringComparer.Ordinal);
            if (fieldComparison is not null)
            {
                foreach (FieldMatch match in fieldComparison.Fields)
                {
                    // If a field name appears more than once, the last verdict wins.
                    fieldRecovery[match.FieldName] = match.Verdict.ToString();
                }
            }

            // The jurisdiction comes from the resolved result first and falls back to the
            // barcode's code.
            var sample = new OcrQualitySample
            {
                Jurisdiction = jurisdiction?.Code ?? barcodeData?.JurisdictionCode,
                ScannerFamily = captured.ScannerFamily.ToString(),
                HadBarcode = barcodeData is not null,
                SelectedEngine = (bestOcr?.Engine ?? OcrEngine.None).ToString(),
                SelectedChannel = bestOcr?.ChannelLabel,
                Engines = engineQuality,
                FieldRecovery = fieldRecovery,
                MatchCount = fieldComparison?.MatchCount ?? 0,
                MismatchCount = fieldComparison?.MismatchCount ?? 0,
                FormatDiffCount = fieldComparison?.FormatDiffCount ?? 0,
                UnavailableCount = fieldComparison?.UnavailableCount ?? 0,
                RecordedAtUtc = _clock.GetUtcNow().UtcDateTime.ToString("O",
                    System.Globalization.CultureInfo.InvariantCulture)
            };

            _ocrQuality.Add(sample);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to record OCR quality sample");
        }
    }

    private static async Task<CheckRunResult> RunCheckAsync(
        IFraudCheck check, FraudCheckContext context, CancellationToken ct)
    {
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            // Task.Run keeps synchronous work inside EvaluateAsync from delaying the loop that
            // starts the other checks. A token that is already cancelled stops the check from
            // starting at all.
            FraudCheckResult result = await Task.Run(() => check.EvaluateAsync(context, ct), ct)
                                                .ConfigureAwait(false);
            sw.Stop();
            return new CheckRunResult(result, null, false, sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException)
        {
            sw.Stop();
            return new CheckRunResult(null, null, true, sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            sw.Stop();
            // Every exception is caught here, so one failing check never faults Task.WhenAll or
            // the other checks.
            return new CheckRunResult(null, ex, true, sw.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Concatenates text from all OCR engine/channel results. Ordering is deterministic
    /// (engine ordinal → channel ordinal) so scoring remains reproducible across runs.
    /// Appends bestOcr text when it is not among the tagged results and its text
    /// differs from every tagged result's text.
    /// </summary>
    internal static string? ConcatenateAllOcrText(
        IReadOnlyList<TaggedOcrResult>? allOcrResults,
        TaggedOcrResult? bestOcr)
    {
        // With no tagged results, this returns null even when bestOcr has text; the caller then
        // falls back to bestOcr.Text for the projection.
        if (allOcrResults is null || allOcrResults.Count == 0)
        {
            return null;
        }

        // Deterministic ordering: engine ordinal first, then channel ordinal within engine.
        // This keeps comparison checks reproducible regardless of scheduling order.
        var sortedResults = new (int EngineOrd, int ChannelOrd, string Text)[allOcrResults.Count];
        for (int i = 0; i < allOcrResults.Count; i++)
        {
            TaggedOcrResult r = allOcrResults[i];
            // The channel ordinal is the input position, so results from the same engine keep the
            // order they were supplied in.
            sortedResults[i] = ((int)r.Engine, i, r.Text ?? string.Empty);
        }
        Array.Sort(sortedResults, (a, b) =>
        {
            int engineCmp = a.EngineOrd.CompareTo(b.EngineOrd);
            return engineCmp != 0 ? engineCmp : a.ChannelOrd.CompareTo(b.ChannelOrd);
        });

        StringBuilder sb = new(capacity: 256);
        bool hasContent = false;

        foreach (var entry in sortedResults)
        {
            // Empty or whitespace-only text is skipped, so the merged text never contains blank
            // lines between entries.
            if (string.IsNullOrWhiteSpace(entry.Text))
            {
                continue;
            }

            if (hasContent)
            {
                sb.Append('\n');
            }
            sb.Append(entry.Text);
            hasContent = true;
        }

        // Add bestOcr text when no tagged result already carries it
        if (bestOcr is not null && bestOcr.HasText
            && allOcrResults.All(r => !ReferenceEquals(r, bestOcr)
                                      && !string.Equals(r.Text, bestOcr.Text, StringComparison.Ordinal)))
        {
            if (hasContent)
            {
                sb.Append('\n');
            }
            sb.Append(bestOcr.Text);
            hasContent = true;
        }

        // Null instead of an empty string when every source was blank.
        return hasContent ? sb.ToString() : null;
    }

    /// <summary>
    /// Concatenates geometry-bearing words from every OCR result into one list,
    /// normalized into the canonical frame (<see cref="OcrGeometryNormalizer"/>).
    /// The merged frame is reported only when every source frame was known.
    /// Adds <paramref name="bestOcr"/>'s words when it is not among the tagged results.
    /// Deterministic: the same (engine ordinal, channel ordinal) order as
    /// <see cref="ConcatenateAllOcrText"/>, with geometric order within a
    /// channel, so a layout verdict computed over it is reproducible.
    /// </summary>
    internal static MergedOcrWords ConcatenateAllOcrWords(
        IReadOnlyList<TaggedOcrResult>? allOcrResults,
        TaggedOcrResult? bestOcr)
    {
        var tagged = new List<TaggedOcrResult>();
        if (allOcrResults is not null && allOcrResults.Count > 0)
        {
            // Results without words are dropped before the frame check, so they cannot make the
            // merged frame unknown.
            tagged.AddRange(allOcrResults
                .Select((result, index) => (Result: result, Index: index))
                .OrderBy(entry => (int)entry.Result.Engine)
                .ThenBy(entry => entry.Index)
                .Select(entry => entry.Result)
                .Where(result => result.Words.Count > 0));
        }

        // A bestOcr that is not among the tagged results still contributes its words.
        if (bestOcr is { Words: { Count: > 0 } }
            && (allOcrResults is null || !allOcrResults.Any(r => ReferenceEquals(r, bestOcr))))
        {
            // Here bestOcr is added whenever it is not the same object as a tagged result, even if
            // an equal copy was tagged. This differs from the text merge, which also compares
            // text.
            tagged.Add(bestOcr);
        }

        if (tagged.Count == 0)
        {
            return new MergedOcrWords(null, null);
        }

        // The frame is known only when every contributing result carried a
        // source frame; a single unknown source poisons the claim (the merged
        // list then rides through unnormalized).
        bool allKnown = tagged.All(OcrGeometryNormalizer.HasKnownSourceFrame);
        var merged = new List<OcrWord>();
        foreach (TaggedOcrResult result in tagged)
        {
            IReadOnlyList<OcrWord> words = allKnown
                ? OcrGeometryNormalizer.ToCanonicalFrame(result.Words, result.SourceWidth, result.SourceHeight)
                : result.Words;
            // Within one result, words are ordered by paragraph, then line, then left edge, so the
            // order does not depend on the order the engine emitted them in.
            merged.AddRange(words
                .OrderBy(w => w.ParagraphIndex).ThenBy(w => w.LineIndex)
                .ThenBy(w => w.BoundingBox.X));
        }

        // If nothing was merged, both the word list and the frame are null, so consumers never see
        // an empty list paired with a frame.
        return merged.Count == 0
            ? new MergedOcrWords(null, null)
            : new MergedOcrWords(merged, allKnown ? OcrGeometryNormalizer.CanonicalFrame : null);
    }

    private readonly record struct CheckRunResult(
        FraudCheckResult? Result,
        Exception? Exception,
        bool Faulted,
        long ElapsedMs);
}
