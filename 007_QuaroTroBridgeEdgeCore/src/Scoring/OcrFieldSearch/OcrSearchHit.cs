using QuaroTro.Bridge.Edge.Core.Ocr;

namespace QuaroTro.Bridge.Edge.Core.Scoring.OcrFieldSearch;

/// <summary>One known value found (or not found) in the OCR'd text.</summary>
public sealed record OcrSearchHit(
    string RawText,
    string NormalizedText,
    double Similarity,
    float Confidence,
    OcrRect BoundingBox);
