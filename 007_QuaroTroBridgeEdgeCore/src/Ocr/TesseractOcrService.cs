/*
 * Runs Tesseract OCR over a batch of encoded images, either as general reads or as MRZ reads
 * limited to the MRZ character set in single-block mode. One lazily created engine is shared by
 * all reads. A one-slot semaphore serialises engine creation and every read, so engine-wide
 * variables such as the whitelist can be set and reset around a single call. Each candidate gets
 * its own time budget, linked to the caller's token. A candidate that times out, fails or yields
 * no text is logged and left out, so the result array can be shorter than the input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Tesseract;
using QuaroTro.Bridge.Edge.Core.Configuration;

namespace QuaroTro.Bridge.Edge.Core.Ocr;

public sealed class TesseractOcrService : IOcrService, IMrzOcrService, IDisposable
{
    /// <summary>
    /// These are the only characters an MRZ read may return. The whitelist is applied only for
    /// mrzTuned reads.
    /// </summary>
    private const string MrzCharWhitelist = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789<";

    private readonly ILogger<TesseractOcrService> _logger;
    private readonly string _tessDataPath;
    private readonly string _language;
    private readonly TesseractTuningOptions _tuning;
    private readonly string _tessDataModelSet;
    /// <summary>
    /// _engine stays null until EnsureEngine succeeds. Because _initAttempted is set on the first
    /// attempt, a failure is never retried, and later reads return no result.
    /// </summary>
    private TesseractEngine _engine;
    private bool _initAttempted;
    private bool _initFailed;
    /// <summary>
    /// This one-slot gate lets only one caller at a time create or use the shared engine.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    /// <summary>
    /// The empty tessdata path is treated as absent by the resolver, so only the fallback roots are
    /// probed, with the "eng" language.
    /// </summary>
    public TesseractOcrService(ILogger<TesseractOcrService> logger)
        : this(logger, string.Empty, "eng", null, null)
    {
    }

    public TesseractOcrService(
        ILogger<TesseractOcrService> logger,
        string tessDataPath,
        string language,
        TesseractTuningOptions tuning = null,
        string tessDataModelSet = null)
    {
        _logger = logger;
        _tessDataPath = tessDataPath;
        _language = language;
        _tuning = tuning ?? new TesseractTuningOptions();
        _tessDataModelSet = tessDataModelSet;
    }

    // Decoded from its string on every read. An unrecognised value falls back to Auto
    // rather than aborting.
    internal PageSegMode ResolveGeneralPageSegMode()
    {
        // Enum.TryParse also accepts numeric strings and returns false for null, so a missing
        // setting logs the warning and yields Auto.
        if (Enum.TryParse<PageSegMode>(_tuning.GeneralPageSegMode, ignoreCase: true, out var mode))
            return mode;

        _logger.LogWarning(
            "Unrecognised TesseractTuning.GeneralPageSegMode '{Mode}'; falling back to Auto",
            _tuning.GeneralPageSegMode);
        return PageSegMode.Auto;
    }

    public Task<TaggedOcrResult[]> RunOcrAsync(
        byte[][] candidates,
        string[] labels,
        OcrCandidateBudget[] budgets,
        CancellationToken ct)
    {
        return RunCoreAsync(candidates, labels, budgets, mrzTuned: false, ct);
    }

    public Task<TaggedOcrResult[]> RunMrzOcrAsync(
        byte[][] candidates,
        string[] labels,
        OcrCandidateBudget[] budgets,
        CancellationToken ct)
    {
        return RunCoreAsync(candidates, labels, budgets, mrzTuned: true, ct);
    }

    /// <summary>
    /// Creating the engine ahead of time keeps the tessdata probe and model load out of the first
    /// candidate's budget. Holding the gate keeps warm-up from racing a read.
    /// </summary>
    public async Task WarmUpAsync(CancellationToken ct)
    {
        await _semaphore.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            EnsureEngine();
        }
        finally
        {
            _semaphore.Release();
        }
    }

    private async Task<TaggedOcrResult[]> RunCoreAsync(
        byte[][] candidates,
        string[] labels,
        OcrCandidateBudget[] budgets,
        bool mrzTuned,
        CancellationToken ct)
    {
        // An empty batch returns at once without touching the engine.
        if (candidates.Length == 0)
            return Array.Empty<TaggedOcrResult>();

        var results = new List<TaggedOcrResult>();

        // labels and budgets are indexed in step with candidates, so each must be at least as long
        // as candidates.
        for (var i = 0; i < candidates.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var budget = budgets[i];
            // The stopwatch starts before the semaphore wait, so time spent queued behind another
            // read counts toward this candidate's elapsed time and its budget.
            var sw = Stopwatch.StartNew();

            try
            {
                using var budgetCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Example: a BudgetMs of 2000 cancels budgetCts.Token after two seconds, and
                // cancelling ct cancels it at once. That token governs both the gate wait and the
                // dispatched read.
                budgetCts.CancelAfter(budget.BudgetMs);

                var result = await RunSingleOcrAsync(candidates[i], mrzTuned, budgetCts.Token);
                sw.Stop();
                // This runs only when the read returned, so an overrun means the text arrived
                // after the budget expired but is still kept.
                WarnIfOverran(labels[i], sw.ElapsedMilliseconds, budget.BudgetMs);

                // A null result means no engine or only whitespace text, and it adds no entry.
                // Callers match results to inputs by ChannelLabel, not by position.
                if (result is not null)
                {
                    var confidence = ResolveConfidence(result.Text, result.Words);
                    results.Add(new TaggedOcrResult(result.Text, OcrEngine.Tesseract, sw.Elapsed, confidence, result.Words)
                    {
                        ChannelLabel = labels[i],
                        SourceWidth = result.SourceWidth,
                        SourceHeight = result.SourceHeight
                    });
                    _logger.LogDebug("Tesseract OCR [{Label}]: {Len} chars, confidence={Confidence:F2}, {Ms}ms",
                        labels[i], result.Text.Length, confidence, sw.ElapsedMilliseconds);
                }
                else
                {
                    _logger.LogDebug("Tesseract OCR [{Label}]: no text extracted in {Ms}ms",
                        labels[i], sw.ElapsedMilliseconds);
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Reached only when the budget token fired while ct did not. The candidate is
                // skipped and the batch continues. A cancellation of ct matches neither filter and
                // leaves the whole batch.
                sw.Stop();
                _logger.LogWarning("Tesseract OCR [{Label}]: budget exceeded ({Budget}ms)",
                    labels[i], budget.BudgetMs);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                sw.Stop();
                // Any other failure skips only this candidate.
                _logger.LogWarning(ex, "Tesseract OCR [{Label}] failed", labels[i]);
            }
        }

        return results.ToArray();
    }

    private void WarnIfOverran(string label, long elapsedMs, int budgetMs)
    {
        // A read that takes exactly its budget is not an overrun.
        if (elapsedMs <= budgetMs)
            return;

        _logger.LogWarning(
            "Tesseract OCR [{Label}]: read overran its budget ({Ms}ms > {Budget}ms). A native read in flight cannot be interrupted, so its text was kept.",
            label, elapsedMs, budgetMs);
    }

    private async Task<OcrExtractionResult> RunSingleOcrAsync(byte[] imageData, bool mrzTuned, CancellationToken ct)
    {
        // Waiting on the budget token lets a candidate stuck behind a long read time out before it
        // starts.
        await _semaphore.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await OcrReadDispatch.RunAsync(() => RunSingleOcr(imageData, mrzTuned), ct).ConfigureAwait(false);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    private OcrExtractionResult RunSingleOcr(byte[] imageData, bool mrzTuned)
    {
        // A null engine means tessdata was missing or initialisation failed, so the read yields no
        // result.
        var engine = EnsureEngine();
        if (engine is null)
            return null;

        // Width and height are read from this image before it is disposed, as each branch returns.
        using var img = Pix.LoadFromMemory(imageData);

        if (!mrzTuned)
        {
            var mode = ResolveGeneralPageSegMode();
            // Auto is the native default, so it is run without an explicit page-seg mode.
            using var page = mode == PageSegMode.Auto ? engine.Process(img) : engine.Process(img, mode);
            return BuildResult(page, img.Width, img.Height);
        }

        // MRZ-specific tuning: restrict to MRZ charset and use single-block mode.
        engine.SetVariable("tessedit_char_whitelist", MrzCharWhitelist);
        try
        {
            using var page = engine.Process(img, PageSegMode.SingleBlock);
            return BuildResult(page, img.Width, img.Height);
        }
        finally
        {
            // The whitelist is an engine-wide variable, so it is cleared even when Process throws.
            // Otherwise later general reads on the shared engine would stay limited to MRZ
            // characters.
            engine.SetVariable("tessedit_char_whitelist", string.Empty);
        }
    }

    private static OcrExtractionResult BuildResult(Page page, int sourceWidth, int sourceHeight)
    {
        var text = page.GetText()?.Trim();
        // A page whose trimmed text is empty skips word extraction, and RunCoreAsync records it as
        // no text.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var words = ExtractWords(page);
        return new OcrExtractionResult(text, words, sourceWidth, sourceHeight);
    }

    private static IReadOnlyList<OcrWord> ExtractWords(Page page)
    {
        using var iterator = page.GetIterator();
        if (iterator is null)
            return Array.Empty<OcrWord>();

        iterator.Begin();
        var words = new List<OcrWord>();
        // Both counters start at -1, so the first paragraph and first line become index 0. The
        // Math.Max calls below hold them at 0 if a word comes before any start is flagged.
        // currentBlock counts paragraph starts.
        var currentLine = -1;
        var currentBlock = -1;

        do
        {
            if (iterator.IsAtBeginningOf(PageIteratorLevel.Para))
                currentBlock++;
            if (iterator.IsAtBeginningOf(PageIteratorLevel.TextLine))
                currentLine++;

            var wordText = iterator.GetText(PageIteratorLevel.Word);
            if (!string.IsNullOrWhiteSpace(wordText) &&
                iterator.TryGetBoundingBox(PageIteratorLevel.Word, out var rect))
            {
                var x = rect.X1;
                var y = rect.Y1;
                // Corner coordinates become origin plus size. Example: X1 10, X2 58, Y1 4, Y2 20
                // gives a 48 by 16 rect at (10, 4). A box with zero width or height drops the
                // word.
                var width = Math.Max(0, rect.X2 - rect.X1);
                var height = Math.Max(0, rect.Y2 - rect.Y1);
                if (width > 0 && height > 0)
                {
                    words.Add(new OcrWord(
                        wordText.Trim(),
                        iterator.GetConfidence(PageIteratorLevel.Word),
                        new OcrRect(x, y, width, height),
                        Math.Max(currentLine, 0),
                        Math.Max(currentBlock, 0)));
                }
            }
        }
        while (iterator.Next(PageIteratorLevel.Word));

        return words;
    }

    private TesseractEngine EnsureEngine()
    {
        if (_engine is not null)
            return _engine;
        if (_initFailed)
            return null;
        if (_initAttempted)
            return null;

        // The attempt is marked before resolving, so an exception from the resolver or the engine
        // constructor still counts as the one attempt.
        _initAttempted = true;
        try
        {
            var resolution = TessDataPathResolver.Resolve(
                configuredPath: _tessDataPath,
                language: _language,
                appBaseDirectory: AppContext.BaseDirectory,
                programDataDirectory: Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                localAppDataDirectory: Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                modelSet: _tessDataModelSet);

            if (!resolution.Found)
            {
                // The probed paths are logged so the missing file can be placed in one of them.
                // Every later read returns no result.
                _logger.LogWarning(
                    "Tesseract tessdata not found. OCR will be unavailable. Download {Language}.traineddata from https://github.com/tesseract-ocr/tessdata_fast and drop it into one of the probed locations: {ProbedPaths}",
                    _language,
                    string.Join(" | ", resolution.ProbedPaths));
                _initFailed = true;
                return null;
            }

            // The model set was missing under every root, but the plain language file was found,
            // so the engine still starts on the default set.
            if (resolution.ModelSetFallback)
            {
                _logger.LogWarning(
                    "Tesseract trained-data set '{ModelSet}' was not found under any probed location, so the default set at {Path} will be read instead. Accuracy and read time will be the default set's, not the requested set's.",
                    _tessDataModelSet,
                    resolution.ResolvedPath);
            }

            _engine = new TesseractEngine(resolution.ResolvedPath, _language, EngineMode.Default);

            // Zero or negative leaves Tesseract's own DPI handling unchanged.
            if (_tuning.UserDefinedDpi > 0)
            {
                _engine.SetVariable("user_defined_dpi", _tuning.UserDefinedDpi.ToString(CultureInfo.InvariantCulture));
                _logger.LogInformation("Tesseract user_defined_dpi set to {Dpi}", _tuning.UserDefinedDpi);
            }

            // This is true only when the hit was the configured root or its model-set subfolder.
            // The else branch also covers having no configured path at all.
            if (resolution.ConfiguredPathValid)
            {
                _logger.LogInformation(
                    "Tesseract engine initialized with language '{Language}' from configured path {Path}",
                    _language, resolution.ResolvedPath);
            }
            else
            {
                _logger.LogInformation(
                    "Tesseract engine initialized with language '{Language}' from fallback path {Path} (configured path {Configured} was unusable)",
                    _language, resolution.ResolvedPath, _tessDataPath ?? "<null>");
            }
            return _engine;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize Tesseract engine");
            // _initAttempted is already set, so no later read retries after this error.
            _initFailed = true;
            return null;
        }
    }

    /// <summary>
    /// Averages per-word scores on the 0 to 100 scale and maps the average to 0 to 1. Example:
    /// words scoring 90 and 70 give (90 + 70) / 2 / 100 = 0.8. Blank words are skipped. With no
    /// usable words, the text-only estimate is used.
    /// </summary>
    internal static float ResolveConfidence(string text, IReadOnlyList<OcrWord> words)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0f;

        if (words is not null && words.Count > 0)
        {
            var total = 0d;
            var count = 0;
            foreach (var word in words)
            {
                if (string.IsNullOrWhiteSpace(word.Text))
                    continue;

                total += Math.Clamp(word.Confidence, 0f, 100f);
                count++;
            }

            if (count > 0)
                return Math.Clamp((float)(total / count / 100.0), 0f, 1f);
        }

        return EstimateConfidence(text);
    }

    internal static float EstimateConfidence(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0f;

        var alnumCount = text.Count(char.IsLetterOrDigit);
        var total = text.Length;
        if (total == 0)
            return 0f;

        // Heuristic: ratio of alphanumeric characters to total length, penalised for very short strings.
        var confidence = (float)alnumCount / total;
        // Example: "AB<<12345" has 7 alphanumerics in 9 characters, about 0.78, which is halved to
        // about 0.39 because it is under 10 long. A 20-character all-alphanumeric string scores
        // 0.7. Strings of 30 or more characters are not penalised.
        if (text.Length < 10)
            confidence *= 0.5f;
        else if (text.Length < 30)
            confidence *= 0.7f;

        return Math.Clamp(confidence, 0f, 1f);
    }

    public void Dispose()
    {
        _engine?.Dispose();
        // Nulling the field keeps EnsureEngine from handing out the disposed engine.
        _engine = null;
        _semaphore.Dispose();
    }

    /// <summary>
    /// Holds the text, words and source size of one read. Timing and confidence are attached in
    /// RunCoreAsync.
    /// </summary>
    private sealed record OcrExtractionResult(
        string Text,
        IReadOnlyList<OcrWord> Words,
        int SourceWidth,
        int SourceHeight);
}
