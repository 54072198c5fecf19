namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Bounded MRZ OCR corrector for document types 1
/// (ID-1, 3 x 30 — wallet cards), 2 (ID-2, 2 x 36)
/// and 3 (TD-3, 2 x 44 — passports).
///
/// Procedure:
/// 1. Normalise the input: split lines, validate the grid, uppercase.
/// 2. Identify likely MRZ characters by confusion set or illegal-in-field
///    glyph detection; lock everything else.
/// 3. Generate candidate rewrites only by substituting those positions
///    with their confusion-set members (≤ MaxSubstitutions) or, in the
///    degenerate case of a glyph outside the known confusion sets,
///    substituting it with digits/letters allowed at that field.
/// 4. Return the candidates ordered by substitution count, so the caller
///    can check them against the ICAO 9303 check digits.
/// </summary>
internal static class MrzChecksumGuidedCorrector
{
    /// <summary>
    /// Hard cap on the number of character substitutions the corrector will
    /// consider in a single rewrite. Three is generous for real OCR failures
    /// — a wallet card with multiple flipped characters can have a 3-char
    /// error and remain reconcilable — and tight enough that the candidate
    /// space stays small enough to enumerate.
    /// </summary>
    internal const int MaxSubstitutions = 3;

    /// <summary>
    /// Hard cap on the number of candidates returned by the corrector, so
    /// downstream consumers see bounded output.
    /// </summary>
    internal const int MaxCandidates = 64;

    /// <summary>
    /// Confusion sets keyed by the character most likely to be misread.
    /// Mirrors the historical tolerant-path table so behaviour stays
    /// consistent for callers that previously relied on best-effort OCR.
    /// </summary>
    private static readonly Dictionary<char, char[]> Confusions = new()
    {
        ['O'] = ['0'],
        ['0'] = ['O'],
        ['I'] = ['1'],
        ['1'] = ['I'],
        ['B'] = ['8'],
        ['8'] = ['B'],
        ['S'] = ['5'],
        ['5'] = ['S'],
        ['Z'] = ['2'],
        ['2'] = ['Z'],
        ['G'] = ['6'],
        ['6'] = ['G'],
        ['Q'] = ['0'],
        ['D'] = ['0'],
    };

    /// <summary>
    /// Illegal-in-field glyph table — a small independent set of
    /// punctuation OCR commonly emits where an MRZ letter or digit was
    /// misread ("|" instead of "I", "!" instead of "1").
    /// </summary>
    private static readonly Dictionary<char, char[]> IllegalGlyphs = new()
    {
        ['|'] = ['1', 'I', '8', '7', '0', 'L'],
        ['!'] = ['I', '1'],
        ['/'] = ['1', 'I', '7'],
        ['\\'] = ['1', 'I'],
        [':'] = ['1', 'I'],
        [';'] = ['1', 'I'],
        ['['] = ['1', 'I', 'C'],
        [']'] = ['1', 'I'],
        ['{'] = ['1', 'C'],
        ['}'] = ['1', 'C'],
        ['\''] = ['1', 'I'],
        ['`'] = ['1', 'I'],
        ['"'] = ['1', 'I'],
        ['.'] = ['0'],
        [','] = ['0'],
        ['?'] = ['7', '2'],
        ['*'] = ['A', 'X'],
        ['#'] = ['H', '4'],
        ['$'] = ['S', '5'],
        ['%'] = ['X'],
        ['&'] = ['8', 'E'],
        ['@'] = ['0', 'A'],
        ['+'] = ['T', '4'],
        ['='] = ['E', 'H'],
        ['~'] = ['0', 'S'],
        ['^'] = ['A'],
        ['('] = ['C', '0'],
        [')'] = ['0', 'J'],
    };

    /// <summary>
    /// Returns up to <see cref="MaxCandidates"/> alternative MRZ strings,
    /// fewest substitutions first. Each entry is the MRZ grid joined with
    /// newlines.
    ///
    /// Empty set when the input is not a supported grid or contains no
    /// position worth substituting.
    ///
    /// Each candidate is bounded by <see cref="MaxSubstitutions"/> changes
    /// from the input: the search is exhaustive within that bound, so it
    /// terminates predictably even on dense glyph noise.
    /// </summary>
    public static IReadOnlyList<string> GenerateCandidates(string? rawMrzData)
    {
        // Null, empty or all-whitespace input yields no candidates rather than an exception.
        if (string.IsNullOrWhiteSpace(rawMrzData))
        {
            return Array.Empty<string>();
        }

        var lines = NormaliseLines(rawMrzData);
        // Slot kinds are indexed over the concatenated lines, so combined and slots always have
        // the same length once a shape matches.
        var slots = DescribeSlots(lines);
        if (slots is null)
        {
            // The grid did not describe any of the three supported shapes
            // (TD-1 3x30, TD-2 2x36, TD-3 2x44). Reject without trying.
            return Array.Empty<string>();
        }

        var combined = string.Concat(lines);
        // The confusion-driven set is tried first — those are OCR look-alike
        // pairs and most likely to describe the misread common to a typical
        // camera scan. The illegal-glyph set is the fallback: punctuation
        // OCR returns in a grid that obviously contained an MRZ letter or
        // digit, but where the rewrite target is ambiguous
        // (e.g. '|' could be '1', 'I', '8', '7', '0', or 'L').
        var slotsToFix = new List<(int position, char[] options)>();
        var illegalOptions = new List<(int position, char[] options)>();
        for (var idx = 0; idx < combined.Length; idx++)
        {
            var ch = combined[idx];
            var kind = slots[idx];
            // A position with no legal alternative for its field is locked and never changed by
            // any candidate.
            var options = ResolveOptions(ch, kind);
            if (options.Length == 0)
            {
                continue;
            }

            slotsToFix.Add((idx, options));
            // Options were already filtered to the field's alphabet, so an illegal position always
            // has at least one legal replacement here.
            if (IsIllegalForField(ch, kind))
            {
                illegalOptions.Add((idx, options));
            }
        }

        // Prefer positions that are illegal for their field: if at least one
        // such slot exists, drop the remaining (also-legal) confusion-set
        // substitutions out of the candidate stream so the cap below can
        // spend its budget on the worst slots.
        if (illegalOptions.Count > 0)
        {
            // Once any illegal glyph exists, legal confusion-set look-alikes are dropped entirely,
            // not just ranked lower.
            slotsToFix = illegalOptions;
        }

        if (slotsToFix.Count == 0)
        {
            return Array.Empty<string>();
        }

        // Order the positions by field-kind priority (check digits first),
        // then by position, so the cap below keeps the most telling slots.
        slotsToFix.Sort((a, b) =>
        {
            // Ties fall back to grid position, making the order and therefore the truncation
            // deterministic.
            var pa = Priority(slots[a.position]);
            var pb = Priority(slots[b.position]);
            var compare = pa.CompareTo(pb);
            return compare != 0 ? compare : a.position.CompareTo(b.position);
        });

        // Cap the candidate space so a noisy 88-character grid can't blow
        // the search up. With MaxSubstitutions=3 over the top 12 problematic
        // positions, the worst case is bounded. Each grid is kept at most
        // once via the seen-set.
        const int MaxProblematicPositions = 12;
        // Truncation keeps the first 12 after sorting, so check digits and dates survive while
        // later name or optional-data slots are dropped.
        if (slotsToFix.Count > MaxProblematicPositions)
        {
            slotsToFix = slotsToFix.GetRange(0, MaxProblematicPositions);
        }

        // The seen-set removes duplicate grids; the original grid is never emitted because zero
        // substitutions are rejected.
        var results = new List<(int substitutions, string grid)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Recursive enumeration. We visit every combination of replacing
        // up to MaxSubstitutions problematic characters in slotsToFix:
        // at each position we first recurse without changing it, then
        // with each of its options in turn.
        Enumerate(
            combined.ToCharArray(),
            slotsToFix,
            0,
            0,
            (buffer, substitutions) =>
            {
                // The unchanged input has zero substitutions and is skipped; the upper bound is
                // also enforced in Enumerate.
                if (substitutions < 1 || substitutions > MaxSubstitutions)
                {
                    return;
                }

                var candidate = JoinLines(new string(buffer), lines);
                if (!seen.Add(candidate))
                {
                    return;
                }

                results.Add((substitutions, candidate));
            });

        // The ordinal tiebreak keeps output stable for the same input, so the 64-candidate cut is
        // reproducible.
        results.Sort((a, b) =>
        {
            var c = a.substitutions.CompareTo(b.substitutions);
            return c != 0 ? c : string.CompareOrdinal(a.grid, b.grid);
        });

        if (results.Count > MaxCandidates)
        {
            results = results.GetRange(0, MaxCandidates);
        }

        return results.ConvertAll(r => r.grid);
    }

    private static void Enumerate(
        char[] buffer,
        List<(int position, char[] options)> positions,
        int index,
        int substitutions,
        Action<char[], int> consider)
    {
        // Bounds depth: with 12 positions of one option each, at most 1+12+66+220 = 299 grids are
        // visited.
        if (substitutions > MaxSubstitutions)
        {
            return;
        }

        if (index >= positions.Count)
        {
            consider(buffer, substitutions);
            return;
        }

        // Leaf: stop substituting at this position
        Enumerate(buffer, positions, index + 1, substitutions, consider);

        if (substitutions >= MaxSubstitutions)
        {
            return;
        }

        var (slot, options) = positions[index];
        var original = buffer[slot];
        foreach (var option in options)
        {
            // An option equal to the current character would count as a substitution without
            // changing anything.
            if (option == original)
            {
                continue;
            }

            buffer[slot] = option;
            Enumerate(buffer, positions, index + 1, substitutions + 1, consider);
            // The buffer is shared across the recursion, so each change is undone before the next
            // option is tried.
            buffer[slot] = original;
        }
    }

    /// <summary>
    /// True when the character is illegal in the field kind
    /// (letter where digit expected, punctuation outside the filler glyph,
    /// sex letter outside {M, F, X, &lt;}, ...). Illegal-in-field characters are
    /// the high-priority substitution targets: substituting them with an
    /// in-alphabet character is the only way to make per-field validation
    /// pass or the composite checksum reconcile.
    /// </summary>
    private static bool IsIllegalForField(char c, FieldKind kind) => kind switch
    {
        FieldKind.DigitOnly or FieldKind.CheckDigit => !char.IsDigit(c),
        FieldKind.AlphaOnly => !char.IsLetter(c) && c != '<',
        FieldKind.Sex => c != '<' && c != 'F' && c != 'M' && c != 'X',
        FieldKind.AlphaNumeric => !char.IsLetterOrDigit(c) && c != '<',
        _ => false,
    };

    /// <summary>
    /// The ICAO machine-readable character set is A-Z, 0-9 and the filler '&lt;'.
    /// </summary>
    private static bool IsIcaoAlphabet(char c) =>
        (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '<';

    private static char[] ResolveOptions(char ch, FieldKind kind)
    {
        // Confusion-set characters get options even when legal in the field, e.g. 'O' in a name
        // may become '0'.
        if (Confusions.TryGetValue(ch, out var confusion))
        {
            return FilterOptions(ch, confusion, kind);
        }

        if (!IsIllegalForField(ch, kind))
        {
            return Array.Empty<char>();
        }

        if (IllegalGlyphs.TryGetValue(ch, out var fallback))
        {
            return FilterOptions(ch, fallback, kind);
        }

        // Glyph outside the known OCR-confusion table but not ICAO-legal in
        // any case. Substitute with the field-appropriate filler set so the
        // rewrite consumer has at least one in-grammar digit/letter
        // choice. The substitutions stay bounded to a few characters.
        if (!IsIcaoAlphabet(ch))
        {
            // Unknown glyphs outside A-Z, 0-9 and '<' get generic options for their field kind.
            return FilterOptions(ch, DefaultIllegalSubs(kind), kind);
        }

        // Reached for a letter or digit that is in the alphabet but illegal here and has no
        // confusion entry, e.g. 'K' in a date; it stays locked.
        return Array.Empty<char>();
    }

    private static char[] DefaultIllegalSubs(FieldKind kind) => kind switch
    {
        FieldKind.DigitOnly or FieldKind.CheckDigit => ['1', '0', '8'],
        FieldKind.AlphaOnly => ['I', 'O', 'L'],
        FieldKind.Sex => ['M', 'F', '<'],
        _ => ['1', 'I', '0', '<'],
    };

    private static char[] FilterOptions(char original, char[] options, FieldKind kind)
    {
        var kept = new List<char>(options.Length);

        foreach (var option in options)
        {
            if (option == original)
            {
                continue;
            }

            // Only options legal for the slot's kind survive, so 'O' in a date offers '0' but '0'
            // in a country code offers nothing.
            bool legal = kind switch
            {
                FieldKind.DigitOnly or FieldKind.CheckDigit => char.IsDigit(option),
                FieldKind.AlphaOnly => char.IsLetter(option),
                FieldKind.Sex => option == '<' || option == 'F' || option == 'M' || option == 'X',
                FieldKind.AlphaNumeric => char.IsLetterOrDigit(option) || option == '<',
                _ => false,
            };

            if (legal)
            {
                kept.Add(option);
            }
        }

        return kept.ToArray();
    }

    /// <summary>
    /// Lowest priority = visited first. Check digits come first, then
    /// digit-only fields (dates), then alphanumeric fields (document
    /// numbers, names, optional data), then letter-only fields (country
    /// and nationality codes), and the sex field last.
    /// </summary>
    private static int Priority(FieldKind kind) => kind switch
    {
        FieldKind.CheckDigit => 0,
        FieldKind.DigitOnly => 1,
        FieldKind.AlphaNumeric => 2,
        FieldKind.AlphaOnly => 3,
        FieldKind.Sex => 4,
        _ => 5,
    };

    /// <summary>
    /// The enum is never read as a number; ordering comes from Priority.
    /// </summary>
    private enum FieldKind
    {
        DigitOnly,
        AlphaOnly,
        AlphaNumeric,
        Sex,
        CheckDigit,
    }

    /// <summary>
    /// Maps each MRZ character index to the field kind (per-slot semantics
    /// for the ICAO 9303 TD-1, TD-2 and TD-3 grids). Used to gate which
    /// confusion-set entries we may substitute in. Null when the grid
    /// matches none of these shapes.
    /// </summary>
    private static FieldKind[]? DescribeSlots(string[] lines)
    {
        // Shapes are checked on exact line counts and lengths after trimming; one extra or missing
        // character rejects the grid.
        if (lines.Length == 2 && lines[0].Length == 44 && lines[1].Length == 44)
        {
            return DescribeTd3();
        }

        if (lines.Length == 2 && lines[0].Length == 36 && lines[1].Length == 36)
        {
            return DescribeTd2();
        }

        if (lines.Length == 3 && lines[0].Length == 30 && lines[1].Length == 30 && lines[2].Length == 30)
        {
            return DescribeTd1();
        }

        return null;
    }

    /// <summary>
    /// Field shape for an ICAO 9303 TD-1 (ID-1, 3 x 30) record.
    ///
    /// Line 1: document code, country, document number, document-number check
    /// Line 2: date of birth, sex, expiry date, nationality, optional data
    /// Line 3: name (surname + given names) — 30 characters
    /// </summary>
    private static FieldKind[] DescribeTd1()
    {
        // 90 slots for 3 lines of 30; every index is assigned below, so no slot keeps the enum
        // default.
        var slots = new FieldKind[90];

        // Line 1 (chars 0-29)
        Fill(slots, 0, 2, FieldKind.AlphaNumeric);          // document code
        Fill(slots, 2, 3, FieldKind.AlphaOnly);             // issuing country
        Fill(slots, 5, 9, FieldKind.AlphaNumeric);          // document number
        // TD-1 keeps the document-number check digit on line 1 at index 14.
        slots[14] = FieldKind.CheckDigit;                   // document-number check
        Fill(slots, 15, 15, FieldKind.AlphaNumeric);        // optional 1

        // Line 2 (chars 30-59)
        const int L2 = 30;
        Fill(slots, L2, 6, FieldKind.DigitOnly);            // date of birth
        slots[L2 + 6] = FieldKind.CheckDigit;               // DOB check
        slots[L2 + 7] = FieldKind.Sex;                      // sex
        Fill(slots, L2 + 8, 6, FieldKind.DigitOnly);        // expiry date
        slots[L2 + 14] = FieldKind.CheckDigit;              // expiry check
        Fill(slots, L2 + 15, 3, FieldKind.AlphaOnly);       // nationality
        Fill(slots, L2 + 18, 11, FieldKind.AlphaNumeric);   // optional 2
        // Line 2 fields total 6+1+1+6+1+3+11+1 = 30, ending at the composite check.
        slots[L2 + 29] = FieldKind.CheckDigit;              // composite check (position 59)

        // Line 3 (chars 60-89)
        Fill(slots, 60, 30, FieldKind.AlphaNumeric);        // name (surname << given names)

        return slots;
    }

    /// <summary>
    /// Field shape for an ICAO 9303 TD-2 (ID-2, 2 x 36) record.
    /// Line 2 check digits sit at offsets 9 (document number), 19 (DOB),
    /// 27 (expiry) and 35 (composite).
    /// </summary>
    private static FieldKind[] DescribeTd2()
    {
        var slots = new FieldKind[72];

        // Line 1 (chars 0-35)
        Fill(slots, 0, 2, FieldKind.AlphaNumeric);          // document code
        Fill(slots, 2, 3, FieldKind.AlphaOnly);             // issuing country
        // The name runs to the end of line 1: 5 + 31 = 36.
        Fill(slots, 5, 31, FieldKind.AlphaNumeric);         // surname + given

        // Line 2 (chars 36-71)
        const int L2 = 36;
        Fill(slots, L2, 9, FieldKind.AlphaNumeric);         // document number
        slots[L2 + 9] = FieldKind.CheckDigit;               // document-number check
        Fill(slots, L2 + 10, 3, FieldKind.AlphaOnly);       // nationality
        Fill(slots, L2 + 13, 6, FieldKind.DigitOnly);       // date of birth
        slots[L2 + 19] = FieldKind.CheckDigit;              // DOB check
        slots[L2 + 20] = FieldKind.Sex;                     // sex
        Fill(slots, L2 + 21, 6, FieldKind.DigitOnly);       // expiry date
        slots[L2 + 27] = FieldKind.CheckDigit;              // expiry check
        Fill(slots, L2 + 28, 7, FieldKind.AlphaNumeric);    // optional data
        slots[L2 + 35] = FieldKind.CheckDigit;              // composite check

        return slots;
    }

    /// <summary>
    /// Field shape for an ICAO 9303 TD-3 (Passport, 2 x 44) record:
    /// line 1 = chars 0–43, line 2 = chars 44–87, composite check at 87.
    /// </summary>
    private static FieldKind[] DescribeTd3()
    {
        // 88 slots for 2 lines of 44; line 2 offsets start at 44.
        var slots = new FieldKind[88];

        // Line 1 (chars 0-43)
        Fill(slots, 0, 2, FieldKind.AlphaNumeric);          // document code
        Fill(slots, 2, 3, FieldKind.AlphaOnly);             // issuing country
        Fill(slots, 5, 39, FieldKind.AlphaNumeric);         // surname + given

        // Line 2 (chars 44-87)
        const int L2 = 44;
        Fill(slots, L2, 9, FieldKind.AlphaNumeric);         // document number
        slots[L2 + 9] = FieldKind.CheckDigit;               // document-number check
        Fill(slots, L2 + 10, 3, FieldKind.AlphaOnly);       // nationality
        Fill(slots, L2 + 13, 6, FieldKind.DigitOnly);       // date of birth
        slots[L2 + 19] = FieldKind.CheckDigit;              // DOB check
        slots[L2 + 20] = FieldKind.Sex;                     // sex
        Fill(slots, L2 + 21, 6, FieldKind.DigitOnly);       // expiry date
        slots[L2 + 27] = FieldKind.CheckDigit;              // expiry check
        // 14 optional characters occupy 72-85, leaving 86 and 87 for the two check digits.
        Fill(slots, L2 + 28, 14, FieldKind.AlphaNumeric);   // optional data
        slots[L2 + 42] = FieldKind.CheckDigit;              // personal-number check
        slots[L2 + 43] = FieldKind.CheckDigit;              // composite check (position 87)

        return slots;
    }

    private static void Fill(FieldKind[] slots, int start, int length, FieldKind kind)
    {
        for (var i = 0; i < length; i++)
        {
            slots[start + i] = kind;
        }
    }

    private static string[] NormaliseLines(string raw)
    {
        // Blank lines and those that trim to nothing are discarded, so stray line breaks do not
        // change the line count used for shape matching.
        var lines = raw.Split(['\r', '\n', '\u2028'], StringSplitOptions.RemoveEmptyEntries);
        var normalised = new List<string>(lines.Length);

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            // Uppercasing happens before lookup, so a lowercase 'o' is handled as 'O'.
            normalised.Add(trimmed.ToUpperInvariant());
        }

        return normalised.ToArray();
    }

    private static string JoinLines(string flat, string[] originalLines)
    {
        var cursor = 0;
        var rebuilt = new string[originalLines.Length];

        for (var i = 0; i < originalLines.Length; i++)
        {
            var length = originalLines[i].Length;
            // Rebuilds lines with the original lengths, valid because substitutions never change
            // the length.
            rebuilt[i] = flat.Substring(cursor, length);
            cursor += length;
        }

        // Output always uses '\n', whatever separators the input had.
        return string.Join("\n", rebuilt);
    }
}
