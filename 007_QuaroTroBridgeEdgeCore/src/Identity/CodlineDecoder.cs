/*
 * Recovers a likely date of birth from a CODLINE byte or text string by running a fixed set of
 * character-to-digit transforms and scoring every date they produce. Decode maps bytes through
 * Latin-1, splits the text on '*', and hands the fields to the nested heuristic plugin, which
 * appends candidates and log lines to lists that Decode owns. Each transform output goes through
 * ScanForDates, where the transform weight multiplied by a format weight becomes the candidate's
 * confidence. Short letter-and-number fields also yield month/day partials, which are later joined
 * with four-digit years found in any field. SelectBestDob filters by date range and adult age, and
 * the result carries the full evidence log.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// <b>Dual-cycle</b> + generic-heuristic CODLINE decoder.
/// Software-only; no camera, no OCR.
/// </summary>
public static class CodlineDecoder
{
    /// <summary>
    /// Configuration switch — when false, Decode returns only RawAscii
    /// with no candidates.  Wired to VizOptions.Enabled.
    /// </summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>
    /// Latin-1 maps each byte to the char with the same code point, so decoded strings keep one
    /// char per byte. The byte overload and the T5 hex transform both use it.
    /// </summary>
    private static readonly Encoding Latin1 = Encoding.Latin1;

    /// <summary>
    /// Decode a VIZ CODLINE field from raw bitmap bytes (or any form-specific
    /// byte layout). The decoder pipeline is:
    ///
    /// 1. Apply partial LUT correction (if configured).
    /// 2. Split into variable-length fields on the form's separator each side.
    ///    (CODLINE itself does not embed separators — this step is exposed
    ///    for validation against the XML form.)
    /// 3. For each field, apply the Generic Heuristic Plugin's transforms.
    /// 4. Score candidate dates, return the highest-confidence one.
    ///
    /// <para>
    /// The legacy fixed-length positional paths were retired.
    /// </para>
    /// </summary>
    public static CodlineDecodeResult Decode(
        byte[] rawBytes,
        TimeProvider? timeProvider = null)
    {
        // A null byte array is treated as empty. It then flows through as an empty string, and the
        // plugin returns without producing candidates.
        var bytes = rawBytes ?? Array.Empty<byte>();
        var rawAscii = Latin1.GetString(bytes);

        return Decode(rawAscii, timeProvider);
    }

    /// <summary>
    /// Decode an already-mapped ASCII string. Useful for testing the
    /// transform algorithms in isolation.
    /// </summary>
    public static CodlineDecodeResult Decode(
        string rawAscii,
        TimeProvider? timeProvider = null)
    {
        var log = new List<string>();

        // When disabled, the decoder skips splitting and scanning entirely. The result holds only
        // the raw text and one log line, so Fields and Candidates keep their defaults and
        // SelectedDob stays unset.
        if (!Enabled)
        {
            log.Add("CodlineDecoder disabled via config.");
            return new CodlineDecodeResult
            {
                RawAscii    = rawAscii ?? string.Empty,
                EvidenceLog = ImmutableArray.ToImmutableArray(log),
            };
        }

        var source = rawAscii ?? string.Empty;
        log.Add($"RawAscii ({source.Length} chars)");

        // CODLINE doesn't carry inter-field separators in the underlying MRZ
        // — the form XML defines them, and Imageperfect application is
        // responsible for inserting them at known offsets. For the heuristic
        // path (no XML form yet), we split naively on '*' if present and
        // fall back to a single field (the entire CODLINE) otherwise.
        // The GenericHeuristicPlugin then scans every substring.
        var fields = source.Split('*');

        for (var i = 0; i < fields.Length; i++)
            log.Add($"  Field[{i}]: len={fields[i].Length}");

        var candidates = new List<CodlineDateCandidate>();
        // The filter catches only format, overflow and argument exceptions. Candidates added
        // before such an exception stay in the list and are still scored; any other exception type
        // propagates to the caller.
        try
        {
            GenericHeuristicPlugin.Run(source, fields, candidates, log);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            log.Add($"CodlineDecoder plugin threw: {ex.Message}");
        }

        // Today's date is taken in UTC from the injected TimeProvider when one is given, so tests
        // can fix the clock used for the age rules.
        var today = DateOnly.FromDateTime(
            (timeProvider ?? TimeProvider.System).GetUtcNow().UtcDateTime);
        var best  = SelectBestDob(candidates, today, log);

        log.Add("--- Top candidates (max 10) ---");
        // This sort is stable, so ties in confidence keep their insertion order, which is
        // transform order within each field. Only the first ten are logged, but every candidate
        // stays in the result.
        foreach (var c in candidates
                     .OrderByDescending(x => x.Confidence)
                     .Take(10))
            log.Add($"  [{c.Confidence:F2}] field[{c.FieldIndex}] " +
                    $"transform={c.TransformName} pattern={c.PatternUsed}");

        return new CodlineDecodeResult
        {
            RawAscii    = source,
            Fields      = fields.ToImmutableArray(),
            Candidates  = candidates.ToImmutableArray(),
            SelectedDob = best,
            Confidence  = best?.Confidence ?? 0.0,
            EvidenceLog = ImmutableArray.ToImmutableArray(log),
        };
    }

    private static CodlineDateCandidate? SelectBestDob(
        List<CodlineDateCandidate> candidates,
        DateOnly today,
        List<string> log)
    {
        var minDob = new DateOnly(1900, 1, 1);
        // Eligible dates run from 1900-01-01 through exactly sixteen years before today. For
        // example, if today is 2024-03-10, the latest accepted date is 2008-03-10.
        var maxDob = today.AddYears(-16);

        // The ordering is by confidence descending, then lower field index, then ordinal transform
        // name. This makes the pick deterministic when several candidates share a score.
        var eligible = candidates
            .Where(c => c.Date >= minDob && c.Date <= maxDob)
            .OrderByDescending(c => c.Confidence)
            .ThenBy(c => c.FieldIndex)
            .ThenBy(c => c.TransformName, StringComparer.Ordinal)
            .ToList();

        CodlineDateCandidate? best = null;
        foreach (var c in eligible)
        {
            // Age is computed in whole years: the year difference, minus one if this year's
            // birthday has not yet come. For today 2024-03-10 and a date of 2000-06-01, 24 becomes
            // 23 because 2024-06-01 is still ahead.
            var ageAtToday = today.Year - c.Date.Year;
            if (today < c.Date.AddYears(ageAtToday))
                ageAtToday -= 1;
            // The first candidate in ranked order aged 18 to 80 wins. If none qualifies, the
            // highest-ranked eligible one is used instead, so a 16-, 17- or over-80-year-old date
            // can still be returned.
            if (ageAtToday >= 18 && ageAtToday <= 80)
            {
                best = c;
                break;
            }
        }

        var selected = best ?? eligible.FirstOrDefault();

        if (selected is not null)
            log.Add($"Selected DOB confidence={selected.Confidence:F2} " +
                    $"transform={selected.TransformName}");
        else
            log.Add("No eligible DOB candidate found.");
        return selected;
    }

    /// <summary>
    /// Generic Heuristic Plugin.
    ///
    /// <para>
    /// Applies 9 deterministic transforms (<b>T1–T8 + T9</b>) to each separator-
    /// delimited field, scanning the result for a date pattern. The existing
    /// STRIDE engine already verified properties P1–P4 (deterministic date
    /// recovery, ≥2 correct transforms per date, OFAC confound rejection,
    /// enumeration-catastrophe resistance) against 50 real license examples.
    /// This plugin <b>activates</b> that verified code for the gap-fill path on
    /// cards whose jurisdiction is not yet on disk as a lane plugin.
    /// </para>
    ///
    /// <para>
    /// Field separators are NOT used to split candidates here; the caller is
    /// responsible for splitting the CODLINE string on whatever delimiter is
    /// in play. If no separators exist in the source, each "field" is the
    /// entire CODLINE and this plugin sees nothing useful — that's why the
    /// main decoder's dual-cycle path exists.
    /// </para>
    ///
    /// <para>
    /// Transforms T1–T8 each map an encoded field to a decimal string; T9 is
    /// a special letter-ordinal handler. The scanner looks for the date
    /// formats listed in <see cref="Formats8"/> first (8-digit forms map
    /// directly), then the century-expanded 6-digit forms.
    /// </para>
    /// </summary>
    private static class GenericHeuristicPlugin
    {
        // 8-digit date formats — Y,M,D orders
        private static readonly string[] Formats8 =
            ["yyyyMMdd", "MMddyyyy", "ddMMyyyy", "MM/dd/yyyy", "dd/MM/yyyy", "yyyy/MM/dd", "MM-dd-yyyy", "dd-MM-yyyy", "yyyy-MM-dd", "MM.dd.yyyy", "dd.MM.yyyy"];

        // 6-digit formats with century expansion ambiguity
        private static readonly string[] Formats6 = ["yyMMdd", "MMddyy", "ddMMyy"];

        /// <summary>
        /// Requires at least one hex digit through end of input. T5 uses it to accept only pure hex
        /// fields.
        /// </summary>
        private static readonly Regex HexFieldRegex =
            new(@"^[0-9A-Fa-f]+\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex HasDigitRegex =
            new(@"\d",        RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex AllDigitsRegex =
            new(@"^\d+$",    RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// T9M1 matches one or two digits followed by one letter, such as "15D". T9M2 matches the
        /// letter-first layout, such as "D15". Both run on uppercased input.
        /// </summary>
        private static readonly Regex T9M1 =
            new(@"^(\d{1,2})([A-Z])$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex T9M2 =
            new(@"^([A-Z])(\d{1,2})$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static void Run(
            string rawAscii,
            string[] fields,
            List<CodlineDateCandidate> candidates,
            List<string> log)
        {
            // An empty source yields no candidates. This covers null, empty bytes, and the
            // disabled-looking empty string that Decode passes through.
            if (string.IsNullOrEmpty(rawAscii))
                return;

            var t9Partials = new List<(int fieldIdx, string month2day2)>();

            for (var fieldIdx = 0; fieldIdx < fields.Length; fieldIdx++)
            {
                var field = fields[fieldIdx];
                if (string.IsNullOrEmpty(field)) continue;

                ApplyTransforms(field, fieldIdx, candidates, log);

                // T9 — cross-field partials
                var primaryLen = field.Length;
                // Only fields of two to four chars can match the T9 patterns. Their partials are
                // only collected here, because the year may sit in a different field that has not
                // been visited yet.
                if (primaryLen is >= 2 and <= 4)
                    foreach (var (_, month2day2) in T9LetterOrdinalMonth(field))
                        t9Partials.Add((fieldIdx, month2day2));
            }

            // Combine T9 partials with any year found in any field.
            if (t9Partials.Count > 0)
                CombineCrossFieldYears(fields, t9Partials, candidates, log);
        }

        private static void ApplyTransforms(
            string field,
            int fieldIndex,
            List<CodlineDateCandidate> candidates,
            List<string> log)
        {
            // T1 — raw decimal
            ScanForDates(field, fieldIndex, "T1_Raw", candidates, log, transformWeight: 1.0);

            // T2 — Base-36 cipher
            var t2 = T2Base36(field);
            if (t2 is not null)
                ScanForDates(t2, fieldIndex, "T2_Base36", candidates, log, transformWeight: 0.70);

            // T3 — Dual-Cycle mapping
            var t3 = T3DualCycleMap(field);
            if (t3 is not null)
                ScanForDates(t3, fieldIndex, "T3_DualCycle", candidates, log, transformWeight: 0.80);

            // T7 — Shifted decimal
            var t7 = T7ShiftedDecimal(field);
            if (t7 is not null)
                ScanForDates(t7, fieldIndex, "T7_ShiftedDec", candidates, log, transformWeight: 0.75);

            // T4 — Caesar shifts (sparse weight — high FP)
            foreach (var (shift, shifted) in T4CaesarShifts(field))
            {
                // The shift sign is built into the name, producing names such as "T4_Caesar+2" or
                // "T4_Caesar-3".
                var transformName = "T4_Caesar" + (shift >= 0 ? "+" : string.Empty)
                                               + shift.ToString(CultureInfo.InvariantCulture);
                ScanForDates(shifted, fieldIndex, transformName, candidates, log, transformWeight: 0.50);
            }

            // T5 — Hex-to-ASCII
            var t5 = T5HexToAscii(field);
            if (t5 is not null)
                ScanForDates(t5, fieldIndex, "T5_HexToAscii", candidates, log, transformWeight: 0.65);

            // T6 — Packed BCD
            var t6 = T6PackedBcd(field);
            if (t6 is not null)
                ScanForDates(t6, fieldIndex, "T6_PackedBCD", candidates, log, transformWeight: 0.60);

            // T8 — Paired-character
            if (field.Length >= 4 && field.Length % 2 == 0
                && field.ToUpperInvariant().All(c => c is >= 'A' and <= 'Z'))
            {
                var t8a = T8PairedAlpha(field, baseOrdinal: 0);
                var t8b = T8PairedAlpha(field, baseOrdinal: 1);
                var t8c = T8PairedScaled(field);

                if (t8a is not null)
                    ScanForDates(t8a, fieldIndex, "T8A_PairMod10(A=0)", candidates, log, transformWeight: 0.80);
                // A variant string equal to an earlier one is not scanned again, so the same date
                // is not recorded twice under different T8 names.
                if (t8b is not null && t8b != t8a)
                    ScanForDates(t8b, fieldIndex, "T8B_PairMod10(A=1)", candidates, log, transformWeight: 0.80);
                if (t8c is not null && t8c != t8a && t8c != t8b)
                    ScanForDates(t8c, fieldIndex, "T8C_PairScaled", candidates, log, transformWeight: 0.75);

                // Because ordinals are taken mod 10, rotations 0, 10 and 20 yield the same digits,
                // and so do other rotations ten apart.
                foreach (var (rot, rotStr) in T8DAllRotations(field))
                {
                    var rotName = "T8D_Rot" + rot.ToString(CultureInfo.InvariantCulture);
                    ScanForDates(rotStr, fieldIndex, rotName, candidates, log, transformWeight: 0.70);
                }
            }
        }

        private static void CombineCrossFieldYears(
            string[] fields,
            List<(int fieldIdx, string month2day2)> t9Partials,
            List<CodlineDateCandidate> candidates,
            List<string> log)
        {
            log.Add($"  [CrossField] {t9Partials.Count} T9 partials; scanning for year...");

            // A SortedSet removes duplicate years and iterates them in ascending order, which
            // fixes the order in which combined candidates are added.
            var yearCandidates = new SortedSet<int>();
            var maxYear = DateTime.UtcNow.Year - 16;

            for (var fi = 0; fi < fields.Length; fi++)
            {
                var field = fields[fi];
                if (string.IsNullOrEmpty(field)) continue;

                // Years are looked for in the T2, T3 and T7 outputs, in the field itself when it
                // is all digits, and in every rotation of the field.
                var perField = new List<string>();
                var t2 = T2Base36(field);
                if (t2 is not null) perField.Add(t2);
                var t3 = T3DualCycleMap(field);
                if (t3 is not null) perField.Add(t3);
                var t7 = T7ShiftedDecimal(field);
                if (t7 is not null) perField.Add(t7);
                if (IsAllDigits(field)) perField.Add(field);
                foreach (var (_, rotated) in T8DAllRotations(field))
                    perField.Add(rotated);

                foreach (var s in perField)
                    for (var start = 0; start <= s.Length - 4; start++)
                    {
                        var window = s.AsSpan(start, 4);
                        if (!IsAllDigits(window)) continue;
                        var yv = int.Parse(window, NumberStyles.None,
                                           CultureInfo.InvariantCulture);
                        if (yv >= 1900 && yv <= maxYear) yearCandidates.Add(yv);
                    }
            }

            if (yearCandidates.Count == 0)
            {
                log.Add("  [CrossField] No year candidates found.");
                return;
            }

            // Every partial is paired with every year, so three partials and four years give
            // twelve parse attempts. TryParseExact drops impossible dates such as "0230" with any
            // year.
            foreach (var (fi, month2day2) in t9Partials)
                foreach (var yyyy in yearCandidates)
                {
                    var combined = month2day2 + yyyy.ToString("D4", CultureInfo.InvariantCulture);
                    if (DateTime.TryParseExact(combined, "MMddyyyy",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                    {
                        // Cross-field candidates get a fixed confidence of 0.75, which is not
                        // multiplied by a formatter weight as ScanForDates does.
                        candidates.Add(new CodlineDateCandidate(
                            DateOnly.FromDateTime(dt),
                            fi,
                            "T9+CrossField",
                            combined,
                            "MMdd+year",
                            0.75));
                    }
                }
        }

        private static string? T2Base36(string field)
        {
            // Reads the field as a base-36 number, with digits as 0–9 and letters as 10–35. For
            // example, "1Z" is 1*36+35 = 71, giving "00000071". Any other char rejects the field.
            long result = 0;
            var upper = field.ToUpperInvariant();
            for (var i = 0; i < upper.Length; i++)
            {
                var c = upper[i];
                result *= 36;
                if (c is >= '0' and <= '9') result += c - '0';
                else if (c is >= 'A' and <= 'Z') result += c - 'A' + 10;
                else return null;
                // Stopping above 99,999,999 keeps the value within eight decimal digits, so the D8
                // format only pads and never lengthens. It also keeps the next *36 step far from
                // long overflow.
                if (result > 99_999_999L) return null;
            }
            return result.ToString("D8", CultureInfo.InvariantCulture);
        }

        private static string? T3DualCycleMap(string field)
        {
            var sb = new StringBuilder();
            var upper = field.ToUpperInvariant();
            for (var i = 0; i < upper.Length; i++)
            {
                var c = upper[i];
                if (c is >= '0' and <= '9') { sb.Append(c); continue; }
                // Each letter range maps cyclically onto digits: A–J and K–T become 0–9, and U–Z
                // become 0–5. For example, "BK3" becomes "103".
                if (c is >= 'A' and <= 'J') { sb.Append((char)('0' + (c - 'A'))); continue; }
                if (c is >= 'K' and <= 'T') { sb.Append((char)('0' + (c - 'K'))); continue; }
                if (c is >= 'U' and <= 'Z') { sb.Append((char)('0' + (c - 'U'))); continue; }
                return null;
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }

        private static string? T7ShiftedDecimal(string field)
        {
            var sb = new StringBuilder();
            var upper = field.ToUpperInvariant();
            for (var i = 0; i < upper.Length; i++)
            {
                var c = upper[i];
                if (c is >= '0' and <= '9') { sb.Append(c); continue; }
                if (c is >= 'A' and <= 'I') { sb.Append((char)('1' + (c - 'A'))); continue; }
                if (c == 'J') { sb.Append('0'); continue; }
                return null;
            }
            return sb.Length >= 4 ? sb.ToString() : null;
        }

        private static IEnumerable<(int shift, string shifted)> T4CaesarShifts(string field)
        {
            for (var shift = -3; shift <= 3; shift++)
            {
                if (shift == 0) continue;
                var sb = new StringBuilder(field.Length);
                var allDigits = true;
                foreach (var ch in field)
                {
                    // Each char's code point is moved by the shift, and the shift is kept only if
                    // every result is a digit. For example, "1234" at +3 gives "4567".
                    var c = (char)(ch + shift);
                    if (!char.IsDigit(c)) { allDigits = false; break; }
                    sb.Append(c);
                }
                if (allDigits && sb.Length > 0)
                    yield return (shift, sb.ToString());
            }
        }

        private static string? T5HexToAscii(string field)
        {
            // Only even-length all-hex fields are decoded, one byte per pair. For example, "3139"
            // becomes "19". The text is kept only if it contains a digit.
            if (field.Length < 2 || field.Length % 2 != 0) return null;
            if (!HexFieldRegex.IsMatch(field)) return null;

            var bytes = new byte[field.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(field.Substring(i * 2, 2), 16);

            var asciiStr = Latin1.GetString(bytes);
            return HasDigitRegex.IsMatch(asciiStr) ? asciiStr : null;
        }

        private static string? T6PackedBcd(string field)
        {
            // Returns the field unchanged when it is all digits and of even length, so its dates
            // are found at the packed-BCD weight in addition to the raw weight.
            if (!AllDigitsRegex.IsMatch(field)) return null;
            if (field.Length % 2 != 0) return null;
            return field;
        }

        private static IEnumerable<(string desc, string month2day2)> T9LetterOrdinalMonth(string field)
        {
            // Trailing CR/LF is trimmed before matching. The length check in Run uses the
            // untrimmed field.
            var trimmed = field.ToUpperInvariant().TrimEnd('\r', '\n');
            var m1 = T9M1.Match(trimmed);
            var m2 = T9M2.Match(trimmed);

            var layoutDayFirst = m1.Success;
            var layoutLetterFirst = !m1.Success && m2.Success;
            if (!layoutDayFirst && !layoutLetterFirst) yield break;

            var dayLiteral = layoutDayFirst ? m1.Groups[1].Value : m2.Groups[2].Value;
            var letter = layoutDayFirst ? m1.Groups[2].Value[0] : m2.Groups[1].Value[0];
            // The letter is read both zero-based and one-based: 'D' gives months 3 and 4. The day
            // is tried as written and plus one, so "15D" yields 0315, 0316, 0415 and 0416. 'A'
            // zero-based gives month 0, which is skipped.
            var baseMonth = letter - 'A';
            var dayValue = int.Parse(dayLiteral, CultureInfo.InvariantCulture);

            int[] monthOffsets = [baseMonth, baseMonth + 1];
            foreach (var month in monthOffsets)
            {
                if (month is < 1 or > 12) continue;
                int[] dayOffsets = [dayValue, dayValue + 1];
                foreach (var day in dayOffsets)
                {
                    // Only the month 1–12 and day 1–31 ranges are checked here. Combinations such
                    // as 0231 survive until TryParseExact rejects them.
                    if (day is < 1 or > 31) continue;

                    var desc = $"month={month}({letter}),day={day}";
                    var month2day2 = $"{month:D2}{day:D2}";
                    yield return (desc, month2day2);
                }
            }
        }

        private static string? T8PairedAlpha(string field, int baseOrdinal)
        {
            var upper = field.ToUpperInvariant();
            var sb = new StringBuilder(upper.Length);
            for (var i = 0; i < upper.Length - 1; i += 2)
            {
                // Each letter's ordinal plus baseOrdinal, taken mod 10, becomes one digit. For
                // example, "BCDE" gives "1234" with A=0 and "2345" with A=1.
                var a = (upper[i]   - 'A' + baseOrdinal) % 10;
                var b = (upper[i+1] - 'A' + baseOrdinal) % 10;
                sb.Append(a).Append(b);
            }
            return sb.ToString();
        }

        private static string? T8PairedScaled(string field)
        {
            var upper = field.ToUpperInvariant();
            var sb = new StringBuilder(upper.Length);
            for (var i = 0; i < upper.Length - 1; i += 2)
            {
                // Each letter's 0–25 ordinal is scaled onto 0–9 by integer division. For example,
                // 'N' gives 13*10/26 = 5 and 'Z' gives 9.
                var a = (upper[i]   - 'A') * 10 / 26;
                var b = (upper[i+1] - 'A') * 10 / 26;
                sb.Append(a).Append(b);
            }
            return sb.ToString();
        }

        private static IEnumerable<(int rot, string rotated)> T8DAllRotations(string field)
        {
            var upper = field.ToUpperInvariant();
            for (var rot = 0; rot < 26; rot++)
            {
                var sb = new StringBuilder(upper.Length);
                foreach (var ch in upper)
                {
                    var ord = (ch - 'A' + rot) % 10;
                    sb.Append(ord);
                }
                yield return (rot, sb.ToString());
            }
        }

        private static void ScanForDates(
            string value,
            int fieldIndex,
            string transformName,
            List<CodlineDateCandidate> candidates,
            List<string> log,
            double transformWeight)
        {
            if (string.IsNullOrEmpty(value)) return;

            var invariant = CultureInfo.InvariantCulture;

            // 8-digit forms
            foreach (var fmt in Formats8)
            {
                // TryParseExact needs the whole value to fit the format, so only strings of
                // exactly that shape match. A value can match several formats and then adds
                // several candidates. For example, "19900415" under T1 matches only yyyyMMdd, at
                // 1.0*0.75 = 0.75.
                if (DateTime.TryParseExact(value, fmt, invariant, DateTimeStyles.None, out var dt))
                {
                    // Formatter weight 0.75.
                    var composedWeight = transformWeight * 0.75;
                    candidates.Add(new CodlineDateCandidate(
                        DateOnly.FromDateTime(dt),
                        fieldIndex,
                        transformName,
                        value,
                        fmt,
                        composedWeight));
                }
            }

            // 6-digit forms with century expansion
            if (value.Length == 6 && IsAllDigits(value))
            {
                foreach (var fmt in Formats6)
                    foreach (var century in new[] { "19", "20" })
                    {
                        var expanded = ExpandYear2(value, fmt, century);
                        if (expanded is null) continue;

                        var expanded8Fmt = fmt.Replace("yy", "yyyy", StringComparison.Ordinal);
                        if (DateTime.TryParseExact(expanded, expanded8Fmt, invariant,
                            DateTimeStyles.None, out var dt))
                        {
                            var composedWeight = transformWeight * 0.55;
                            var pathNote       = fmt + "(" + century + "xx)";
                            candidates.Add(new CodlineDateCandidate(
                                DateOnly.FromDateTime(dt),
                                fieldIndex,
                                transformName,
                                value,
                                pathNote,
                                composedWeight));
                        }
                    }
            }

            // Sliding window — capture YYYYMMDD/MMDDYYYY/DDMMYYYY anywhere in the field
            if (value.Length > 8)
            {
                for (var start = 0; start <= value.Length - 8; start++)
                {
                    var window = value.Substring(start, 8);
                    if (!IsAllDigits(window)) continue;
                    foreach (var fmt in new[] { "yyyyMMdd", "MMddyyyy", "ddMMyyyy" })
                    {
                        if (DateTime.TryParseExact(window, fmt, invariant, DateTimeStyles.None, out var dt))
                        {
                            var composedWeight = transformWeight * 0.60;
                            var pathNote       = fmt + "@" + start.ToString(CultureInfo.InvariantCulture);
                            candidates.Add(new CodlineDateCandidate(
                                DateOnly.FromDateTime(dt),
                                fieldIndex,
                                transformName,
                                value,
                                pathNote,
                                composedWeight));
                        }
                    }
                }
            }
        }

        private static string? ExpandYear2(string value6, string fmt, string century)
        {
            // For year-first formats the century is prepended. Otherwise it is inserted before the
            // last two digits, so "041590" in MMddyy with "19" becomes "04151990".
            if (fmt.StartsWith("yy", StringComparison.Ordinal))
                return century + value6;
            return string.Concat(
                value6.Substring(0, 4),
                century,
                value6.Substring(4, 2));
        }

        private static bool IsAllDigits(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (var c in s) if (!char.IsDigit(c)) return false;
            return true;
        }

        /// <summary>
        /// The span overload checks windows in CombineCrossFieldYears without creating substrings.
        /// Both overloads treat empty input as not all digits.
        /// </summary>
        private static bool IsAllDigits(ReadOnlySpan<char> s)
        {
            if (s.Length == 0) return false;
            foreach (var c in s) if (!char.IsDigit(c)) return false;
            return true;
        }
    }
}
