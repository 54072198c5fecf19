using System.Globalization;
using System.Text;
using QuaroTro.Bridge.Edge.Core.Identity;

namespace QuaroTro.Bridge.Edge.Core.Ocr;

/// <summary>
/// Selects the best OCR result from a set of candidates across engines and layouts.
/// </summary>
public static class OcrWinnerSelector
{
    // A confidence gap must be this wide before it decides outright — a near-tie goes on to the
    // spectrum, length and engine tiebreakers.
    internal const float SignificantConfidenceDelta = 0.10f;
    // Confidence floor a long transcription must clear before length beats confidence.
    internal const float LongTextConfidenceFloor = 0.65f;
    /// <summary>
    /// A longer reading must reach 40 characters and be at least twice the rival's length; for
    /// example 45 characters beats 22 but not 23.
    /// </summary>
    internal const int LongTextAbsoluteFloor = 40;
    internal const double LongTextLengthMultiplier = 2.0;
    // The largest confidence deficit a barcode-agreed or longer candidate may carry and still win.
    internal const float MaxConfidenceDeficitForBarcodeAgreement = 0.20f;
    // Anchor matching only counts fields long enough to be distinctive. A 2-3 character name
    // fragment is a substring of countless OCR'd words, which would let a rival
    // out-corroborate the real card text; full names and IDs clear these floors, so a
    // genuine reading still scores its anchors fully. DOB anchors are date-shaped by construction.
    internal const int MinNameAnchorLength = 3;
    /// <summary>
    /// An ID of 3 characters or fewer never counts as an anchor, even when it matches exactly.
    /// </summary>
    internal const int MinIdAnchorLength = 4;

    public static TaggedOcrResult SelectBest(TaggedOcrResult[] results, ExtractedBarcodeData? barcodeHint)
    {
        // Results without text are skipped, so an array holding only empty results also yields
        // Empty.
        if (results.Length == 0) return TaggedOcrResult.Empty;

        var best = TaggedOcrResult.Empty;
        foreach (var result in results)
        {
            if (!result.HasText) continue;
            // Candidates are compared in array order, and a later one must strictly beat the
            // current best to replace it.
            if (IsBetterCandidate(result, best, barcodeHint))
                best = result;
        }

        // The winner's decision confidence is derived against the full result set, empty entries
        // included.
        return OcrDecisionConfidence.Anchor(best, results);
    }

    private static bool IsBetterCandidate(TaggedOcrResult candidate, TaggedOcrResult current, ExtractedBarcodeData? barcodeHint)
    {
        if (!current.HasText) return true;

        // Barcode corroboration is consulted first: the candidate that recovers more of the
        // barcode's fields wins unless it trails too far on confidence.
        var candidateCorroborated = BeatsByBarcodeAgreement(candidate, current, barcodeHint);
        // Both directions are checked because both false, or both true, means the barcode gives no
        // verdict and the next rule decides.
        var currentCorroborated = BeatsByBarcodeAgreement(current, candidate, barcodeHint);
        if (candidateCorroborated && !currentCorroborated) return true;
        if (currentCorroborated && !candidateCorroborated) return false;

        // Length is salient only when the longer transcription is also readable.
        var candidateLongReadable = BeatsByLength(candidate, current);
        var currentLongReadable = BeatsByLength(current, candidate);
        if (candidateLongReadable && !currentLongReadable) return true;
        if (currentLongReadable && !candidateLongReadable) return false;

        // Neither candidate has a readable length win — confidence decides when the gap is significant.
        if (candidate.Confidence - current.Confidence > SignificantConfidenceDelta)
            return true;
        // Example: 0.80 against 0.72 is a 0.08 gap, inside the 0.10 window, so it falls through to
        // the spectrum tiebreak.
        if (current.Confidence - candidate.Confidence > SignificantConfidenceDelta)
            return false;

        // Within the near-confidence window an infrared read beats an ultraviolet one.
        if (BeatsBySpectrum(candidate, current))
            return true;
        if (BeatsBySpectrum(current, candidate))
            return false;

        // Length wins here whatever the absolute size, since neither side met the long-text rules.
        if (candidate.Text.Length != current.Text.Length)
            return candidate.Text.Length > current.Text.Length;

        // Final tiebreak: the engine with the lower enum value wins.
        return candidate.Engine < current.Engine;
    }

    internal static bool BeatsByLength(TaggedOcrResult longer, TaggedOcrResult shorter)
    {
        // Absolute floor — ID-card name headers are typically short, so a longer
        // reading needs at least LongTextAbsoluteFloor chars to outrank a confident
        // shorter one.
        if (longer.Text.Length < LongTextAbsoluteFloor) return false;

        // The longer reading must be at least twice as long as the shorter one.
        if (longer.Text.Length < shorter.Text.Length * LongTextLengthMultiplier) return false;

        // Confidence floor — length only matters when the longer reading is *readable*.
        if (longer.Confidence < LongTextConfidenceFloor) return false;

        // Confidence cross-check — refuse transcripts whose extra characters are paired with a
        // much worse confidence than their shorter peer.
        if (shorter.Confidence - longer.Confidence > MaxConfidenceDeficitForBarcodeAgreement)
            return false;

        // Example: 90 characters at 0.70 beats 40 characters at 0.88, because the 0.18 deficit is
        // within 0.20.
        return true;
    }

    internal static bool BeatsByBarcodeAgreement(TaggedOcrResult corroborated, TaggedOcrResult rival, ExtractedBarcodeData? barcodeHint)
    {
        if (barcodeHint is null) return false;

        var corroboratedAnchors = CountBarcodeAnchors(corroborated.Text, barcodeHint);
        // A candidate that matches no barcode field can never win on corroboration, even against a
        // rival that also matches none.
        if (corroboratedAnchors == 0) return false;

        var rivalAnchors = CountBarcodeAnchors(rival.Text, barcodeHint);
        // Only a strictly higher anchor count wins; a tie gives no corroboration to either side.
        if (corroboratedAnchors <= rivalAnchors) return false;

        // Example: with 3 anchors at 0.60 against 1 anchor at 0.78, the 0.18 deficit is within
        // 0.20, so the corroborated candidate wins.
        return rival.Confidence - corroborated.Confidence <= MaxConfidenceDeficitForBarcodeAgreement;
    }

    // Counts the barcode fields (last name, first name, ID number, date of birth) found in the text.
    internal static int CountBarcodeAnchors(string text, ExtractedBarcodeData barcode)
    {
        var normalized = NormalizeForMatch(text);
        if (normalized.Length == 0) return 0;

        var count = 0;
        if (ContainsAnchor(normalized, barcode.LastName, MinNameAnchorLength)) count++;
        if (ContainsAnchor(normalized, barcode.FirstName, MinNameAnchorLength)) count++;
        if (ContainsAnchor(normalized, barcode.IdNumber, MinIdAnchorLength)) count++;

        if (barcode.DateOfBirth is { } dob)
        {
            // Both forms are compared after punctuation has been stripped; 03/04/1990 reads as
            // 03041990, and 1990-03-04 as 19900304.
            var us = dob.ToString("MMddyyyy", CultureInfo.InvariantCulture);
            var iso = dob.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            if (normalized.Contains(us, StringComparison.Ordinal) || normalized.Contains(iso, StringComparison.Ordinal))
                count++;
        }

        return count;
    }

    private static bool ContainsAnchor(string normalizedText, string? anchor, int minLength)
    {
        if (string.IsNullOrWhiteSpace(anchor)) return false;
        var normalizedAnchor = NormalizeForMatch(anchor);
        // The length is measured after normalization, so punctuation in a name or ID does not
        // count toward the minimum.
        if (normalizedAnchor.Length < minLength) return false;
        return normalizedText.Contains(normalizedAnchor, StringComparison.Ordinal);
    }

    // Keeps letters and digits only, upper-cased, so spacing and punctuation differences do not matter.
    private static string NormalizeForMatch(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            // char.IsLetterOrDigit accepts non-ASCII letters and digits too, so accented names
            // keep those characters.
            if (char.IsLetterOrDigit(c))
                sb.Append(char.ToUpperInvariant(c));
        }
        return sb.ToString();
    }

    internal static bool BeatsBySpectrum(TaggedOcrResult candidate, TaggedOcrResult rival)
        => IsInfrared(candidate.ChannelLabel) && IsUltraviolet(rival.ChannelLabel);

    private static bool IsInfrared(string? channelLabel)
        => channelLabel is not null && channelLabel.StartsWith("ir", StringComparison.OrdinalIgnoreCase);

    private static bool IsUltraviolet(string? channelLabel)
        => channelLabel is not null && channelLabel.StartsWith("uv", StringComparison.OrdinalIgnoreCase);
}

public readonly record struct OcrRect(int X, int Y, int W, int H);

/// <summary>
/// A single OCR-recognized word with bounding box.
/// </summary>
public sealed record OcrWord(
    string Text,
    float Confidence,
    OcrRect BoundingBox,
    int LineIndex,
    int ParagraphIndex);
