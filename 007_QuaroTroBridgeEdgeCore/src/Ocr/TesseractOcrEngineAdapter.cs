using QuaroTro.Bridge.Edge.Core.Imaging;
namespace QuaroTro.Bridge.Edge.Core.Ocr;

/// <summary>
/// Bounded adapter around the existing Tesseract implementation. <c>TesseractOcrService</c>
/// remains the implementation; this type imposes the common Edge capability surface.
///
/// When wired with an enabled <see cref="IOcrImagePreprocessor"/>, every candidate image is
/// conditioned here before it is read, so callers keep passing raw images.
/// </summary>
public sealed class TesseractOcrEngineAdapter : IOcrEngineAdapter
{
	private readonly TesseractOcrService _inner;
	private readonly IOcrImagePreprocessor? _preprocessor;

	/// <summary>
	/// <paramref name="preprocessor"/> may stay null; candidates are then read unchanged.
	/// </summary>
	public TesseractOcrEngineAdapter(TesseractOcrService inner, IOcrImagePreprocessor? preprocessor = null)
	{
		_inner = inner;
		_preprocessor = preprocessor;
	}

	/// <inheritdoc/>
	public OcrEngine Engine => OcrEngine.Tesseract;

	/// <inheritdoc/>
	public Task<TaggedOcrResult[]> RunAsync(
		byte[][] candidates,
		string[] labels,
		OcrCandidateBudget[] budgets,
		CancellationToken ct)
		=> _inner.RunOcrAsync(Condition(candidates), labels, budgets, ct);

	private byte[][] Condition(byte[][] candidates)
	{
		var preprocessor = _preprocessor;
		// The preprocessor is read once into a local, so a single call is never split between
		// enabled and disabled.
		if (preprocessor is not { IsEnabled: true })
			return candidates;

		// A new array is built so the caller's candidate array is never modified.
		var conditioned = new byte[candidates.Length][];
		for (var index = 0; index < candidates.Length; index++)
			conditioned[index] = _preprocessor!.Prepare(candidates[index]);
		return conditioned;
	}
}
