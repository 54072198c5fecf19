/*
 * Sorts the OCR words of one license image into front, back or unknown layout. The front test
 * joins the words in the top fifth of the text area into one uppercase string and looks for title
 * words or the jurisdiction's name or code. The back test counts words that look like raw barcode
 * data. Front is tried first and also needs the caller's barcode evidence, so an image passing
 * both tests is a front.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaroTro.Bridge.Edge.Core.Ocr.Layout
{
    /// <summary>
    /// Classifies the image passed to OCR by its evidence. Legible top-band text plus a detected barcode
    /// is the front of the license; MRZ-style alphabet soup keyed to barcode vocabulary is the reverse.
    /// </summary>
    public sealed class OcrLayoutClassifier : IOcrLayoutClassifier
    {
        /// <summary>
        /// An image whose top band reads as a front but that has no barcode evidence falls through
        /// to the back test, and otherwise returns Unknown.
        /// </summary>
        public AamvaLayout Classify(IReadOnlyList<OcrWord> words, string jurisdictionCode, bool hasBarcodeEvidence)
        {
            if (words == null || words.Count == 0)
            {
                return AamvaLayout.Unknown;
            }

            var topBand = CollectTopBandText(words);

            if (LooksLikeDlFront(topBand, jurisdictionCode) && hasBarcodeEvidence)
            {
                return AamvaLayout.DL1Front;
            }

            if (LooksLikeBarcodeSide(words))
            {
                return AamvaLayout.DL1Back;
            }

            return AamvaLayout.Unknown;
        }

        private static string CollectTopBandText(IReadOnlyList<OcrWord> words)
        {
            // The largest bottom edge (Y plus H) over all words gives the extent of the text; the
            // band is its top 20 percent. A value of zero or below leaves no band, so the text is
            // empty.
            var top = words.Max(w => w.BoundingBox.Y + w.BoundingBox.H);
            if (top <= 0)
            {
                return string.Empty;
            }

            var topLimit = top * 0.20;
            // A word is in the band when its vertical center is at or above the limit: with an
            // extent of 1000 the limit is 200, so a box at Y 180 with H 30 (center 195) is in, and
            // one at Y 190 with H 30 (center 205) is out. Words are read by line, then left to
            // right.
            var parts = words
                .Where(w => w.BoundingBox.Y + w.BoundingBox.H / 2.0 <= topLimit)
                .OrderBy(w => w.LineIndex)
                .ThenBy(w => w.BoundingBox.X)
                .Select(w => w.Text.Trim().ToUpperInvariant());

            return string.Join(' ', parts);
        }

        private static bool LooksLikeDlFront(string topBandText, string jurisdictionCode)
        {
            if (string.IsNullOrWhiteSpace(topBandText))
            {
                return false;
            }

            // && binds tighter than ||, so this means DRIVER and LICENSE together, or either other
            // phrase alone; each is a substring of the whole joined band, so DRIVER and LICENSE
            // need not be adjacent.
            if (topBandText.Contains("DRIVER", StringComparison.Ordinal) &&
                topBandText.Contains("LICENSE", StringComparison.Ordinal)
                || topBandText.Contains("IDENTIFICATION", StringComparison.Ordinal)
                || topBandText.Contains("IDENTITY CARD", StringComparison.Ordinal))
            {
                return true;
            }

            var code = NormalizeJurisdictionCode(jurisdictionCode);
            if (code is null)
            {
                return false;
            }

            if (JurisdictionNames.TryGetValue(code, out var jurisdictionName) &&
                topBandText.Contains(jurisdictionName, StringComparison.Ordinal))
            {
                return true;
            }

            // The last resort is the bare code as a substring anywhere in the band, so "CA" also
            // matches inside a longer word.
            return topBandText.Contains(code, StringComparison.Ordinal);
        }

        private static bool LooksLikeBarcodeSide(IReadOnlyList<OcrWord> words)
        {
            var hits = 0;
            foreach (var word in words)
            {
                var text = word.Text.Trim().ToUpperInvariant();
                if (text.Length == 0)
                {
                    continue;
                }

                // Each word counts at most once even if it matches several patterns, and two
                // matching words are needed, so a lone "@ANSI" header is not enough.
                if (text.Contains("@ANSI", StringComparison.Ordinal) ||
                    text.StartsWith("DLDAQ", StringComparison.Ordinal) ||
                    text.StartsWith("DCS", StringComparison.Ordinal) ||
                    text.StartsWith("DAC", StringComparison.Ordinal) ||
                    text.StartsWith("DBB", StringComparison.Ordinal) ||
                    text.Contains("PDF417", StringComparison.Ordinal))
                {
                    hits++;
                    if (hits >= 2)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static string? NormalizeJurisdictionCode(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // Trimming and uppercasing let " ca" find the "CA" key and match against the
            // uppercased band.
            return value.Trim().ToUpperInvariant();
        }

        // Every state, plus DC and US territories, so that "CALIFORNIA" printed on a card whose header
        // words OCR does not separate (break-char dropouts, combined text nodes) still resolves. Keyed on
        // the two-letter code; Ordinal, like Contains.
        private static readonly IReadOnlyDictionary<string, string> JurisdictionNames =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["AL"] = "ALABAMA", ["AK"] = "ALASKA", ["AZ"] = "ARIZONA", ["AR"] = "ARKANSAS",
                ["CA"] = "CALIFORNIA", ["CO"] = "COLORADO", ["CT"] = "CONNECTICUT", ["DE"] = "DELAWARE",
                ["FL"] = "FLORIDA", ["GA"] = "GEORGIA", ["HI"] = "HAWAII", ["ID"] = "IDAHO",
                ["IL"] = "ILLINOIS", ["IN"] = "INDIANA", ["IA"] = "IOWA", ["KS"] = "KANSAS",
                ["KY"] = "KENTUCKY", ["LA"] = "LOUISIANA", ["ME"] = "MAINE", ["MD"] = "MARYLAND",
                ["MA"] = "MASSACHUSETTS", ["MI"] = "MICHIGAN", ["MN"] = "MINNESOTA", ["MS"] = "MISSISSIPPI",
                ["MO"] = "MISSOURI", ["MT"] = "MONTANA", ["NE"] = "NEBRASKA", ["NV"] = "NEVADA",
                ["NH"] = "NEW HAMPSHIRE", ["NJ"] = "NEW JERSEY", ["NM"] = "NEW MEXICO", ["NY"] = "NEW YORK",
                ["NC"] = "NORTH CAROLINA", ["ND"] = "NORTH DAKOTA", ["OH"] = "OHIO", ["OK"] = "OKLAHOMA",
                ["OR"] = "OREGON", ["PA"] = "PENNSYLVANIA", ["RI"] = "RHODE ISLAND", ["SC"] = "SOUTH CAROLINA",
                ["SD"] = "SOUTH DAKOTA", ["TN"] = "TENNESSEE", ["TX"] = "TEXAS", ["UT"] = "UTAH",
                ["VT"] = "VERMONT", ["VA"] = "VIRGINIA", ["WA"] = "WASHINGTON", ["WV"] = "WEST VIRGINIA",
                ["WI"] = "WISCONSIN", ["WY"] = "WYOMING", ["DC"] = "DISTRICT OF COLUMBIA", ["PR"] = "PUERTO RICO",
                ["VI"] = "VIRGIN ISLANDS", ["GU"] = "GUAM", ["MP"] = "NORTHERN MARIANA ISLANDS", ["AS"] = "AMERICAN SAMOA",
            };
    }
}
