using System.Diagnostics;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Ocr;

/// <summary>
/// General OCR entry point over a set of candidate images.
/// </summary>
public interface IOcrService
{
    Task<TaggedOcrResult[]> RunOcrAsync(byte[][] candidates, string[] labels, OcrCandidateBudget[] budgets, CancellationToken ct);
}
