using System;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Pipeline;

namespace QuaroTro.Bridge.Edge.Core.Diagnostics;

/// <summary>
/// Record of a single OCR candidate's recognition result, including the raw recognized text.
/// </summary>
public sealed record OcrCandidateSnapshot
{
    /// <summary>
    /// Position of this candidate among those tried; the record does not check it against any
    /// range.
    /// </summary>
    public required int Index { get; init; }

    public required OcrEngine Engine { get; init; }

    public required float Confidence { get; init; }

    /// <summary>
    /// Kept as a separate value from Text, so no check here ties it to Text.Length.
    /// </summary>
    public required int TextLength { get; init; }

    public required TimeSpan Duration { get; init; }

    /// <summary>True when the specimen produced non-blank recognized text.</summary>
    public required bool HasText { get; init; }

    /// <summary>True when this specimen is the candidate the comparator selected.</summary>
    public required bool IsWinner { get; init; }

    /// <summary>RAW recognized text.</summary>
    public required string Text { get; init; }
}
