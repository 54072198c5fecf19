using System.Diagnostics;
using System.Text;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Jurisdiction;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Ocr.Telemetry;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Scoring.Tamper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

public interface IFraudScoringEngine
{
    /// <summary>
    /// Barcode data, the best OCR result and the jurisdiction may each be null; allOcrResults is
    /// optional and comes after the token.
    /// </summary>
    Task<FraudScoringResult> ScoreAsync(CapturedSession captured, ExtractedBarcodeData? barcodeData, TaggedOcrResult? bestOcr, JurisdictionResult? jurisdiction, CancellationToken ct, IReadOnlyList<TaggedOcrResult>? allOcrResults = null);
}
