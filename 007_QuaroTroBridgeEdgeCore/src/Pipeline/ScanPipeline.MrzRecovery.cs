using System.Drawing;
using System.Diagnostics;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Imaging;
using QuaroTro.Bridge.Edge.Core.Jurisdiction;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Scanning;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Scan pipeline: MRZ recovery, fallback races, jurisdiction resolution and channel helpers.
/// </summary>
public sealed partial class ScanPipeline : IScanPipeline
{
    /// <summary>
    /// Cheap first-pass MRZ recovery with no rotation sweep. Uses the early overlap
    /// result if it already completed, else decodes the first-pass OCR results.
    /// </summary>
    private async Task<MrzRecovery> TryCheapFirstPassMrzAsync(
        ScanSession session,
        TaggedOcrResult[] firstPassResults,
        Task<MrzRecovery?> earlyMrzTask,
        CancellationToken ct)
    {
        // Only an early task that has already finished is used, so the cheap path never waits on
        // the overlap. A faulted or cancelled early task is passed over here.
        if (earlyMrzTask is { Status: TaskStatus.RanToCompletion })
        {
            try
            {
                // Awaiting an already completed task returns at once. The catch is a guard for the
                // cancelled case.
                MrzRecovery? early = await earlyMrzTask.ConfigureAwait(false);
                if (early.HasValue && early.Value.Data is not null)
                {
                    // The phase is stamped with TimeSpan.Zero because no recovery work was timed
                    // on this path.
                    Events.OnPhaseObserved(session, PipelinePhase.MrzRecovery, TimeSpan.Zero);
                    _logger.LogInformation(
                        "MrzEarlyOverlap session={SessionId} hit (cheap path) candidates={Candidates}",
                        session.SessionId,
                        early.Value.MrzLineCandidates);
                    return early.Value;
                }
            }
            catch (OperationCanceledException)
            {
                // fall through
            }
        }

        ct.ThrowIfCancellationRequested();

        // Near-TD1 lines are counted before decoding, so the count is reported even when decoding
        // fails.
        int cand = OcrMrzExtractor.CountNearTd1Lines(firstPassResults);
        MrzTierResult tiers = TryDecodeAllTiers(firstPassResults);
        if (tiers.Data is not null)
        {
            Events.OnPhaseObserved(session, PipelinePhase.MrzRecovery, TimeSpan.Zero);
            return new MrzRecovery(tiers.MrzText, tiers.Data, tiers.Tolerant, false, tiers.Strategy, cand);
        }

        // On a miss, the best partial MRZ text is still returned for diagnostics, with the
        // strategy set to None.
        return new MrzRecovery(tiers.MrzText, null, false, false, MrzRecoveryStrategy.None, cand);
    }

    /// <summary>
    /// Unknown-side race: the image PDF417 fallback and the expensive MRZ recovery
    /// run under one linked cancellation token. Whichever resolves data first
    /// cancels the loser, whose cancellation is swallowed.
    /// </summary>
    private async Task<ScanSession> RaceUnknownPathRecoveryAsync(
        ScanSession session,
        Task<MrzRecovery?> earlyMrzTask,
        CancellationTokenSource? earlyMrzCts,
        CancellationToken ct)
    {
        using var raceCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        CancellationToken raceToken = raceCts.Token;

        Task<ScanSession> pdfTask = MaybeApplyImageBarcodeFallbackAsync(session, raceToken, false);
        Task<ScanSession> mrzTask = ApplyExpensiveMrzRecoveryAsync(
            session,
            session.OcrResults ?? Array.Empty<TaggedOcrResult>(),
            earlyMrzTask,
            raceToken);

        // Both tasks share raceToken, so cancelling raceCts stops whichever one is still running.
        // Only a task that actually produced data counts as a winner. Finishing first without data
        // does not.
        Task winner = await Task.WhenAny(pdfTask, mrzTask).ConfigureAwait(false);
        // The PDF task finished first. It wins only if it decoded a barcode. Otherwise the MRZ
        // task is awaited to completion, and its result is used if it decoded.
        if (ReferenceEquals(winner, pdfTask))
        {
            ScanSession pdfResult = await pdfTask.ConfigureAwait(false);
            if (pdfResult.BarcodeSource == BarcodeDataSource.ImageBarcodeDecoded)
            {
                // Cancel before awaiting the loser. Otherwise SwallowCancelSessionAsync would wait
                // for the whole expensive MRZ sweep.
                raceCts.Cancel();
                // The early IR overlap has its own token source, so raceCts does not reach it and
                // it must be cancelled separately.
                earlyMrzCts?.Cancel();
                await SwallowCancelSessionAsync(mrzTask, session).ConfigureAwait(false);
                _logger.LogInformation(
                    "Unknown-path race won by image PDF417 for {SessionId}",
                    session.SessionId);
                return pdfResult;
            }

            ScanSession mrzResult = await mrzTask.ConfigureAwait(false);
            // When neither path decoded, the untouched input session is returned, not a partially
            // updated one.
            return mrzResult.BarcodeSource == BarcodeDataSource.OcrMrzDecoded
                ? mrzResult
                : session;
        }

        // The MRZ task finished first. The same rule applies: it wins only with OcrMrzDecoded, and
        // otherwise the PDF task is awaited.
        ScanSession mrz = await mrzTask.ConfigureAwait(false);
        if (mrz.BarcodeSource == BarcodeDataSource.OcrMrzDecoded)
        {
            raceCts.Cancel();
            // PDF task may still be loading the image; we won the race.
            await SwallowCancelSessionAsync(pdfTask, session).ConfigureAwait(false);
            _logger.LogInformation(
                "Unknown-path race won by expensive MRZ for {SessionId}",
                session.SessionId);
            return mrz;
        }

        // The MRZ path missed, so the PDF result is used only if it decoded an image barcode.
        // Otherwise the original session is returned.
        ScanSession pdf = await pdfTask.ConfigureAwait(false);
        return pdf.BarcodeSource == BarcodeDataSource.ImageBarcodeDecoded
            ? pdf
            : session;
    }

    /// <summary>Swallows OperationCanceledException and returns the supplied fallback.</summary>
    private static async Task<ScanSession> SwallowCancelSessionAsync(Task<ScanSession> task, ScanSession fallback)
    {
        try
        {
            // Only OperationCanceledException is swallowed. Any other failure in the loser still
            // propagates to the race.
            return await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return fallback;
        }
    }

    /// <summary>Try every decode tier against the OCR results. Returns the first
    /// successful decode plus the corresponding MRZ string. Tier order: per-result,
    /// combined channels, then TD1 line-set recovery across channels.</summary>
    private MrzTierResult TryDecodeAllTiers(TaggedOcrResult[] results)
    {
        // The tiers go from cheapest to most aggressive. The first tier whose text parses wins,
        // and later tiers are not tried.
        string? merged = OcrMrzExtractor.ExtractFromResults(results);
        if (merged is not null)
        {
            MrzDecodeResult decoded = _mrzDecoder!.ParseTolerant(merged);
            if (decoded.Data is not null)
            {
                return new MrzTierResult(merged, decoded.Data, decoded.Tolerant, MrzRecoveryStrategy.PerResult);
            }
        }

        string? viaChannels = OcrMrzExtractor.ExtractFromChannels(results);
        if (viaChannels is not null)
        {
            MrzDecodeResult decoded = _mrzDecoder!.ParseTolerant(viaChannels);
            if (decoded.Data is not null)
            {
                return new MrzTierResult(viaChannels, decoded.Data, decoded.Tolerant, MrzRecoveryStrategy.CombinedChannel);
            }
        }

        string? recovered = OcrMrzExtractor.RecoverTd1FromChannels(results);
        if (recovered is not null)
        {
            MrzDecodeResult decoded = _mrzDecoder!.ParseTolerant(recovered);
            if (decoded.Data is not null)
            {
                return new MrzTierResult(recovered, decoded.Data, decoded.Tolerant, MrzRecoveryStrategy.LineSet);
            }
        }

        // Partial text follows the same tier priority: per-result text, then combined-channel
        // text, then the TD1 line set.
        return new MrzTierResult(merged ?? viaChannels ?? recovered, null, false, MrzRecoveryStrategy.None);
    }

    /// <summary>
    /// MRZ recovery timed as its own phase: first-pass decode, IR r180 sweep,
    /// then the VIS/IR rotation cascade. Logs a warning when the elapsed time
    /// exceeds the configured warning threshold.
    /// </summary>
    private async Task<MrzRecovery> RecoverOcrMrzAsync(
        ScanSession session,
        TaggedOcrResult[] firstPassResults,
        CancellationToken ct,
        Task<MrzRecovery?>? earlyMrzTask = null)
    {
        var phaseSw = Stopwatch.StartNew();
        try
        {
            // ConfigureAwait is not applied here, so the continuation into the finally block keeps
            // the caller's context.
            return await RecoverOcrMrzCoreAsync(session, firstPassResults, ct, earlyMrzTask);
        }
        finally
        {
            phaseSw.Stop();
            // The phase is stamped in the finally block, so early returns, misses, cancellation
            // and exceptions all record elapsed time.
            Events.OnPhaseObserved(session, PipelinePhase.MrzRecovery, phaseSw.Elapsed);
            if (phaseSw.ElapsedMilliseconds > _mrzRecoveryOptions.WarnAboveMs)
            {
                _logger.LogWarning(
                    "MRZ recovery spent {ElapsedMs}ms on {SessionId} (warn above {WarnAboveMs}ms, " +
                    "hard budget {TotalBudgetMs}ms). This time is billed to the OcrComplete stage " +
                    "and counts against the {TargetMs}ms scan target.",
                    phaseSw.ElapsedMilliseconds,
                    session.SessionId,
                    _mrzRecoveryOptions.WarnAboveMs,
                    _mrzRecoveryOptions.TotalBudgetMs,
                    ScanTelemetry.TargetTotalMs);
            }
        }
    }

    /// <summary>Inner recovery routine — kept separate so the
    /// outer wrapper can stamp MrzRecovery as a phase without polluting
    /// every early-return site.</summary>
    private async Task<MrzRecovery> RecoverOcrMrzCoreAsync(
        ScanSession session,
        TaggedOcrResult[] firstPassResults,
        CancellationToken ct,
        Task<MrzRecovery?>? earlyMrzTask = null)
    {
        bool earlyCleanIrMiss = false;

        // Join the early IR overlap task before the rotation ladders.
        if (earlyMrzTask is not null)
        {
            try
            {
                // WaitAsync lets the caller's token abandon the wait even if the early task
                // ignores cancellation.
                var early = await earlyMrzTask.WaitAsync(ct).ConfigureAwait(false);
                if (early.HasValue && early.Value.Data is not null)
                {
                    _logger.LogInformation(
                        "MrzEarlyOverlap session={SessionId} hit candidates={Candidates}",
                        session.SessionId,
                        early.Value.MrzLineCandidates);
                    return early.Value;
                }

                // A clean miss means the early IR sweep produced no data and read zero near-TD1
                // lines. Only then can Phase 3 drop the IR channels without losing a likely hit.
                if (early.HasValue &&
                    early.Value.Data is null &&
                    _mrzRecoveryOptions.SkipRedundantIrAfterEarlyMiss &&
                    early.Value.MrzLineCandidates == 0)
                {
                    earlyCleanIrMiss = true;
                    _logger.LogInformation(
                        "MrzEarlyOverlap session={SessionId} clean_ir_miss — Phase3 will sweep VIS only",
                        session.SessionId);
                }
            }
            catch (OperationCanceledException)
            {
                // The early task may be cancelled on its own, for example by the race. That is
                // ignored unless the caller's token is the one cancelled.
                ct.ThrowIfCancellationRequested();
            }
        }

        ct.ThrowIfCancellationRequested();

        int lineCandidates = OcrMrzExtractor.CountNearTd1Lines(firstPassResults);
        MrzTierResult firstPass = TryDecodeAllTiers(firstPassResults);
        if (firstPass.Data is not null)
        {
            return new MrzRecovery(
                firstPass.MrzText,
                firstPass.Data,
                firstPass.Tolerant,
                false,
                firstPass.Strategy,
                lineCandidates);
        }

        string? secondMrzText = null;

        // --- Phase 2: IR channel sweep -------------------------------------
        // Skipped when the first pass read no text at all and found no
        // near-TD1 lines.
        if (lineCandidates == 0 && !HasAnyOcrText(firstPassResults))
        {
            _logger.LogInformation(
                "MrzPhase2 session={SessionId} skip_blank firstPassEmpty nearTd1=0",
                session.SessionId);
        }
        else if (_imageNormalizer is not null && session.Captured is not null)
        {
            (byte[][] irCandidates, string[] irLabels, OcrCandidateBudget[] irBudgets) = BuildRotatedIrCandidates(session);
            if (irCandidates.Length > 0)
            {
                TaggedOcrResult[] irResults = await _ocrService!.RunOcrAsync(irCandidates, irLabels, irBudgets, ct);
                // The maximum is kept so the reported candidate count reflects the best pass, not
                // the last one.
                lineCandidates = Math.Max(lineCandidates, OcrMrzExtractor.CountNearTd1Lines(irResults));
                MrzTierResult afterIr = TryDecodeAllTiers(irResults);
                if (afterIr.Data is not null)
                {
                    return new MrzRecovery(afterIr.MrzText, afterIr.Data, afterIr.Tolerant, true, afterIr.Strategy, lineCandidates);
                }
                // The IR text is kept as a fallback diagnostic string. Its presence also sets the
                // fourth MrzRecovery flag in the final miss result.
                secondMrzText = afterIr.MrzText;
            }
        }

        // --- Phase 3: VIS fallback + full rotation cascade -----------------
        MrzRecovery fourQuarterTurn = await RunVisMrzRecoveryAsync(session, ct, earlyCleanIrMiss);
        if (fourQuarterTurn.Data is not null)
        {
            return fourQuarterTurn;
        }

        return new MrzRecovery(
            firstPass.MrzText ?? secondMrzText ?? fourQuarterTurn.MrzText,
            null,
            false,
            secondMrzText is not null,
            MrzRecoveryStrategy.None,
            lineCandidates);
    }

    /// <summary>
    /// Whether any of the first-pass OCR results carries text at all. When none
    /// does, the IR rotation sweep is skipped.
    /// </summary>
    private static bool HasAnyOcrText(TaggedOcrResult[] results)
    {
        foreach (TaggedOcrResult r in results)
        {
            // Null entries in the results array are tolerated and skipped.
            if (r is not null && r.HasText)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Cancel face crop when the document is unrecognizable: no barcode, no MRZ
    /// and no OCR text, taking handheld-only captures into account.
    /// </summary>
    private static bool ShouldCancelFaceForBlankOcr(ScanSession ocrSession)
    {
        bool hasBarcode = ocrSession.BarcodeData is not null;
        bool hasMrz = ocrSession.MrzData is not null;
        TaggedOcrResult? best = ocrSession.BestOcrResult;

        // Handheld-only captures are passed through, so UnrecognizableDocument can apply a
        // different rule to them.
        return UnrecognizableDocument.Matches(
            hasBarcode,
            hasMrz,
            best is { HasText: true },
            ocrSession.Captured?.IsHandheldOnly ?? false);
    }

    /// <summary>
    /// The early IR MRZ overlap starts only for M500 captures without reader-supplied
    /// barcode or MRZ data, when recovery and overlap are enabled and an IR image exists.
    /// </summary>
    private bool ShouldStartEarlyIrMrzOverlap(CapturedSession captured)
    {
        // The overlap is skipped if the reader already supplied barcode or MRZ text. A non-empty
        // string of either kind counts as supplied.
        if (!_mrzRecoveryOptions.Enabled
            || !_mrzRecoveryOptions.EarlyOverlapEnabled
            || _mrzOcr is null
            || _mrzPreprocessor is null
            || captured.ScannerFamily != ScannerFamily.M500
            || !string.IsNullOrEmpty(captured.RawBarcodeData)
            || !string.IsNullOrEmpty(captured.RawMrzData))
        {
            return false;
        }

        // At least one IR side must have non-empty bytes. Empty arrays count as absent.
        return captured.IrBackImage is { Length: > 0 } || captured.IrFrontImage is { Length: > 0 };
    }

    /// <summary>
    /// Early IR-only MRZ sweep that runs alongside the barcode pass. Tries the
    /// primary rotations first and the quarter turns only when near-TD1 lines were read.
    /// </summary>
    private async Task<MrzRecovery?> RunEarlyIrMrzOverlapAsync(CapturedSession captured, CancellationToken ct)
    {
        IMrzOcrService? mrzOcr = _mrzOcr;
        IMrzImagePreprocessor? mrzPreprocessor = _mrzPreprocessor;
        if (mrzOcr is null || mrzPreprocessor is null)
        {
            return null;
        }

        (byte[] Data, string Label)[] sources =
        {
            (captured.IrBackImage, "ir_back"),
            (captured.IrFrontImage, "ir_front"),
        };
        // The per-candidate budget is floored at 100 ms for each MRZ region read.
        int budgetMs = Math.Max(100, _mrzRecoveryOptions.PerCandidateBudgetMs);
        var sw = Stopwatch.StartNew();
        var accumulated = new List<TaggedOcrResult>();
        int decoded = 0;

        MrzRecovery? primary = await DecodeWithinBudgetAsync(MrzRecoveryPrimaryRotations).ConfigureAwait(false);
        if (primary.HasValue && primary.Value.Data is not null)
        {
            return primary;
        }

        // The count covers every primary-rotation read that finished before any budget stop.
        int nearTd1 = OcrMrzExtractor.CountNearTd1Lines(accumulated);
        if (nearTd1 == 0)
        {
            // A zero candidate count signals a clean IR miss. RecoverOcrMrzCoreAsync then skips IR
            // in Phase 3.
            return new MrzRecovery(null, null, false, false, MrzRecoveryStrategy.None, 0);
        }

        MrzRecovery? fallback = await DecodeWithinBudgetAsync(MrzRecoveryFallbackRotations).ConfigureAwait(false);
        if (fallback.HasValue && fallback.Value.Data is not null)
        {
            return fallback;
        }

        // The fourth argument is true and the count is non-zero, so a miss here is not treated as
        // clean.
        return new MrzRecovery(null, null, false, true, MrzRecoveryStrategy.None, nearTd1);

        async Task<MrzRecovery?> DecodeWithinBudgetAsync(RotateFlipType[] rotations)
        {
            foreach (var (jpeg, label) in sources)
            {
                if (jpeg is null || jpeg.Length == 0) continue;
                foreach (var rotation in rotations)
                {
                    // The budget is checked only between reads. A read that has already started
                    // can overrun TotalBudgetMs.
                    if (sw.ElapsedMilliseconds >= _mrzRecoveryOptions.TotalBudgetMs)
                    {
                        return null;
                    }

                    byte[]? rotated = ApplyRotation(jpeg, rotation);
                    if (rotated is null) continue;
                    decoded++;
                    TaggedOcrResult result = await ReadMrzRegionAsync(mrzOcr, rotated, label, budgetMs, ct).ConfigureAwait(false);
                    accumulated.Add(result);
                    // Decoding runs over all reads so far, not just the newest one, so line-set
                    // recovery can combine lines from different channels and rotations. The cost
                    // grows with each read.
                    MrzTierResult tiers = TryDecodeAllTiers(accumulated.ToArray());
                    if (tiers.Data is not null)
                    {
                        return new MrzRecovery(
                            tiers.MrzText, tiers.Data, tiers.Tolerant, true, tiers.Strategy,
                            OcrMrzExtractor.CountNearTd1Lines(accumulated), rotation);
                    }
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Phase 3 MRZ rotation sweep. Primary rotations (r0 / r180) first; quarter
    /// turns only when near-TD1 lines were read. Stops when total elapsed exceeds
    /// <c>_mrzRecoveryOptions.TotalBudgetMs</c> and returns without MRZ data.
    /// </summary>
    private async Task<MrzRecovery> RunVisMrzRecoveryAsync(ScanSession session, CancellationToken ct, bool visChannelsOnly = false)
    {
        if (!_mrzRecoveryOptions.Enabled
            || _mrzOcr is null
            || _mrzPreprocessor is null
            || session.Captured is null
            || session.ScannerFamily != ScannerFamily.M500)
        {
            return new MrzRecovery(null, null, false, true, MrzRecoveryStrategy.None, 0);
        }

        CapturedSession captured = session.Captured;

        // VIS channels always; IR channels only when the early overlap did not
        // already miss cleanly on IR.
        (byte[] Data, string Label)[] sources = visChannelsOnly
            ? new[]
            {
                (captured.VisBackImage, "vis_back"),
                (captured.VisFrontImage, "vis_front"),
            }
            : new[]
            {
                (captured.IrBackImage, "ir_back"),
                (captured.IrFrontImage, "ir_front"),
                (captured.VisBackImage, "vis_back"),
                (captured.VisFrontImage, "vis_front"),
            };

        if (visChannelsOnly)
        {
            _logger.LogInformation(
                "MrzPhase3 session={SessionId} vis_only after early IR clean miss",
                session.SessionId);
        }
        // The per-candidate budget is floored at 100 ms for each MRZ region read.
        int budgetMs = Math.Max(100, _mrzRecoveryOptions.PerCandidateBudgetMs);

        var sw = Stopwatch.StartNew();
        var accumulated = new List<TaggedOcrResult>();
        int decoded = 0;

        // Primary set first (r0 / r180).
        var (primaryHit, primaryStop) = await DecodeWithinBudgetAsync(MrzRecoveryPrimaryRotations).ConfigureAwait(false);
        if (primaryHit is not null)
        {
            return primaryHit.Value;
        }

        // A budget stop ends the sweep. The quarter-turn set is then not tried, even when near-TD1
        // lines were seen.
        if (primaryStop is not null)
        {
            return primaryStop.Value;
        }

        // Skip the quarter turns when nothing near a TD1 line was read.
        int nearTd1 = OcrMrzExtractor.CountNearTd1Lines(accumulated);
        // If no near-TD1 lines were read on the primary rotations, quarter turns are unlikely to
        // help and would roughly double the reads.
        if (nearTd1 == 0)
        {
            _logger.LogInformation(
                "MrzPhase3 session={SessionId} skip_quarter_turns nearTd1=0 candidates={Candidates} elapsedMs={Elapsed}",
                session.SessionId, decoded, sw.ElapsedMilliseconds);
            return SkipQuarterTurnStub();
        }

        var (quarterHit, quarterStop) = await DecodeWithinBudgetAsync(MrzRecoveryFallbackRotations).ConfigureAwait(false);
        if (quarterHit is not null)
        {
            return quarterHit.Value;
        }

        if (quarterStop is not null)
        {
            return quarterStop.Value;
        }

        _logger.LogInformation(
            "MrzPhase3 session={SessionId} unresolved candidates={Candidates} nearTd1={NearTd1} elapsedMs={Elapsed}",
            session.SessionId, decoded, nearTd1, sw.ElapsedMilliseconds);

        return SkipQuarterTurnStub();

        async Task<(MrzRecovery? hit, MrzRecovery? stop)> DecodeWithinBudgetAsync(RotateFlipType[] rotations)
        {
            foreach (var (jpeg, label) in sources)
            {
                if (jpeg is null || jpeg.Length == 0) continue;
                foreach (var rotation in rotations)
                {
                    // The check runs before each read, so the last read can push total time past
                    // the budget.
                    if (sw.ElapsedMilliseconds >= _mrzRecoveryOptions.TotalBudgetMs)
                    {
                        _logger.LogInformation(
                            "MrzPhase3 session={SessionId} budget_exhausted elapsedMs={Elapsed} totalBudgetMs={Budget} candidates={Candidates} stoppedAt={Label}/{Rotation}",
                            session.SessionId, sw.ElapsedMilliseconds, _mrzRecoveryOptions.TotalBudgetMs,
                            decoded, label, RotationTag(rotation));
                        // A stop is returned as a separate tuple slot, so the caller can tell an
                        // exhausted budget from a sweep that simply found nothing.
                        return (null, new MrzRecovery(null, null, false, true, MrzRecoveryStrategy.None, OcrMrzExtractor.CountNearTd1Lines(accumulated)));
                    }

                    byte[]? rotated = ApplyRotation(jpeg, rotation);
                    if (rotated is null) continue;
                    decoded++;
                    TaggedOcrResult result = await ReadMrzRegionAsync(_mrzOcr!, rotated, label, budgetMs, ct);
                    accumulated.Add(result);
                    // Each decode pass re-runs over all accumulated reads, as in the early
                    // overlap. With four sources and two primary rotations, that is up to 8 decode
                    // passes.
                    MrzTierResult tiers = TryDecodeAllTiers(accumulated.ToArray());
                    if (tiers.Data is not null)
                    {
                        _logger.LogInformation(
                            "MrzPhase3 session={SessionId} hit={Label}/{Rotation} strategy={Strategy} tolerant={Tolerant} candidates={Candidates}",
                            session.SessionId, label, RotationTag(rotation),
                            tiers.Strategy, tiers.Tolerant, decoded);
                        return (
                            new MrzRecovery(tiers.MrzText, tiers.Data, tiers.Tolerant, true, tiers.Strategy, OcrMrzExtractor.CountNearTd1Lines(accumulated), rotation),
                            null
                        );
                    }
                }
            }

            return (null, null);
        }

        MrzRecovery SkipQuarterTurnStub() =>
            new(null, null, false, true, MrzRecoveryStrategy.None, OcrMrzExtractor.CountNearTd1Lines(accumulated));
    }

    /// <summary>
    /// Any rotation not listed, including flips, is logged as r0.
    /// </summary>
    private static string RotationTag(RotateFlipType rotation) => rotation switch
    {
        RotateFlipType.Rotate90FlipNone => "r90",
        RotateFlipType.Rotate180FlipNone => "r180",
        RotateFlipType.Rotate270FlipNone => "r270",
        _ => "r0",
    };

    /// <summary>
    /// Builds the Phase 2 IR candidates: the IR front image rotated 180° as the
    /// primary candidate and the IR back image rotated 180° as the secondary one.
    /// </summary>
    private (byte[][] Candidates, string[] Labels, OcrCandidateBudget[] Budgets) BuildRotatedIrCandidates(ScanSession session)
    {
        var candidates = new List<byte[]>();
        var labels = new List<string>();
        var budgets = new List<OcrCandidateBudget>();
        // Every IR candidate gets the same time budget. Only the priority separates front from
        // back.
        int irBudgetMs = _irCandidateBudgetMs;

        // Front is added before back, so index 0 is the primary candidate when both exist.
        AppendCandidate(
            session.Captured.IrFrontImage,
            "ir_front_r180",
            OcrPriority.Primary);

        AppendCandidate(
            session.Captured.IrBackImage,
            "ir_back_r180",
            OcrPriority.Secondary);

        return (candidates.ToArray(), labels.ToArray(), budgets.ToArray());

        void AppendCandidate(byte[]? jpegData, string label, OcrPriority priority)
        {
            if (jpegData is null || jpegData.Length == 0)
            {
                return;
            }

            // A null rotation result drops the candidate, so the returned arrays can be shorter
            // than two.
            byte[]? rotated = _imageNormalizer!.Rotate(jpegData, RotateFlipType.Rotate180FlipNone);
            if (rotated is not null)
            {
                candidates.Add(rotated);
                labels.Add(label);
                budgets.Add(new OcrCandidateBudget(label, irBudgetMs, priority));
            }
        }
    }

    /// <summary>
    /// Apply operator-corrected top OCR fields. Only non-null overrides fire;
    /// nulls leave the original barcode/MRZ values untouched.
    /// </summary>
    internal static ExtractedBarcodeData ApplyOcrEdits(ExtractedBarcodeData? existing, OcrFieldEdits edits)
    {
        // When there is no existing data, a record with all 19 fields null acts as the base, so
        // edits alone can fill it.
        ExtractedBarcodeData sink = existing ?? new ExtractedBarcodeData(
            null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null);

        // Null edits keep the existing value. An empty string is not null, so it overwrites the
        // value.
        return sink with
        {
            FirstName = edits.FirstName ?? sink.FirstName,
            LastName = edits.LastName ?? sink.LastName,
            DateOfBirth = edits.DateOfBirth ?? sink.DateOfBirth,
            ExpirationDate = edits.ExpirationDate ?? sink.ExpirationDate,
            IdNumber = edits.IdNumber ?? sink.IdNumber,
            JurisdictionCode = edits.JurisdictionCode ?? sink.JurisdictionCode,
            Address = edits.Address ?? sink.Address,
        };
    }

    /// <summary>
    /// Swap each IR / VIS / UV front ↔ back pair so that downstream channel cascades
    /// (MRZ, PDF417) read from the correct physical page. All other fields pass
    /// through untouched.
    /// </summary>
    private static CapturedSession SwapChannelPairs(CapturedSession captured)
    {
        // Only the image pairs are swapped. Applying the swap twice restores the original.
        return captured with
        {
            IrFrontImage = captured.IrBackImage,
            IrBackImage = captured.IrFrontImage,
            VisFrontImage = captured.VisBackImage,
            VisBackImage = captured.VisFrontImage,
            UvFrontImage = captured.UvBackImage,
            UvBackImage = captured.UvFrontImage,
        };
    }

    /// <summary>
    /// Any side other than Front or Back maps to null, meaning the side is unknown.
    /// </summary>
    private static bool? ToFrontChannelFlag(BarcodeSide side) => side switch
    {
        BarcodeSide.Front => true,
        BarcodeSide.Back => false,
        _ => null,
    };

    /// <summary>
    /// Compose a <see cref="JurisdictionResult"/> from the session's barcode IIN, MRZ
    /// country, and barcode nationality.
    ///
    /// OCR country-of-issue signals are not consumed here.
    /// </summary>
    private JurisdictionResult ResolveJurisdiction(ScanSession session)
    {
        var signals = new List<JurisdictionSignal>();

        var barcodeCode = session.BarcodeData?.JurisdictionCode;
        if (!string.IsNullOrWhiteSpace(barcodeCode))
        {
            // A barcode IIN gets full confidence, 1.0, and is trimmed before use.
            signals.Add(new JurisdictionSignal(barcodeCode!.Trim(), JurisdictionSource.BarcodeIin, 1f));
        }

        var mrz = session.Captured?.VendorParsed?.Mrz;
        // Issuing state is preferred over nationality. Barcode nationality is used only when the
        // MRZ gives neither.
        string? mrzCountry = FirstNonBlank(mrz?.IssuingState, mrz?.Nationality);
        mrzCountry ??= FirstNonBlank(session.BarcodeData?.Nationality, null);
        if (mrzCountry is not null)
        {
            // Confidence is 0.95 only for a valid MRZ checksum. Any other status, or a value taken
            // from barcode nationality with no MRZ, gets 0.75.
            float confidence = mrz?.ChecksumStatus == MrzChecksumStatus.Valid ? 0.95f : 0.75f;
            signals.Add(new JurisdictionSignal(mrzCountry, JurisdictionSource.MrzCountry, confidence));
        }

        return _jurisdictionResolver.Resolve(signals.ToArray());
    }

    private static string? FirstNonBlank(string? primary, string? fallback)
    {
        // Returned values are trimmed. Whitespace-only inputs count as absent.
        if (!string.IsNullOrWhiteSpace(primary)) return primary!.Trim();
        if (!string.IsNullOrWhiteSpace(fallback)) return fallback!.Trim();
        return null;
    }
}
