/*
 * Finds where a known identity value (name, city, postal code, ID number, date or sex) appears
 * among OCR words and returns one hit with its raw and normalized text, a similarity score, a
 * confidence and a bounding box. Each public Find method passes a field-specific search to
 * SearchWithZoneFallback, which runs it first on the words inside the layout zone for that field
 * and then, if that finds nothing, on all words. Name, city, ID and postal searches drop blank or
 * low-confidence words, group the rest by line, and slide windows of adjacent words along each
 * line ordered by X. Each window is normalized and scored by EvaluateCandidate, and PickBetter
 * keeps the winner. Dates and sex are matched one token at a time instead of by windows.
 */
using System.Globalization;
using System.Drawing;
using System.Text.RegularExpressions;
using QuaroTro.Bridge.Edge.Core.Ocr.Layout;

namespace QuaroTro.Bridge.Edge.Core.Scoring.OcrFieldSearch;

public sealed class OcrFieldSearch : IOcrFieldSearch
{
    /// <summary>
    /// Matches text that is nothing but one two- or three-digit group repeated at least twice with
    /// whitespace between, such as "12 12" or "123 123 123". "12 13" does not match because the
    /// backreference must repeat the same digits.
    /// </summary>
    private static readonly Regex RepeatedShortDigitPairRegex = new(
        "^(\\d{2,3})(?:\\s+\\1)+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// An ID window can join up to four adjacent words, so an ID that OCR split into as many as
    /// four pieces can still be matched whole.
    /// </summary>
    private const int MaxIdWordsPerCandidate = 4;

    /// <summary>
    /// Name windows span up to three words, and windows whose normalized text has fewer than 3
    /// letters are discarded. Unlike the other finders, fieldCode defaults to Unknown here.
    /// </summary>
    public OcrSearchHit? FindName(string target, IReadOnlyList<Ocr.OcrWord> words, int confidenceFloor, double similarityThreshold, AamvaLayout layout = AamvaLayout.Unknown, Size? imageSize = null, AamvaFieldCode fieldCode = AamvaFieldCode.Unknown)
    {
        return SearchWithZoneFallback(words, layout, imageSize, fieldCode, scopedWords =>
            FindBestTextMatch(target, scopedWords, confidenceFloor, similarityThreshold, NormalizeName, maxWordsPerCandidate: 3, minNormalizedLength: 3));
    }

    /// <summary>
    /// Uses the name normalizer with a minimum of 2 characters, so two-letter fragments still count
    /// as candidates.
    /// </summary>
    public OcrSearchHit? FindCity(string target, IReadOnlyList<Ocr.OcrWord> words, int confidenceFloor, double similarityThreshold, AamvaLayout layout = AamvaLayout.Unknown, Size? imageSize = null, AamvaFieldCode fieldCode = AamvaFieldCode.City)
    {
        return SearchWithZoneFallback(words, layout, imageSize, fieldCode, scopedWords =>
            FindBestTextMatch(target, scopedWords, confidenceFloor, similarityThreshold, NormalizeName, maxWordsPerCandidate: 3, minNormalizedLength: 2));
    }

    public OcrSearchHit? FindZip(string target, IReadOnlyList<Ocr.OcrWord> words, int confidenceFloor, double similarityThreshold, AamvaLayout layout = AamvaLayout.Unknown, Size? imageSize = null, AamvaFieldCode fieldCode = AamvaFieldCode.PostalCode)
    {
        return SearchWithZoneFallback(words, layout, imageSize, fieldCode, scopedWords =>
            FindBestZipMatch(target, scopedWords, confidenceFloor, similarityThreshold));
    }

    public OcrSearchHit? FindIdNumber(string target, IReadOnlyList<Ocr.OcrWord> words, int confidenceFloor, double similarityThreshold, AamvaLayout layout = AamvaLayout.Unknown, Size? imageSize = null, AamvaFieldCode fieldCode = AamvaFieldCode.IdNumber)
    {
        return SearchWithZoneFallback(words, layout, imageSize, fieldCode, scopedWords =>
            FindIdNumberCore(target, scopedWords, confidenceFloor, similarityThreshold));
    }

    /// <summary>
    /// Date matching takes no similarity threshold, because scores are fixed at 1.0 for an exact
    /// match or 0.7 for a near match.
    /// </summary>
    public OcrSearchHit? FindDate(DateOnly? target, IReadOnlyList<Ocr.OcrWord> words, int confidenceFloor, AamvaLayout layout = AamvaLayout.Unknown, Size? imageSize = null, AamvaFieldCode fieldCode = AamvaFieldCode.DateOfBirth)
    {
        return SearchWithZoneFallback(words, layout, imageSize, fieldCode, scopedWords =>
            FindDateCore(target, scopedWords, confidenceFloor));
    }

    public OcrSearchHit? FindSex(string target, IReadOnlyList<Ocr.OcrWord> words, int confidenceFloor, AamvaLayout layout = AamvaLayout.Unknown, Size? imageSize = null, AamvaFieldCode fieldCode = AamvaFieldCode.Sex)
    {
        return SearchWithZoneFallback(words, layout, imageSize, fieldCode, scopedWords =>
            FindSexCore(target, scopedWords, confidenceFloor));
    }

    /// <summary>
    /// A non-null zone result is returned even if the full word list holds a higher-scoring match.
    /// Only a null zone result, or no usable zone, leads to the full search. In that case the zone
    /// words are searched again as part of the whole list.
    /// </summary>
    private static OcrSearchHit? SearchWithZoneFallback(
        IReadOnlyList<Ocr.OcrWord> words,
        AamvaLayout layout,
        Size? imageSize,
        AamvaFieldCode fieldCode,
        Func<IReadOnlyList<Ocr.OcrWord>, OcrSearchHit?> search)
    {
        var zoneScoped = FilterWordsToZone(words, layout, imageSize, fieldCode);
        if (zoneScoped is { Count: > 0 })
        {
            var zoneMatch = search(zoneScoped);
            if (zoneMatch is not null)
            {
                return zoneMatch;
            }
        }

        return search(words);
    }

    /// <summary>
    /// Returns null rather than an empty list whenever scoping is impossible or keeps no words, so
    /// the caller goes straight to the full search.
    /// </summary>
    private static List<Ocr.OcrWord>? FilterWordsToZone(
        IReadOnlyList<Ocr.OcrWord> words,
        AamvaLayout layout,
        Size? imageSize,
        AamvaFieldCode fieldCode)
    {
        if (words is null || words.Count == 0)
        {
            return null;
        }

        if (imageSize is null)
        {
            return null;
        }

        if (!AamvaZoneMap.TryGetZone(layout, fieldCode, out var zone))
        {
            return null;
        }

        var imageSizeValue = imageSize.Value;
        var filtered = words
            .Where(w => zone.ContainsCenter(w.BoundingBox, imageSizeValue))
            .ToList();
        return filtered.Count == 0 ? null : filtered;
    }

    /// <summary>
    /// Scores every window of 1 to 4 adjacent words on each line. For example, a line of 5 words
    /// yields 4+4+3+2+1 = 14 windows. Normalized candidates shorter than 4 characters are dropped.
    /// </summary>
    private static OcrSearchHit? FindIdNumberCore(
        string target,
        IReadOnlyList<Ocr.OcrWord> words,
        int confidenceFloor,
        double similarityThreshold)
    {
        var filtered = FilterAndOrder(words, confidenceFloor);
        if (filtered.Count == 0)
        {
            return null;
        }

        var normalizedTarget = NormalizeId(target);
        if (string.IsNullOrEmpty(normalizedTarget))
        {
            return null;
        }

        OcrSearchHit? best = null;
        // Windows never cross line boundaries. Within a line, words are re-sorted by X so a window
        // always joins left-to-right neighbours.
        var byLine = filtered
            .GroupBy(w => w.LineIndex)
            .OrderBy(g => g.Key);

        foreach (var lineGroup in byLine)
        {
            var lineWords = lineGroup.OrderBy(w => w.BoundingBox.X).ToArray();
            for (var start = 0; start < lineWords.Length; start++)
            {
                for (var window = 1; window <= MaxIdWordsPerCandidate && start + window <= lineWords.Length; window++)
                {
                    var candidate = EvaluateCandidate(normalizedTarget, lineWords.AsSpan(start, window).ToArray(),
                        similarityThreshold, NormalizeId, minNormalizedLength: 4);
                    best = PickBetter(best, candidate);
                }
            }
        }

        return best;
    }

    private static OcrSearchHit? FindDateCore(DateOnly? target, IReadOnlyList<Ocr.OcrWord> words, int confidenceFloor)
    {
        if (target is null)
        {
            return null;
        }

        var filtered = FilterAndOrder(words, confidenceFloor);
        if (filtered.Count == 0)
        {
            return null;
        }

        var normalizedDateTarget = target.Value;
        // The target is rendered in three layouts. For 1990-03-07 these are "03/07/1990",
        // "03-07-1990" and "1990-03-07". A trimmed word equal to one of them scores 1.0.
        var norm0 = normalizedDateTarget.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        var norm1 = normalizedDateTarget.ToString("MM-dd-yyyy", CultureInfo.InvariantCulture);
        var norm2 = normalizedDateTarget.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        OcrSearchHit? best = null;
        // Each word is judged alone, so a date that OCR split across several words is not matched.
        foreach (var word in filtered)
        {
            var raw = word.Text.Trim();
            if (raw.Equals(norm0, StringComparison.Ordinal)
                || raw.Equals(norm1, StringComparison.Ordinal)
                || raw.Equals(norm2, StringComparison.Ordinal))
            {
                var hit = new OcrSearchHit(raw, raw, 1.0, word.Confidence, word.BoundingBox);
                best = PickBetter(best, hit);
                continue;
            }

            // Near match: the token parses in one of the same layouts, month and day agree, and
            // the year is off by at most 2. For a 1990 target, "03/07/1992" scores 0.7 and
            // "03/07/1993" is rejected.
            if (TryParseDateToken(raw, out var parsed)
                && parsed.Month == normalizedDateTarget.Month
                && parsed.Day == normalizedDateTarget.Day
                && Math.Abs(parsed.Year - normalizedDateTarget.Year) <= 2)
            {
                var hit = new OcrSearchHit(raw, raw, 0.7, word.Confidence, word.BoundingBox);
                best = PickBetter(best, hit);
            }
        }

        return best;
    }

    /// <summary>
    /// Returns the first qualifying word in line-then-X order, not a best-scored one. The direct
    /// check compares the uppercased word with "M", "F" or "X" without normalizing it, so "MALE"
    /// alone does not match. "MALE" does match when it follows a "SEX" label, because the word
    /// after the label is normalized.
    /// </summary>
    private static OcrSearchHit? FindSexCore(string target, IReadOnlyList<Ocr.OcrWord> words, int confidenceFloor)
    {
        var filtered = FilterAndOrder(words, confidenceFloor);
        if (filtered.Count == 0)
        {
            return null;
        }

        var normalizedSex = NormalizeSex(target);
        if (string.IsNullOrEmpty(normalizedSex))
        {
            return null;
        }

        for (var i = 0; i < filtered.Count; i++)
        {
            var word = filtered[i];
            var token = word.Text.Trim().ToUpperInvariant();
            if (token == normalizedSex)
            {
                return new OcrSearchHit(word.Text, normalizedSex, 1.0, word.Confidence, word.BoundingBox);
            }

            // The word after "SEX" is the next entry in the flattened list, which may sit on the
            // following line.
            if (token == "SEX" && i + 1 < filtered.Count)
            {
                var nextToken = NormalizeSex(filtered[i + 1].Text);
                if (nextToken == normalizedSex)
                {
                    var next = filtered[i + 1];
                    return new OcrSearchHit(next.Text, normalizedSex, 1.0, next.Confidence, next.BoundingBox);
                }
            }
        }

        return null;
    }

    private static OcrSearchHit? FindBestZipMatch(
        string target,
        IReadOnlyList<Ocr.OcrWord> words,
        int confidenceFloor,
        double similarityThreshold)
    {
        var filtered = FilterAndOrder(words, confidenceFloor);
        if (filtered.Count == 0)
        {
            return null;
        }

        var normalizedTarget = NormalizeZip(target);
        if (string.IsNullOrEmpty(normalizedTarget))
        {
            return null;
        }

        // The similarity fallback for postal codes never accepts less than 0.6, whatever threshold
        // the caller passes.
        var strictZipThreshold = Math.Max(similarityThreshold, 0.6);
        OcrSearchHit? best = null;
        var byLine = filtered.GroupBy(w => w.LineIndex).OrderBy(g => g.Key);
        foreach (var lineGroup in byLine)
        {
            var lineWords = lineGroup.OrderBy(w => w.BoundingBox.X).ToArray();
            for (var start = 0; start < lineWords.Length; start++)
            {
                // Windows of one or two words cover forms like "12345" and "12345 6789".
                // NormalizeZip keeps only the first five digits, so ZIP+4 text compares as five
                // digits.
                for (var window = 1; window <= 2 && start + window <= lineWords.Length; window++)
                {
                    var candidateWords = lineWords.AsSpan(start, window).ToArray();
                    var candidateRaw = string.Join(" ", candidateWords.Select(w => w.Text.Trim()));
                    if (IsRepeatedShortDigitPair(candidateRaw))
                    {
                        continue;
                    }

                    // A threshold of 0.0 lets EvaluateCandidate return any candidate that meets
                    // the length rule. Acceptance is then decided by IsAcceptableZipCandidate.
                    var candidate = EvaluateCandidate(normalizedTarget, candidateWords, 0.0, NormalizeZip, minNormalizedLength: 5);
                    if (candidate is null || !IsAcceptableZipCandidate(candidate.NormalizedText, normalizedTarget, candidate.Similarity, strictZipThreshold))
                    {
                        continue;
                    }

                    best = PickBetter(best, candidate);
                }
            }
        }

        return best;
    }

    internal static bool IsRepeatedShortDigitPair(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        return RepeatedShortDigitPairRegex.IsMatch(raw.Trim());
    }

    /// <summary>
    /// Rejects candidates under 5 digits and accepts exact matches. It also accepts any candidate
    /// sharing the target's first three digits, regardless of similarity. For target 12345, "12399"
    /// passes on its prefix. "92345" passes on similarity: distance 1 over length 5 gives 0.8,
    /// which meets a threshold of 0.6.
    /// </summary>
    private static bool IsAcceptableZipCandidate(string normalizedCandidate, string normalizedTarget, double similarity, double effectiveThreshold)
    {
        if (string.IsNullOrEmpty(normalizedCandidate) || normalizedCandidate.Length < 5)
        {
            return false;
        }

        if (string.Equals(normalizedCandidate, normalizedTarget, StringComparison.Ordinal))
        {
            return true;
        }

        if (normalizedTarget.Length >= 3 && normalizedCandidate.Length >= 3 &&
            string.Equals(normalizedTarget[..3], normalizedCandidate[..3], StringComparison.Ordinal))
        {
            return true;
        }

        return similarity >= effectiveThreshold;
    }

    private static OcrSearchHit? FindBestTextMatch(
        string target,
        IReadOnlyList<Ocr.OcrWord> words,
        int confidenceFloor,
        double similarityThreshold,
        Func<string, string?> normalizer,
        int maxWordsPerCandidate,
        int minNormalizedLength)
    {
        var filtered = FilterAndOrder(words, confidenceFloor);
        if (filtered.Count == 0)
        {
            return null;
        }

        var normalizedTarget = normalizer(target);
        if (string.IsNullOrEmpty(normalizedTarget))
        {
            return null;
        }

        OcrSearchHit? best = null;
        var byLine = filtered
            .GroupBy(w => w.LineIndex)
            .OrderBy(g => g.Key);

        foreach (var lineGroup in byLine)
        {
            var lineWords = lineGroup.OrderBy(w => w.BoundingBox.X).ToArray();
            for (var start = 0; start < lineWords.Length; start++)
            {
                for (var window = 1; window <= maxWordsPerCandidate && start + window <= lineWords.Length; window++)
                {
                    var hitCandidate = EvaluateCandidate(normalizedTarget, lineWords.AsSpan(start, window).ToArray(),
                        similarityThreshold, normalizer, minNormalizedLength);
                    best = PickBetter(best, hitCandidate);
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Scores in steps: an exact normalized match gives 1.0 and containment either way gives 0.99.
    /// Otherwise the score is 1 minus the Levenshtein distance over the longer length. "JON SMITH"
    /// against "JOHN SMITH" has distance 1 and length 10, giving 0.9. Containment lets a single
    /// word such as "SMITH" score 0.99 against "JOHN SMITH", so the minimum length is what keeps
    /// very short fragments out.
    /// </summary>
    private static OcrSearchHit? EvaluateCandidate(string normalizedTarget, IReadOnlyList<Ocr.OcrWord> words, double similarityThreshold, Func<string, string?> normalizer, int minNormalizedLength)
    {
        var raw = string.Join(" ", words.Select(w => w.Text.Trim()));
        var normalized = normalizer(raw);
        if (string.IsNullOrEmpty(normalized))
        {
            return null;
        }

        if (normalized.Length < minNormalizedLength)
        {
            return null;
        }

        if (string.Equals(normalized, normalizedTarget, StringComparison.Ordinal))
        {
            return BuildHit(words, raw, normalized, 1.0);
        }

        if (normalizedTarget.Contains(normalized, StringComparison.Ordinal)
            || normalized.Contains(normalizedTarget, StringComparison.Ordinal))
        {
            return BuildHit(words, raw, normalized, 0.99);
        }

        var distance = LevenshteinDistance(normalizedTarget, normalized);
        var maxLen = Math.Max(normalizedTarget.Length, normalized.Length);
        var similarity = maxLen == 0 ? 1.0 : 1.0 - (double)distance / maxLen;
        if (similarity < similarityThreshold)
        {
            return null;
        }

        return BuildHit(words, raw, normalized, similarity);
    }

    private static OcrSearchHit BuildHit(IReadOnlyList<Ocr.OcrWord> words, string raw, string normalized, double similarity)
    {
        // The hit takes the weakest word's confidence and the union of all word boxes. Boxes
        // (10,5,20,8) and (35,6,15,9) give minX 10, minY 5, right 50 and bottom 15, so the result
        // is (10,5,40,10).
        var minConfidence = words.Min(w => w.Confidence);
        var minX = words.Min(w => w.BoundingBox.X);
        var minY = words.Min(w => w.BoundingBox.Y);
        var maxRight = words.Max(w => w.BoundingBox.X + w.BoundingBox.W);
        var maxBottom = words.Max(w => w.BoundingBox.Y + w.BoundingBox.H);
        var bbox = new Ocr.OcrRect(minX, minY, Math.Max(0, maxRight - minX), Math.Max(0, maxBottom - minY));
        return new OcrSearchHit(raw, normalized, similarity, minConfidence, bbox);
    }

    /// <summary>
    /// Higher similarity wins. Similarities within 1e-7 of each other are treated as ties, and a
    /// tie goes to the higher confidence. On a full tie the earlier hit is kept, which is the one
    /// earlier in line-then-X order.
    /// </summary>
    private static OcrSearchHit? PickBetter(OcrSearchHit? current, OcrSearchHit? candidate)
    {
        if (candidate is null)
        {
            return current;
        }

        if (current is null)
        {
            return candidate;
        }

        if (candidate.Similarity > current.Similarity)
        {
            return candidate;
        }

        if (Math.Abs(candidate.Similarity - current.Similarity) < 1e-7 && candidate.Confidence > current.Confidence)
        {
            return candidate;
        }

        return current;
    }

    /// <summary>
    /// The floor is clamped to 0..100, so a floor of 150 keeps only words with confidence of at
    /// least 100. Blank words are always removed. Ordering by line, then X, gives every search the
    /// same reading order.
    /// </summary>
    private static List<Ocr.OcrWord> FilterAndOrder(IReadOnlyList<Ocr.OcrWord> words, int confidenceFloor)
    {
        if (words is null || words.Count == 0)
        {
            return [];
        }

        var clamped = Math.Clamp(confidenceFloor, 0, 100);
        return words
            .Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Confidence >= clamped)
            .OrderBy(w => w.LineIndex)
            .ThenBy(w => w.BoundingBox.X)
            .ToList();
    }

    /// <summary>
    /// Uppercases the value and removes everything except A–Z and whitespace, then collapses runs
    /// of spaces. "O'Brien, Jr." becomes "OBRIEN JR". Accented letters are removed, so "José"
    /// becomes "JOS".
    /// </summary>
    private static string? NormalizeName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim().ToUpperInvariant();
        normalized = Regex.Replace(normalized, @"[^A-Z\s]", string.Empty);
        normalized = Regex.Replace(normalized, @"\s+", " ").Trim();
        return normalized.Length == 0 ? null : normalized;
    }

    /// <summary>
    /// Keeps digits only. Fewer than five digits are returned as they are, and such values later
    /// fail the five-character minimum in the zip search.
    /// </summary>
    private static string? NormalizeZip(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var digits = Regex.Replace(value, @"[^\d]", string.Empty);
        if (digits.Length == 0)
        {
            return null;
        }

        if (digits.Length < 5)
        {
            return digits;
        }

        return digits[..5];
    }

    private static string? NormalizeId(string? value)
    {
        return IdentityValueNormalizer.NormalizeId(value);
    }

    /// <summary>
    /// Maps "1" or anything starting with M to "M", and "2" or anything starting with F to "F". "X"
    /// stays "X", and any other value gives null.
    /// </summary>
    private static string? NormalizeSex(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim().ToUpperInvariant();
        if (normalized is "1" || normalized.StartsWith('M'))
        {
            return "M";
        }

        if (normalized is "2" || normalized.StartsWith('F'))
        {
            return "F";
        }

        if (normalized == "X")
        {
            return "X";
        }

        return null;
    }

    private static bool TryParseDateToken(string token, out DateOnly parsed)
    {
        return DateOnly.TryParseExact(
                   token,
                   ["MM/dd/yyyy", "MM-dd-yyyy", "yyyy-MM-dd"],
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.None,
                   out parsed);
    }

    /// <summary>
    /// Uses two rolling rows instead of a full matrix. After each row the arrays swap, so prev
    /// always holds the last completed row and prev[bLen] is the answer. For example, "KITTEN" and
    /// "SITTING" give 3.
    /// </summary>
    private static int LevenshteinDistance(string a, string b)
    {
        if (string.IsNullOrEmpty(a))
        {
            return b?.Length ?? 0;
        }

        if (string.IsNullOrEmpty(b))
        {
            return a.Length;
        }

        var aLen = a.Length;
        var bLen = b.Length;
        var dp = new int[bLen + 1];
        var prev = new int[bLen + 1];
        for (var j = 0; j <= bLen; j++)
        {
            prev[j] = j;
        }

        for (var i = 1; i <= aLen; i++)
        {
            dp[0] = i;
            for (var j = 1; j <= bLen; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                dp[j] = Math.Min(
                    Math.Min(dp[j - 1] + 1, prev[j] + 1),
                    prev[j - 1] + cost);
            }

            (dp, prev) = (prev, dp);
        }

        return prev[bLen];
    }
}
