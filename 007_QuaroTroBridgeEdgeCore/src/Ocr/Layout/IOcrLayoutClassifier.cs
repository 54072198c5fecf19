using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaroTro.Bridge.Edge.Core.Ocr.Layout;

/// <summary>
/// Names the card layout from OCR words, the jurisdiction and whether a barcode was read.
/// </summary>
public interface IOcrLayoutClassifier
{
    AamvaLayout Classify(IReadOnlyList<OcrWord> words, string jurisdictionCode, bool hasBarcodeEvidence);
}
