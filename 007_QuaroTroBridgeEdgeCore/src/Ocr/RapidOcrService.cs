using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Configuration;
using RapidOcrNet;
using SkiaSharp;

namespace QuaroTro.Bridge.Edge.Core.Ocr;

/// <summary>
/// OCR engine backed by RapidOCR.NET, a .NET wrapper around RapidOCR (PaddleOCR) on ONNX Runtime.
///
/// Only the PaddleOCR Latin recognition model is bundled. That is a deliberate model choice:
/// it is the recognizer that can read an MRZ strip's OCR-B lettering, and its multi-script
/// Chinese and Korean counterparts fall well short on MRZ crops.
/// </summary>
/// <remarks>
/// Unlike <see cref="QuaroTro.Bridge.Edge.Core.Ocr.PaddleOcrService"/>, which shells out
/// to the RapidOCR CLI once per image, this service loads the ONNX models once and runs
/// in-process. That makes it usable as an interactive fallback rather than only a test
/// oracle.
///
/// Reads are serialised through <see cref="OcrReadDispatch"/>, so the reader never holds
/// more than one candidate in flight.
/// </remarks>
public sealed class RapidOcrService : IOcrService, IDisposable
{
	// RapidOCR reports per-word scores in 0..1. This conversion puts word confidences onto
	// the codebase's 0..100 confidence scale, which the confidence bars downstream were
	// calibrated on. Fed a raw 0..1 number, every such bar would be unreachable.
	internal const float WordConfidenceScale = 100f;

	private readonly ILogger<RapidOcrService> _logger;
	private readonly Configuration.RapidOcrOptions _options;
	private readonly int _numThreads;
	private RapidOcr? _engine;
	private bool _initAttempted;
	private bool _initFailed;
	private readonly object _initLock = new();

	public RapidOcrService(ILogger<RapidOcrService> logger, Configuration.RapidOcrOptions? options = null)
	{
		_logger = logger;
		_options = options ?? new Configuration.RapidOcrOptions();
		_numThreads = _options.ResolveNumThreads(Environment.ProcessorCount);
	}

	public bool InitializationFailed => _initFailed;
	public bool InitializationAttempted => _initAttempted;

	public async Task<TaggedOcrResult[]> RunOcrAsync(
		byte[][] candidates,
		string[] labels,
		OcrCandidateBudget[] budgets,
		CancellationToken ct)
	{
		if (candidates.Length == 0)
			return Array.Empty<TaggedOcrResult>();

		// One failed initialisation makes every later call return empty without retrying, because
		// the attempt flag is never reset.
		if (EnsureEngine() is null)
			return Array.Empty<TaggedOcrResult>();

		var results = new List<TaggedOcrResult>();

		for (var i = 0; i < candidates.Length; i++)
		{
			ct.ThrowIfCancellationRequested();

			// Budgets, labels and candidates are indexed in parallel, so budgets and labels must
			// be at least as long as candidates.
			var budget = budgets[i];
			var sw = System.Diagnostics.Stopwatch.StartNew();
			try
			{
				// The budget is enforced from the outside rather than from inside the
				// engine. A native ONNX call cannot be interrupted, so without this the
				// path that called this would be stuck for as long as the read took.
				using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
				// CancelAfter counts from here, so a value of 0 cancels at once and a negative
				// value other than -1 throws.
				cts.CancelAfter(budget.BudgetMs);

				// Runs through OcrReadDispatch, so candidates are read one after another and the
				// loop's total time is roughly the sum of the per-candidate reads.
				var extraction = await RunSingleAsync(candidates[i], cts.Token).ConfigureAwait(false);
				sw.Stop();

				// A read that finishes late still keeps its text; the overrun is only logged here.
				WarnIfOverran(labels[i], sw.ElapsedMilliseconds, budget.BudgetMs);

				// Null covers both an image that did not decode and a read whose trimmed text is
				// blank or whitespace.
				if (extraction is null)
				{
					_logger.LogDebug("RapidOCR [{Label}]: no text extracted in {Ms}ms", labels[i], sw.ElapsedMilliseconds);
					continue;
				}

				results.Add(new TaggedOcrResult(
					extraction.Text, OcrEngine.RapidOcr, sw.Elapsed, extraction.Confidence, extraction.Words)
				{
					ChannelLabel = labels[i],
					SourceWidth = extraction.SourceWidth,
					SourceHeight = extraction.SourceHeight,
				});
				_logger.LogDebug(
					"RapidOCR [{Label}]: {Len} chars, {Words} word(s), confidence={Confidence:F2}, {Ms}ms",
					labels[i], extraction.Text.Length, extraction.Words.Count, extraction.Confidence,
					sw.ElapsedMilliseconds);
			}
			catch (OperationCanceledException) when (!ct.IsCancellationRequested)
			{
				// Budget exceeded, not a caller cancel. Treat it as no text rather than
				// failing, which would discard whatever the other channels returned.
				sw.Stop();
				_logger.LogWarning("RapidOCR [{Label}]: budget exceeded ({Budget}ms)", labels[i], budget.BudgetMs);
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				sw.Stop();
				_logger.LogWarning(ex, "RapidOCR [{Label}] failed", labels[i]);
			}
		}

		// Candidates with no text or a failed read are dropped, so the result can be shorter than
		// the input and indices do not line up.
		return results.ToArray();
	}

	/// <summary>
	/// Records a read that landed past its budget. A read already in flight in the native
	/// ONNX runtime cannot be pulled out of. A run of these means
	/// <see cref="Configuration.RapidOcrOptions.BudgetMsPerCandidate"/> is too low for the
	/// host rather than that the model is slow.
	/// </summary>
	private void WarnIfOverran(string label, long elapsedMs, int budgetMs)
	{
		if (elapsedMs <= budgetMs)
			return;

		_logger.LogWarning(
			"RapidOCR [{Label}]: read overran its budget ({Ms}ms > {Budget}ms). A native " +
			"read in flight cannot be interrupted, so its text was kept.",
			label, elapsedMs, budgetMs);
	}

	/// <summary>
	/// Builds the ONNX sessions ahead of the first read. They are otherwise built lazily on
	/// the first OCR call, which puts a fixed cost in the worst place: on the very first
	/// interactive fallback. A failure is logged by the initialisation itself and leaves
	/// the engine unavailable.
	/// </summary>
	public Task WarmUpAsync(CancellationToken ct)
	{
		// Exceptions are not expected here, because EnsureEngine logs and swallows its own
		// failures.
		return Task.Run(() => EnsureEngine(), ct);
	}

	private Task<RapidExtraction?> RunSingleAsync(byte[] imageData, CancellationToken ct)
	{
		// SkiaSharp's Detect path reads lazily, so the engine has to stay on one thread
		// for the whole call. See OcrReadDispatch.
		return OcrReadDispatch.RunAsync(() => RunSingle(imageData), ct);
	}

	private RapidExtraction? RunSingle(byte[] imageData)
	{
		var engine = EnsureEngine();
		if (engine is null)
			return null;

		// Decode returns null for bytes it does not recognise as an image, and that case is
		// reported as no text, not as an error.
		using var bitmap = SKBitmap.Decode(imageData);
		if (bitmap is null)
		{
			_logger.LogDebug("RapidOCR: candidate did not decode as an image");
			return null;
		}

		var result = engine.Detect(bitmap, BuildOptions());
		return BuildExtraction(result, bitmap.Width, bitmap.Height);
	}

	private RapidOcrNet.RapidOcrOptions BuildOptions()
	{
		return RapidOcrNet.RapidOcrOptions.Default with
		{
			ReturnWordBox = true,
			DoAngle = _options.DetectAngle,
			TextScore = _options.TextScoreThreshold,
			ImgResize = _options.ImageResize,
		};
	}

	/// <summary>
	/// Turns RapidOCR's result into the codebase's model.
	///
	/// Word boxes are four-point quadrilaterals that can be tilted, so
	/// <see cref="OcrWord.BoundingBox"/> is the axis-aligned hull of them. The
	/// corner geometry is a PaddleOCR/RapidOCR convention rather than documented
	/// behaviour, so this does not depend on the corner order being uniform.
	/// </summary>
	internal static RapidExtraction? BuildExtraction(RapidOcrNet.OcrResult result, int sourceWidth, int sourceHeight)
	{
		// Blank text ends the read before any words are mapped, even if word boxes came back.
		var text = result.StrRes?.Trim();
		if (string.IsNullOrWhiteSpace(text))
			return null;

		var words = new List<OcrWord>();
		double wordScoreSum = 0;
		var wordScoreCount = 0;
		var textBlocks = result.TextBlocks ?? Array.Empty<TextBlock>();
		for (var lineIndex = 0; lineIndex < textBlocks.Length; lineIndex++)
		{
			var wordResults = textBlocks[lineIndex].WordResults ?? Array.Empty<WordBox>();
			foreach (var word in wordResults)
			{
				// A word is skipped if its text is blank or its box is degenerate, and a skipped
				// word counts toward neither the word list nor the average score.
				if (string.IsNullOrWhiteSpace(word.Text) || !TryToRect(word.BoxPoints, out var rect))
					continue;

				// Scores are clamped to 0..1 before scaling, so a word shows 0..100 while the
				// overall confidence stays in 0..1.
				var normalized = Math.Clamp(word.Score, 0f, 1f);
				wordScoreSum += normalized;
				wordScoreCount++;
				words.Add(new OcrWord(
					word.Text.Trim(),
					normalized * WordConfidenceScale,
					rect,
					lineIndex,
					ParagraphIndex: 0));
			}
		}

		// Mean of word scores, e.g. 0.9 and 0.7 give 0.8. With no usable words the text-based
		// estimate is used.
		var confidence = wordScoreCount > 0
			? Math.Clamp((float)(wordScoreSum / wordScoreCount), 0f, 1f)
			: TesseractOcrService.EstimateConfidence(text);

		return new RapidExtraction(text, confidence, words, sourceWidth, sourceHeight);
	}

	/// <summary>
	/// A four-point quadrilateral to the bounding rectangle of its corners. Returns
	/// false for anything that is not a real shape, because a degenerate box would feed
	/// the crossing scan garbage coordinates.
	/// </summary>
	internal static bool TryToRect(SKPointI[]? points, out OcrRect rect)
	{
		rect = default;
		if (points is null || points.Length == 0)
			return false;

		var left = int.MaxValue;
		var top = int.MaxValue;
		var right = int.MinValue;
		var bottom = int.MinValue;
		foreach (var point in points)
		{
			if (point.X < left) left = point.X;
			if (point.Y < top) top = point.Y;
			if (point.X > right) right = point.X;
			if (point.Y > bottom) bottom = point.Y;
		}

		var width = right - left;
		var height = bottom - top;
		// A zero width or height comes from collinear or repeated corners, e.g. all points at the
		// same X.
		if (width <= 0 || height <= 0)
			return false;

		rect = new OcrRect(left, top, width, height);
		return true;
	}

	private RapidOcr? EnsureEngine()
	{
		// Fast path without the lock. Once set, the engine is returned on every later call until
		// Dispose.
		if (_engine is not null)
			return _engine;

		if (_initFailed)
			return null;

		lock (_initLock)
		{
			if (_engine is not null)
				return _engine;

			// Checked again under the lock, so two racing callers build the engine only once.
			if (_initAttempted)
				return null;

			// Set before the load, so a load that throws is never retried.
			_initAttempted = true;

			try
			{
				var resolution = RapidOcrModelResolver.Resolve(
					_options.ModelDirectory,
					AppContext.BaseDirectory,
					Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
					Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
					null);
				if (!resolution.Found)
				{
					_logger.LogWarning(
						"RapidOCR models not found. This engine will be unavailable. " +
						"Required files: {RequiredFiles}. Probed locations: {ProbedPaths}",
						string.Join(", ", RapidOcrModelResolver.RequiredFiles),
						string.Join(" | ", resolution.ProbedPaths));
					_initFailed = true;
					return null;
				}

				// Falling back from a broken configured directory is a deliberate choice
				// rather than an error, but it does mean a bad path goes unnoticed unless
				// something records it. That is this diagnostic.
				if (resolution.MissingFiles.Count > 0)
				{
					_logger.LogWarning(
						"Configured RapidOcr.ModelDirectory {Configured} was missing {MissingFiles}; " +
						"using {Resolved} instead",
						_options.ModelDirectory,
						string.Join(", ", resolution.MissingFiles),
						resolution.ResolvedDirectory);
				}

				// Found guarantees a resolved directory, so the null-forgiving operator holds
				// here.
				var modelDir = resolution.ResolvedDirectory!;

				var engine = new RapidOcr();
				engine.InitModels(
					detPath: Path.Combine(modelDir, "ch_PP-OCRv5_mobile_det.onnx"),
					clsPath: Path.Combine(modelDir, "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx"),
					recPath: Path.Combine(modelDir, "latin_PP-OCRv5_rec_mobile_infer.onnx"),
					keysPath: Path.Combine(modelDir, "ppocrv5_latin_dict.txt"),
					numThread: _numThreads);

				_engine = engine;
				_logger.LogInformation(
					"RapidOCR engine initialized from {Path} with {Threads} thread(s), angle detection {Angle}",
					modelDir, _numThreads, _options.DetectAngle ? "on" : "off");
				return _engine;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to initialize RapidOCR engine");
				_initFailed = true;
				return null;
			}
		}
	}

	public void Dispose()
	{
		// After Dispose the attempt flag is still set, so EnsureEngine returns null rather than
		// loading again.
		_engine?.Dispose();
		_engine = null;
	}

	/// <summary>A read, kept apart from the engine call so the filtering and geometry
	/// mapping can be tested without loading ONNX models.</summary>
	internal sealed record RapidExtraction(
		string Text,
		float Confidence,
		IReadOnlyList<OcrWord> Words,
		int SourceWidth,
		int SourceHeight);
}
