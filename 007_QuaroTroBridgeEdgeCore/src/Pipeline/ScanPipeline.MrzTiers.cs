/*
 * Recovers machine-readable-zone (MRZ) data by cropping the bottom band of each source image at
 * each rotation the policy allows and running MRZ OCR on that crop. A result is decoded on its own
 * first; if that misses, it is added to a growing set of fragments and the whole set is decoded
 * again, and the first hit wins. The early tier times itself and returns null on a miss or when
 * its budget runs out. The phase-3 tail uses the caller's stopwatch and always returns a recovery
 * record. ApplyOcrMrzRecoveryAsync writes a decoded result into a session that has no barcode data
 * yet.
 */
using System.Diagnostics;
using System.Drawing;
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Imaging;
using QuaroTro.Bridge.Edge.Core.Jurisdiction;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Orientation;
using QuaroTro.Bridge.Edge.Core.Scanning;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

public sealed partial class ScanPipeline : IScanPipeline
{
    private readonly partial record struct MrzRecovery
    {
    }

    /// <summary>
    /// Bundles the text, data, tolerant flag and strategy of one decode attempt.
    /// </summary>
    private readonly record struct MrzTierResult(
        string? MrzText,
        QuaroTro.Bridge.Edge.Core.Identity.ExtractedBarcodeData? Data,
        bool Tolerant,
        MrzRecoveryStrategy Strategy);

    /// <summary>
    /// Step 1a: run MRZ-targeted OCR v3 (bottom-band crop + upscale) over every
    /// rotation and source. Fragments that do not decode on their own are
    /// accumulated and retried together. Returns null when nothing decoded or
    /// the total budget ran out.
    /// </summary>
    private Task<MrzRecovery?> RunEarlyMrzBandTierAsync(
        (byte[] bytes, string tag)[] sources,
        CancellationToken ct)
    {
        // The stopwatch starts here, so the total budget covers only this tier and not work done
        // before it.
        var sw = Stopwatch.StartNew();
        // The policy's order sets the search order: every source is tried at one rotation before
        // the next rotation starts.
        var rotations = MrzRotationPolicy.Rotations(_mrzRecoveryOptions).ToArray();
        var mrzPreprocessor = _mrzPreprocessor;
        var mrzOcr = _mrzOcr;
        var budgetMs = _mrzRecoveryOptions.PerCandidateBudgetMs;
        // Counts OCR calls, including those that return nothing; this count is logged and stored
        // as MrzLineCandidates.
        var decoded = 0;
        // Fragments are kept across rotations and sources, so a retry can combine lines read from
        // different crops.
        var accumulated = new List<TaggedOcrResult>();

        // The method is not async and hands back the local function's task, so a cancellation
        // surfaces through that task.
        return RunRotationsAsync(rotations);

        async Task<MrzRecovery?> RunRotationsAsync(IReadOnlyList<RotateFlipType> rotations)
        {
            foreach (var rotation in rotations)
            {
                foreach (var (bytes, tag) in sources)
                {
                    // Empty sources are skipped before the budget check and are not counted.
                    if (bytes is null || bytes.Length == 0)
                        continue;
                    ct.ThrowIfCancellationRequested();
                    // The budget is checked only before a candidate starts. With a 5000 ms total,
                    // a call starting at 4990 ms can still run its full per-candidate budget.
                    if (sw.ElapsedMilliseconds >= _mrzRecoveryOptions.TotalBudgetMs)
                        return null;

                    var candidate = mrzPreprocessor.BuildCandidate(
                        bytes,
                        rotation,
                        cropBottomBand: true,
                        _mrzRecoveryOptions.BottomBandFraction,
                        _mrzRecoveryOptions.UpscaleWidth);
                    // A crop the preprocessor cannot build is skipped and not counted.
                    if (candidate is null || candidate.Length == 0)
                        continue;

                    // The tag joins the source tag and the rotation so each OCR result can be
                    // traced to its crop.
                    var cropTag = $"{tag}_mrz_early_{RotationTag(rotation)}";
                    var budget = new OcrCandidateBudget(cropTag, budgetMs, OcrPriority.Primary);
                    var results = await mrzOcr.RunMrzOcrAsync(
                        new[] { candidate },
                        new[] { cropTag },
                        new[] { budget },
                        ct);

                    // The counter is incremented before the empty check, so OCR calls with no
                    // output still count.
                    decoded++;
                    if (results.Length == 0)
                        continue;

                    // Results that decode on their own return at once and are never added to the
                    // accumulated set.
                    var decode = TryDecodeAllTiers(results);
                    if (decode.Data is null)
                    {
                        accumulated.AddRange(results);
                        decode = TryDecodeAllTiers(accumulated.ToArray());
                    }
                    if (decode.Data is not null)
                    {
                        _logger.LogInformation(
                            "MrzEarlyOverlap hit channel={Channel} rotation={Rotation} candidates={Candidates} elapsedMs={Elapsed}",
                            tag,
                            RotationTag(rotation),
                            decoded,
                            sw.ElapsedMilliseconds);
                        // UsedOrientationRetry is true for any winning rotation other than no
                        // rotation. VisPreprocessed is reported whether the hit came from one
                        // result or from the accumulated set.
                        return new MrzRecovery(decode.MrzText, decode.Data, decode.Tolerant, rotation != RotateFlipType.RotateNoneFlipNone, MrzRecoveryStrategy.VisPreprocessed, decoded, rotation);
                    }
                }
            }

            // Reached only when every rotation and source has been tried without a decode.
            return null;
        }
    }

    /// <summary>
    /// Works like the early tier but uses the shared stopwatch, so time spent before this call
    /// counts against TotalBudgetMs.
    /// </summary>
    private async Task<MrzRecovery> RecoverV1Phase3EarlyMrzTailAsync(
        (byte[] bytes, string tag)[] sources,
        ScanSession session,
        Stopwatch sw,
        CancellationToken ct)
    {
        var rotations = MrzRotationPolicy.Rotations(_mrzRecoveryOptions).ToArray();
        var budgetMs = _mrzRecoveryOptions.PerCandidateBudgetMs;
        var decoded = 0;
        var accumulated = new List<TaggedOcrResult>();

        var recovery = await RunRotationsAsync(rotations).ConfigureAwait(false);
        // A null here means the loops finished without a hit. It becomes an empty recovery with
        // UsedOrientationRetry false.
        return recovery ?? new MrzRecovery(MrzText: null, Data: null, Tolerant: false, UsedOrientationRetry: false, Strategy: MrzRecoveryStrategy.None, MrzLineCandidates: decoded, WinningRotation: RotateFlipType.RotateNoneFlipNone);

        // Budget exhaustion is marked with UsedOrientationRetry true, which separates it from a
        // plain miss.
        MrzRecovery BudgetExhausted() =>
            new MrzRecovery(MrzText: null, Data: null, Tolerant: false, UsedOrientationRetry: true, Strategy: MrzRecoveryStrategy.None, MrzLineCandidates: decoded, WinningRotation: RotateFlipType.RotateNoneFlipNone);

        async Task<MrzRecovery?> RunRotationsAsync(IReadOnlyList<RotateFlipType> rotations)
        {
            foreach (var rotation in rotations)
            {
                foreach (var (bytes, tag) in sources)
                {
                    if (bytes is null || bytes.Length == 0)
                        continue;
                    ct.ThrowIfCancellationRequested();
                    if (sw.ElapsedMilliseconds >= _mrzRecoveryOptions.TotalBudgetMs)
                    {
                        return BudgetExhausted();
                    }

                    var candidate = _mrzPreprocessor.BuildCandidate(
                        bytes,
                        rotation,
                        cropBottomBand: true,
                        _mrzRecoveryOptions.BottomBandFraction,
                        _mrzRecoveryOptions.UpscaleWidth);
                    if (candidate is null || candidate.Length == 0)
                        continue;

                    // The tag has no "early" marker, so these crops can be told apart from the
                    // early tier's in OCR logs.
                    var cropTag = $"{tag}_mrz_{RotationTag(rotation)}";
                    var budget = new OcrCandidateBudget(cropTag, budgetMs, OcrPriority.Primary);
                    var results = await _mrzOcr.RunMrzOcrAsync(
                        new[] { candidate },
                        new[] { cropTag },
                        new[] { budget },
                        ct);

                    decoded++;
                    if (results.Length == 0)
                        continue;

                    var decode = TryDecodeAllTiers(results);
                    if (decode.Data is null)
                    {
                        accumulated.AddRange(results);
                        decode = TryDecodeAllTiers(accumulated.ToArray());
                    }
                    if (decode.Data is not null)
                    {
                        _logger.LogInformation(
                            "MrzPhase3 session={SessionId} hit channel={Channel} rotation={Rotation} candidates={Candidates} elapsedMs={Elapsed}",
                            session.SessionId,
                            tag,
                            RotationTag(rotation),
                            decoded,
                            sw.ElapsedMilliseconds);
                        return new MrzRecovery(decode.MrzText, decode.Data, decode.Tolerant, rotation != RotateFlipType.RotateNoneFlipNone, MrzRecoveryStrategy.VisPreprocessed, decoded, rotation);
                    }
                }
            }

            return null;
        }
    }

    private async Task<ScanSession> ApplyOcrMrzRecoveryAsync(
        ScanSession session,
        TaggedOcrResult[] firstPassResults,
        CancellationToken ct,
        Task<MrzRecovery?> earlyMrzTask)
    {
        // A session that already has barcode data from any source is returned unchanged.
        if (session.BarcodeSource != BarcodeDataSource.None)
            return session;

        var recovery = await RecoverOcrMrzAsync(session, firstPassResults, ct, earlyMrzTask).ConfigureAwait(false);
        if (recovery.Data is null)
            return session;

        // A tolerant decode keeps the document data but clears DateOfBirth.
        var data = recovery.Tolerant
            ? recovery.Data with { DateOfBirth = null }
            : recovery.Data;

        // An existing MrzData wins; the recovered text fills it only when it is null.
        return session with
        {
            BarcodeData = data,
            BarcodeSource = BarcodeDataSource.OcrMrzDecoded,
            MrzData = session.MrzData ?? recovery.MrzText,
        };
    }
}
