using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Ocr;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Asks the operator to review a low-confidence OCR read; the pipeline waits on
/// <paramref name="Response"/> for the answer.
/// </summary>
public sealed record OcrReviewRequest(
    string SessionId,
    TaggedOcrResult Ocr,
    float OcrConfidence,
    byte[]? FrontPreview,
    byte[]? BackPreview,
    TaskCompletionSource<OcrReviewResponse> Response)
{
    /// <summary>Fields read so far, shown to the operator as a starting point; never auto-confirmed.</summary>
    public ExtractedBarcodeData? SeedBarcode { get; init; }
}
