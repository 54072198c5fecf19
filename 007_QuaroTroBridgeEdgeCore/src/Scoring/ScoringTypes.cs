using System;
using System.Collections.Generic;
using System.Drawing;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Jurisdiction;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Scoring.Tamper;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

/// <summary>
/// Internal merged OCR word buffer used by <see cref="FraudCheckContext"/> members and
/// the geometric tamper fraud check.
///
/// Holds the merged word-level OCR geometry together with the frame size the
/// bounding boxes are normalised against, so both travel as one snapshot.
/// </summary>
internal sealed record MergedOcrWords(IReadOnlyList<OcrWord> Words, Size? Frame);

/// <summary>
/// Captures the session data and pipeline results available to a fraud check implementation.
/// </summary>
/// <remarks>
/// <para>
/// Carries the session record, barcode payload, tagged OCR result, jurisdiction result, plus
/// out-parameter sinks hung off of the context so the <see cref="LiveFraudCheckEngine"/> checks
/// can populate the scoring-stage tamper / field-comparison fields on
/// <see cref="IntegratedScanResult"/>.
/// </para>
/// <para>
/// Also carries the typed <see cref="OcrFields"/> projection plus the raw concatenated
/// OCR text, so detectors do not have to rebuild the same fields on every run.
/// </para>
/// </remarks>
public sealed record FraudCheckContext(
    CapturedSession Captured,
    ExtractedBarcodeData? BarcodeData,
    TaggedOcrResult BestOcr,
    JurisdictionResult Jurisdiction)
{
    /// <summary>Out-parameter sink for the tamper fraud check to write its result.</summary>
    public Action<TamperAnalysisResult>? TamperAnalysisCapture { get; init; }

    /// <summary>Out-parameter sink for the field-comparison fraud check to write its result.</summary>
    public Action<FieldComparisonResult>? FieldComparisonCapture { get; init; }

    /// <summary>
    /// Typed value-based projection of the canonical OCR fields. <c>default</c> when the
    /// caller did not supply one.
    /// </summary>
    public OcrFieldsProjection OcrFields { get; init; }

    /// <summary>
    /// Concatenated raw OCR text. Used by detectors that still need the raw string.
    /// <c>null</c> = no OCR text available for the candidate capture.
    /// </summary>
    public string? AllOcrText { get; init; }

    /// <summary>
    /// Word-level OCR geometry (token + normalised bounding box) for the geometric
    /// tamper fraud check. <c>null</c> / empty = no geometry available.
    /// </summary>
    public IReadOnlyList<OcrWord>? AllOcrWords { get; init; }

    /// <summary>
    /// Frame size the <see cref="AllOcrWords"/> bounding boxes are normalised against.
    /// <c>null</c> when no frame size is known.
    /// </summary>
    public Size? AllOcrWordsFrame { get; init; }
}
