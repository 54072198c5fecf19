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

/// <summary>
/// OCR pass over candidate images, aimed at reading a document's machine-readable zone.
/// </summary>
public interface IMrzOcrService
{
    Task<TaggedOcrResult[]> RunMrzOcrAsync(byte[][] candidates, string[] labels, OcrCandidateBudget[] budgets, CancellationToken ct);
}
