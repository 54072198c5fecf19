using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuaroTro.Bridge.Edge.Core.Identity
{
    /// <summary>
    /// A label-OCR attempt paired with how much identity it recovered. A
    /// <see cref="AamvaLabelOcrQuality.None"/> result carries no data.
    /// </summary>
    public sealed record AamvaLabelOcrResult(AamvaLabelOcrQuality Quality, ExtractedBarcodeData? Data);

    /// <summary>
    /// Fixed-schema recovery of license identity from AAMVA
    /// **labeled fields** in OCR text.
    ///
    /// A worn license still prints its identifiers in labelled form (DL/ID
    /// field 4d, issue 4a, expiration 4b). The extractor recovers them into a
    /// typed <see cref="ExtractedBarcodeData"/>.
    ///
    /// Acceptance contract:
    ///
    /// * **Partial** — at least one of (lastName, firstName, idNumber) OR a
    ///   DOB / expiration date.
    /// * **Full** — a DOB plus either a first and last name or an ID number.
    ///
    /// Anything weaker is dropped.
    /// </summary>
    public static partial class AamvaLabelOcrExtractor
    {
        // ------------------------------------------------------------------
        // Label patterns — anchored to the AAMVA field code that opens each
        // entry on a printed US license. "1", "2", "3"... are the standard
        // field designators.
        // ------------------------------------------------------------------

        // Anchored at the start of a line (after optional whitespace), with
        // whitespace between the marker and the value.

        [GeneratedRegex(@"^\s*1\s+(?<value>[A-Z][A-Z'\-]*(?:[ \t,][A-Z][A-Z'\-]*)*)\s*$", RegexOptions.CultureInvariant | RegexOptions.Multiline | RegexOptions.IgnoreCase)]
        private static partial Regex LabelLastName();

        /// <summary>
        /// Unlike field 1, given names are split only by spaces and tabs, because SplitGivenNames
        /// breaks them on spaces and tabs.
        /// </summary>
        [GeneratedRegex(@"^\s*2\s+(?<value>[A-Z][A-Z'\-]*(?:[ \t]+[A-Z][A-Z'\-]*)*)\s*$", RegexOptions.CultureInvariant | RegexOptions.Multiline | RegexOptions.IgnoreCase)]
        private static partial Regex LabelGivenNames();

        /// <summary>
        /// There is no line anchor here: the "3" only needs a word boundary, and the DOB label is
        /// optional.
        /// </summary>
        [GeneratedRegex(@"\b3\s*(?:DoB|DOB)?\s*(?<date>\d{1,2}/\d{1,2}/\d{2,4})\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
        private static partial Regex LabelDob();

        // Field 4b is the expiration, optionally followed by an EXP label.

        [GeneratedRegex(@"\b4b\s*(?:ExP|EXP|Exp)?\s*(?<date>\d{1,2}/\d{1,2}/\d{2,4})\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
        private static partial Regex LabelExpiration();

        // Field 4a is the ISSUE date. OCR frequently emits it as "4" (no
        // qualifier) because the letter is tiny; the negative lookahead keeps
        // it from colliding with field 4b / 4d.

        [GeneratedRegex(@"\b4(?![bdB])a?\s*(?:ISS|Iss|ss)?\s*(?<date>\d{1,2}/\d{1,2}/\d{2,4})\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
        private static partial Regex LabelIssue();

        // Field 4d on a US license is the driver's licence / ID number,
        // optionally preceded by a DLN label.

        [GeneratedRegex(@"\b4d\s*(?:DLN)?\s*(?<value>[A-Z0-9][A-Z0-9\-]{3,})\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
        private static partial Regex LabelIdNumber();

        // Field 8 is the residence address, anchored at line start so a stray
        // digit elsewhere on a line is not taken for the field marker.

        [GeneratedRegex(@"^\s*8\s+(?<value>.+?)\s*$", RegexOptions.CultureInvariant | RegexOptions.Multiline | RegexOptions.IgnoreCase)]
        private static partial Regex LabelAddress();

        // Field 15 is sex (M/F/X): the label "SEX" with a single letter
        // value.

        [GeneratedRegex(@"\b15\s*SEX\s*(?<value>[MFX])\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
        private static partial Regex LabelSex();

        // Generic date fallback. Match any MM/DD/YYYY (or two-digit year)
        // token.

        [GeneratedRegex(@"\b(?<month>0?[1-9]|1[0-2])/(?<day>0?[1-9]|[12]\d|3[01])/(?<year>\d{2,4})\b", RegexOptions.CultureInvariant)]
        private static partial Regex DateToken();

        /// <summary>
        /// The left half has no year and the right half has month or day plus year. Only this shape
        /// is considered for a merge.
        /// </summary>
        [GeneratedRegex(@"\b(?<left>\d{1,2}/\d{1,2})[:;.\s](?<right>\d{1,2}/\d{2,4})\b", RegexOptions.CultureInvariant)]
        private static partial Regex SplitDateToken();

        // A city line prints CITY, ST ZIP — the two-letter state shares the
        // line with the city, so no per-state matcher is needed.

        [GeneratedRegex(@"\b(?<city>[A-Z][A-Z \t\.]+),\s*(?<state>[A-Z]{2})\s+(?<zip>\d{5})(?:-\d{4})?\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
        private static partial Regex AddressCityLine();

        /// <summary>
        /// This pattern is case-sensitive, so a lowercase "st 12345" in the address is not read as
        /// a state.
        /// </summary>
        [GeneratedRegex(@"\b(?<state>[A-Z]{2})\s+\d{5}\b", RegexOptions.CultureInvariant)]
        private static partial Regex StateInAddress();

        /// <summary>
        /// This is used only when neither the address line ("ST 12345") nor a city line gives a state.
        /// </summary>
        [GeneratedRegex(@"\bbmv\.(?<state>[A-Z]{2})\.gov\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
        private static partial Regex StateInHeader();

        [GeneratedRegex(@"\b\d{5}(?:-\d{4})?\b", RegexOptions.CultureInvariant)]
        private static partial Regex PostalCode();

        /// <summary>
        /// Minimum year span between an <b>inferred</b> birth date and the
        /// document expiration. A genuine birth date must leave room for a
        /// full licence lifetime before expiry.
        /// </summary>
        internal const int MinInferredBirthToExpirationYears = 10;

        /// <summary>
        /// Read identity fields from raw OCR text using labeled AAMVA
        /// entries.
        /// </summary>
        public static AamvaLabelOcrResult Extract(string ocrText)
        {
            if (string.IsNullOrWhiteSpace(ocrText))
            {
                return new AamvaLabelOcrResult(AamvaLabelOcrQuality.None, null);
            }

            // Carriage returns become newlines so the Multiline "^"/"$" anchors in the line-start
            // labels see each OCR line. CRLF turns into an empty line, which none of the patterns
            // match. Split dates are rejoined first so that the labelled date patterns and the
            // generic date pass both see the repaired token.
            string normalized = RepairSplitDates(ocrText.Replace('\r', '\n'));

            string? lastName = MatchLabeledValue(normalized, LabelLastName());
            string? given = MatchLabeledValue(normalized, LabelGivenNames());
            var (firstName, middle) = SplitGivenNames(given);
            string? idNumber = MatchLabeledValue(normalized, LabelIdNumber());
            string? address = MatchLabeledValue(normalized, LabelAddress());
            string? sex = MatchLabeledValue(normalized, LabelSex());
            DateOnly? labeledDob = MatchLabeledDate(normalized, LabelDob());
            DateOnly? labeledExpiration = MatchLabeledDate(normalized, LabelExpiration());
            DateOnly? labeledIssue = MatchLabeledDate(normalized, LabelIssue());

            // The dates are deduplicated and sorted, so a date printed twice counts once in the
            // role inference, and read order has no effect.
            var dateCandidates = CollectDates(normalized);
            // Labelled dates take their roles first. Unlabelled tokens only fill the roles that
            // are still empty.
            var (birth, issue, expiration) = ResolveDateRoles(labeledDob, labeledIssue, labeledExpiration, dateCandidates);

            string? stateFromAddress = LiftState(normalized, address);
            string? normalizedAddress = BuildAddress(normalized, address, stateFromAddress);

            // This is an early exit before building the record. The same fields are checked again
            // by ClassifyQuality.
            if (string.IsNullOrWhiteSpace(lastName) &&
                string.IsNullOrWhiteSpace(firstName) &&
                string.IsNullOrWhiteSpace(idNumber) &&
                birth is null && expiration is null)
            {
                return new AamvaLabelOcrResult(AamvaLabelOcrQuality.None, null);
            }

            var data = new ExtractedBarcodeData(
                NullIfEmpty(firstName),
                NullIfEmpty(lastName),
                NullIfEmpty(middle),
                birth,
                expiration,
                NullIfEmpty(idNumber),
                NullIfEmpty(stateFromAddress),
                NullIfEmpty(normalizedAddress),
                null,
                NullIfEmpty(stateFromAddress),
                LiftPostal(normalizedAddress) ?? LiftPostal(normalized),
                null,
                NormalizeSex(sex),
                InferDocumentType(normalized),
                null,
                null,
                null,
                null,
                issue);

            // A result graded None never carries data, which keeps the contract stated on
            // AamvaLabelOcrResult.
            AamvaLabelOcrQuality quality = ClassifyQuality(data);
            if (quality is AamvaLabelOcrQuality.None)
            {
                return new AamvaLabelOcrResult(AamvaLabelOcrQuality.None, null);
            }

            return new AamvaLabelOcrResult(quality, data);
        }

        /// <summary>
        /// Strict "complete profile" gate: the data carries a DOB **plus**
        /// a first and last name **or** an ID number. Expiration is not
        /// required.
        /// </summary>
        public static bool IsFullIdentity(ExtractedBarcodeData? data)
        {
            if (data is null)
            {
                return false;
            }

            if (data.DateOfBirth is null)
            {
                return false;
            }

            // A single ID number is enough for Full. A name needs both first and last; a last name
            // alone leaves the result Partial.
            return (!string.IsNullOrWhiteSpace(data.LastName) && !string.IsNullOrWhiteSpace(data.FirstName)) ||
                   !string.IsNullOrWhiteSpace(data.IdNumber);
        }

        private static AamvaLabelOcrQuality ClassifyQuality(ExtractedBarcodeData data)
        {
            if (IsFullIdentity(data))
            {
                return AamvaLabelOcrQuality.Full;
            }

            if (!string.IsNullOrWhiteSpace(data.LastName) ||
                !string.IsNullOrWhiteSpace(data.FirstName) ||
                !string.IsNullOrWhiteSpace(data.IdNumber) ||
                data.DateOfBirth.HasValue || data.ExpirationDate.HasValue)
            {
                return AamvaLabelOcrQuality.Partial;
            }

            return AamvaLabelOcrQuality.None;
        }

        private static string? MatchLabeledValue(string text, Regex label)
        {
            Match match = label.Match(text);
            if (!match.Success)
            {
                return null;
            }

            // A capture that trims to nothing is reported as no match.
            string value = match.Groups["value"].Value.Trim();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        private static DateOnly? MatchLabeledDate(string text, Regex label)
        {
            Match match = label.Match(text);
            if (!match.Success)
            {
                return null;
            }

            // A labelled date that fails to parse yields null, so that role is left to inference
            // from the unlabelled dates.
            return TryParseDate(match.Groups["date"].Value);
        }

        /// <summary>
        /// Enumerate distinct calendar-date tokens in OCR order, then sort
        /// chronologically so OCR read order cannot invert birth/expiration
        /// assignment.
        /// </summary>
        private static List<DateOnly> CollectDates(string text)
        {
            var ordered = new List<DateOnly>(capacity: 6);
            // DateToken already limits the month to 1–12 and the day to 1–31. TryParseDate still
            // rejects impossible days such as 2/30.
            foreach (Match token in DateToken().Matches(text))
            {
                DateOnly? parsed = TryParseDate(token.Value);
                if (!parsed.HasValue)
                {
                    continue;
                }

                DateOnly date = parsed.Value;
                // List.Contains is linear, but the list holds only the few dates on one card.
                if (ordered.Contains(date))
                {
                    continue;
                }

                ordered.Add(date);
            }

            ordered.Sort();
            return ordered;
        }

        /// <summary>
        /// Assign unlabeled date tokens to the birth, issue and expiration
        /// roles. Labeled values are authoritative; of the remaining tokens
        /// the latest becomes the expiration, the earliest plausible one the
        /// birth date, and the latest left over the issue date.
        /// </summary>
        private static (DateOnly? Birth, DateOnly? Issue, DateOnly? Expiration) ResolveDateRoles(
            DateOnly? dobLabeled,
            DateOnly? issueLabeled,
            DateOnly? expLabeled,
            IReadOnlyList<DateOnly> chronological)
        {
            DateOnly? birth = dobLabeled;
            DateOnly? issue = issueLabeled;
            DateOnly? expiration = expLabeled;

            List<DateOnly> dateless = UnclaimedDates(chronological, birth, issue, expiration);

            // Infer the expiration first, while the pool is still full, so
            // the latest token is not taken as the birth date.
            if (expiration is null && dateless.Count >= 1)
            {
                // The pool is in ascending order, so the last element is the latest date.
                DateOnly largest = dateless[^1];
                bool dominatesIssue = (issue is { } issueCheck && largest > issueCheck) || (birth is { } dobCheck && largest > dobCheck);
                if (dateless.Count >= 2 || dominatesIssue)
                {
                    expiration = largest;
                    dateless.RemoveAt(dateless.Count - 1);
                }
            }

            // Accept the earliest remaining token as the birth date only if
            // the resulting (DOB, EXPIRATION) pair is lifetime-plausible.
            if (birth is null && dateless.Count >= 1)
            {
                DateOnly candidate = dateless[0];
                if (expiration is null || SpansPlausibleLifetime(candidate, expiration.Value))
                {
                    birth = candidate;
                    dateless.RemoveAt(0);
                }
            }

            // The issue date takes whatever is latest among the leftovers. It can only be a date
            // that neither the expiration step nor the birth step took.
            if (issue is null && dateless.Count >= 1)
            {
                issue = dateless[^1];
            }

            // This runs only when no expiration was labelled or inferred. It scans the full
            // chronological list, claimed dates included, for the first later date that shares the
            // birth month and day.
            if (birth is { } birthValue && expiration is null && chronological.Count >= 2)
            {
                foreach (DateOnly date in chronological)
                {
                    // Only a strictly later date counts, so the birth date itself is never taken
                    // as the expiration.
                    if (date <= birthValue || date.Month != birthValue.Month || date.Day != birthValue.Day)
                    {
                        continue;
                    }

                    // AAMVA expiration often falls on the holder's birthday
                    // in a later year.
                    expiration = date;
                    break;
                }
            }

            return (birth, issue, expiration);
        }

        /// <summary>
        /// Return every token in <paramref name="chronological"/> that no
        /// currently-claimed slot has taken possession of, preserving the
        /// chronological ordering.
        /// </summary>
        private static List<DateOnly> UnclaimedDates(
            IReadOnlyList<DateOnly> chronological,
            DateOnly? dob,
            DateOnly? issue,
            DateOnly? exp)
        {
            var unclaimed = new List<DateOnly>(chronological.Count);
            foreach (DateOnly candidate in chronological)
            {
                if (dob is { } dobValue && candidate == dobValue)
                {
                    continue;
                }

                if (issue is { } issueValue && candidate == issueValue)
                {
                    continue;
                }

                if (exp is { } expValue && candidate == expValue)
                {
                    continue;
                }

                unclaimed.Add(candidate);
            }

            return unclaimed;
        }

        private static bool SpansPlausibleLifetime(DateOnly candidateDob, DateOnly expiration)
        {
            // AddYears keeps the month and day. A Feb 29 birth date moves to Feb 28 in a non-leap
            // target year.
            return candidateDob.AddYears(MinInferredBirthToExpirationYears) <= expiration;
        }

        /// <summary>
        /// Rejoin a date that OCR split with a stray delimiter
        /// (e.g. `1/1:1/2024` → `1/11/2024`) before the canonical date pass.
        ///
        /// The halves are merged only when neither parses as a date on its
        /// own and the joined text does.
        /// </summary>
        internal static string RepairSplitDates(string text)
        {
            // Each match is two halves split by one stray delimiter, e.g. "1/1:1/2024" gives "1/1"
            // and "1/2024". Neither half parses alone, since both lack a three-part date, but the
            // joined "1/11/2024" does. If either half already parses, the match is left as it was,
            // so a real date next to another date is never glued to it.
            return SplitDateToken().Replace(text, m =>
            {
                string left = m.Groups["left"].Value;
                string right = m.Groups["right"].Value;
                if (TryParseDate(left) is not null || TryParseDate(right) is not null)
                {
                    return m.Value; // already a plausible standalone token
                }

                string merged = left + right;
                return TryParseDate(merged) is not null ? merged : m.Value;
            });
        }

        /// <summary>
        /// Compare two label-OCR results so the caller can keep the
        /// strongest one observed. Quality dominates (Full > Partial); when
        /// quality ties, the result with more populated fields wins.
        /// </summary>
        public static bool IsStronger(AamvaLabelOcrResult candidate, AamvaLabelOcrResult current)
        {
            // A candidate without data never replaces anything, even when the current result is
            // also empty.
            if (candidate.Data is null)
            {
                return false;
            }

            if (candidate.Quality != current.Quality)
            {
                // Quality is compared by the enum's numeric order, so that order must keep Full
                // above Partial above None.
                return candidate.Quality > current.Quality;
            }

            // The comparison is strict, so a tie in field count keeps the current result.
            return RecoveredFieldCount(candidate.Data) > RecoveredFieldCount(current.Data);
        }

        internal static int RecoveredFieldCount(ExtractedBarcodeData? data)
        {
            if (data is null)
            {
                return 0;
            }

            // Middle name, postal code and document type are not counted, so they never decide a
            // tie.
            string?[] textFields =
            {
                data.LastName,
                data.FirstName,
                data.IdNumber,
                data.State,
                data.Address,
                data.Sex
            };
            DateOnly?[] dateFields =
            {
                data.DateOfBirth,
                data.ExpirationDate,
                data.IssueDate
            };

            int count = textFields.Count(value => !string.IsNullOrWhiteSpace(value));
            count += dateFields.Count(value => value.HasValue);
            return count;
        }

        private static (string? First, string? Middle) SplitGivenNames(string? given)
        {
            if (string.IsNullOrWhiteSpace(given))
            {
                return (null, null);
            }

            // The first token is the first name and the rest are joined as the middle name. "ANNA
            // MARIE LOUISE" gives "ANNA" and "MARIE LOUISE".
            string[] tokens = given.SplitTrimmed([' ', '\t']);
            if (tokens.Length == 0)
            {
                return (null, null);
            }

            if (tokens.Length == 1)
            {
                return (tokens[0], null);
            }

            // AAMVA "Given Names" packs the first name and any middle names
            // into a single field; the first token is the first name and
            // everything else the middle name.
            return (tokens[0], string.Join(' ', tokens.AsSpan(1)));
        }

        private static string? LiftState(string fullText, string? addressLine)
        {
            // A missing address is matched as an empty string, which simply falls through to the
            // city line and header lookups.
            Match inAddress = StateInAddress().Match(addressLine ?? string.Empty);
            if (inAddress.Success)
            {
                return inAddress.Groups["state"].Value;
            }

            Match inCityLine = AddressCityLine().Match(fullText);
            if (inCityLine.Success)
            {
                return inCityLine.Groups["state"].Value;
            }

            Match inHeader = StateInHeader().Match(fullText);
            return inHeader.Success ? inHeader.Groups["state"].Value : null;
        }

        private static string? BuildAddress(string fullText, string? firstLine, string? state)
        {
            // Without a field 8 line there is no address at all, even if a city line exists
            // elsewhere.
            if (string.IsNullOrWhiteSpace(firstLine))
            {
                return null;
            }

            Match cityLine = AddressCityLine().Match(fullText);
            if (cityLine.Success)
            {
                string city = cityLine.Groups["city"].Value.Trim();
                // This skips the city when it begins with the first line's text, so the same text
                // is not repeated.
                if (!string.IsNullOrWhiteSpace(city) && !city.StartsWith(firstLine, StringComparison.OrdinalIgnoreCase))
                {
                    return $"{firstLine.Trim()}, {city}";
                }
            }

            return firstLine.Trim();
        }

        private static string? LiftPostal(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            Match match = PostalCode().Match(text);
            return match.Success ? match.Value : null;
        }

        private static string? NormalizeSex(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            // The label regex allows lowercase letters, so the value is uppercased. Anything other
            // than M, F or X yields null.
            char c = char.ToUpperInvariant(raw.Trim()[0]);
            return c is 'M' or 'F' or 'X' ? c.ToString() : null;
        }

        private static string? InferDocumentType(string text)
        {
            // ID is checked first, so text that contains both phrases is typed as ID.
            return text.Contains("IDENTIFICATION CARD", StringComparison.OrdinalIgnoreCase) ? "ID"
                 : text.Contains("DRIVER LICENSE", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("DRIVER'S LICENSE", StringComparison.OrdinalIgnoreCase) ? "DL"
                 : null;
        }

        private static DateOnly? TryParseDate(string raw)
        {
            // Two-digit years follow the invariant calendar's window, so "49" reads as 2049 and
            // "50" as 1950. Days and months may have one or two digits.
            return DateOnly.TryParseExact(
                raw.Trim(),
                ["M/d/yyyy", "MM/dd/yyyy", "M/d/yy", "MM/dd/yy"],
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateOnly parsed)
                ? parsed
                : null;
        }

        /// <summary>
        /// Whitespace-only values become null, and the rest are trimmed, so no record field holds
        /// blank text.
        /// </summary>
        private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
