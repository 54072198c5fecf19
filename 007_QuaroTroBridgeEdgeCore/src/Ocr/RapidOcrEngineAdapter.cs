/*
 * Presents RapidOcrService as an ensemble engine tagged OcrEngine.RapidOcr, passing each batch of
 * candidate images, labels and budgets straight to the wrapped service without preprocessing.
 */
namespace QuaroTro.Bridge.Edge.Core.Ocr;

/// <summary>
/// Production ensemble member backed by <see cref="RapidOcrService"/>.
/// </summary>
public sealed class RapidOcrEngineAdapter : IOcrEngineAdapter
{
	/// <summary>
	/// Every read goes through this service; the adapter holds no other state.
	/// </summary>
	private readonly RapidOcrService _inner;

	public RapidOcrEngineAdapter(RapidOcrService inner)
	{
		_inner = inner;
	}

	/// <inheritdoc/>
	public OcrEngine Engine => OcrEngine.RapidOcr;

	/// <inheritdoc/>
	public Task<TaggedOcrResult[]> RunAsync(
		byte[][] candidates,
		string[] labels,
		OcrCandidateBudget[] budgets,
		CancellationToken ct)
		=> _inner.RunOcrAsync(candidates, labels, budgets, ct);
}
