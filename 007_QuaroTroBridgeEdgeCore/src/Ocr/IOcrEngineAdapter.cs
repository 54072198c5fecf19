using QuaroTro.Bridge.Edge.Core.Imaging;

namespace QuaroTro.Bridge.Edge.Core.Ocr;

/// <summary>
/// Wraps one OCR engine behind the same call shape as the OCR services.
/// </summary>
public interface IOcrEngineAdapter
{
    OcrEngine Engine { get; }
    Task<TaggedOcrResult[]> RunAsync(byte[][] candidates, string[] labels, OcrCandidateBudget[] budgets, CancellationToken ct);
}
