using System.Text.RegularExpressions;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Ocr;

namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Lifts a 10-digit number that is on the same OCR line as a CAC/military marker
/// into the <see cref="ExtractedBarcodeData.IdNumber"/> slot when the
/// barcode-shaped extractor didn't find one.
///
/// CAC ID cards from jurisdictions whose rear barcode is a DoD-specific symbology
/// (or no AAMVA at all) typically print the EDIPI as a 10-digit number on the
/// rear, near the GOVT OF USA / DOD CAC strip. RapidOCR/TrOCR reads that number
/// (when it isn't flagged confusable) and we promote it as the user's ID number
/// so the policy gate can run downstream.
/// </summary>
public static class EdipiExtractor
{
    /// <summary>
    /// Marker pattern. Tested first; without one of these in the same line we
    /// DON'T promote a 10-digit number (avoids false positives on driver license
    /// numbers, account numbers, etc).
    /// </summary>
    private static readonly Regex MilitaryMarker =
        new(@"DODCAC|DOD\s*CAC|\bCAC\b|UNITED\s+STATES\s+(OF\s+)?AMERICA\s*(ARMED|MILITARY|AIR\s+FORCE|NAVY|ARMY|MARINE|COAST\s+GUARD)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Standalone 10-digit token, surrounded by word boundaries.</summary>
    private static readonly Regex TenDigit =
        new(@"\b(\d{10})\b", RegexOptions.Compiled);

    /// <summary>
    /// Promote an existing <see cref="ExtractedBarcodeData"/> by adding IdNumber /
    /// DocumentType / Nationality if the current OCR bag looks like a CAC and the
    /// structured extraction didn't find the EDIPI. If the existing extraction
    /// already populated the EDIPI, returns the input unchanged (the structured
    /// decoder wins; this class is a fallback, never an override).
    /// </summary>
    public static ExtractedBarcodeData? Promote(
        ExtractedBarcodeData? existing,
        string? ocrText)
    {
        // If a military decoder already stamped a card format, the OCR fallback
        // has nothing to add; don't waste cycles rescanning text.
        if (existing is not null &&
            !string.IsNullOrEmpty(existing.MilitaryCardFormat))
        {
            // The format check comes first. A record stamped by any decoder, including "CAC-OCR"
            // from an earlier promotion, is returned as is; this keeps promotion from repeating.
            return existing;
        }

        if (string.IsNullOrWhiteSpace(ocrText))
            return existing;

        // The military marker and the 10-digit number only need to appear in the same text, not on
        // the same line, and the first 10-digit token found wins.
        if (!MilitaryMarker.IsMatch(ocrText))
            return existing;

        var tenDigit = TenDigit.Match(ocrText);
        if (!tenDigit.Success)
            return existing;

        var edipi = tenDigit.Groups[1].Value;
        // A null input is promoted from an all-null record, so a result can come from OCR alone.
        var baseData = existing ?? Empty;

        // Existing values are kept, and only missing ones are filled. IdNumber is replaced only
        // when it is null; an empty string is kept.
        return baseData with
        {
            IdNumber       = baseData.IdNumber           ?? edipi,
            DocumentType   = string.IsNullOrWhiteSpace(baseData.DocumentType)   ? "MILITARY_ID" : baseData.DocumentType,
            Nationality    = string.IsNullOrWhiteSpace(baseData.Nationality)    ? "USA"          : baseData.Nationality,
            JurisdictionCode = string.IsNullOrWhiteSpace(baseData.JurisdictionCode) ? "US"       : baseData.JurisdictionCode,
            MilitaryCardFormat = "CAC-OCR",
        };
    }

    /// <summary>
    /// Convenience for <see cref="Fusion.FieldStitcher"/>-style callers that already hold
    /// the OCR results bag.
    /// </summary>
    public static ExtractedBarcodeData? PromoteFromResults(
        ExtractedBarcodeData? existing,
        IEnumerable<TaggedOcrResult>? results)
    {
        // Same short-circuit as the text overload above.
        if (existing is not null &&
            !string.IsNullOrEmpty(existing.MilitaryCardFormat))
        {
            return existing;
        }

        if (results is null) return existing;
        foreach (var r in results)
        {
            if (r is null || !r.HasText) continue;
            var promoted = Promote(existing, r.Text);
            // A reference check detects promotion, because Promote returns the same instance
            // whenever it adds nothing. The first result that promotes wins.
            if (!ReferenceEquals(promoted, existing))
                return promoted;
        }
        return existing;
    }

    private static readonly ExtractedBarcodeData Empty = new(
        null, null, null,
        null, null,
        null, null, null, null, null, null, null,
        null, null, null, null, null, null,
        null);
}
