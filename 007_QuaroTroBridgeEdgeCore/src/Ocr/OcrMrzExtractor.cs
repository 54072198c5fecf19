using System.Text;
using System.Text.RegularExpressions;

namespace QuaroTro.Bridge.Edge.Core.Ocr;

/// <summary>
/// Finds ICAO 9303 machine-readable-zone text in OCR output. OCR lines are reduced to the MRZ
/// alphabet (A-Z, 0-9, '&lt;'), lines a few fillers short or long are fitted to the zone width, and
/// the result is handed to the MRZ decoder as newline-separated lines.
/// </summary>
public static class OcrMrzExtractor
{
    private const int Td1Length = 30;
    private const int Td2Length = 36;
    private const int Td3Length = 44;

    // A line within this many characters of a zone width is fitted (padded or trimmed of fillers).
    private const int FitSlack = 3;

    private static readonly Regex Td1First = new(@"^[ACI][A-Z<][A-Z<]{3}", RegexOptions.CultureInvariant);
    private static readonly Regex Td1Second = new(@"^\d{7}[MFX<]\d{7}", RegexOptions.CultureInvariant);
    private static readonly Regex Td1Third = new(@"^[A-Z<]+$", RegexOptions.CultureInvariant);

    /// <summary>Lines that could be a TD1 (ID card) zone line: about 30 characters with a filler.</summary>
    public static int CountNearTd1Lines(IEnumerable<TaggedOcrResult> results)
        => results.Where(r => r is not null).SelectMany(Lines).Count(IsNearTd1);

    /// <summary>The first complete zone read inside a single OCR result, or null.</summary>
    public static string? ExtractFromResults(TaggedOcrResult[] results)
    {
        foreach (var result in results)
        {
            if (result is null)
                continue;
            var block = FindBlock(Lines(result).ToList());
            if (block is not null)
                return block;
        }

        return null;
    }

    /// <summary>A complete zone whose lines were read across consecutive results (channels), or null.</summary>
    public static string? ExtractFromChannels(TaggedOcrResult[] results)
        => FindBlock(results.Where(r => r is not null).SelectMany(Lines).ToList());

    /// <summary>
    /// Rebuilds a TD1 zone from its three line shapes wherever they were read: the document line,
    /// the dates line and the name line, each taken from the first channel that produced it.
    /// </summary>
    public static string? RecoverTd1FromChannels(TaggedOcrResult[] results)
    {
        string? first = null, second = null, third = null;
        foreach (var line in results.Where(r => r is not null).SelectMany(Lines))
        {
            var fitted = Fit(line, Td1Length);
            if (fitted is null)
                continue;
            if (first is null && Td1First.IsMatch(fitted))
                first = fitted;
            else if (second is null && Td1Second.IsMatch(fitted))
                second = fitted;
            else if (third is null && fitted.Contains("<<") && Td1Third.IsMatch(fitted))
                third = fitted;
        }

        return first is not null && second is not null && third is not null
            ? string.Join("\n", first, second, third)
            : null;
    }

    /// <summary>Reduces an OCR line to the MRZ alphabet; spaces go, filler look-alikes become '&lt;'.</summary>
    internal static string NormalizeLine(string line)
    {
        var sb = new StringBuilder(line.Length);
        foreach (var c in line.ToUpperInvariant())
        {
            if (c is (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '<')
                sb.Append(c);
            else if (c is '«' or '‹' or '(' or '[' or '{')
                sb.Append('<');
        }

        return sb.ToString();
    }

    private static IEnumerable<string> Lines(TaggedOcrResult result)
        => (result.Text ?? string.Empty)
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(NormalizeLine)
            .Where(l => l.Length > 0);

    private static bool IsNearTd1(string line)
        => Math.Abs(line.Length - Td1Length) <= FitSlack && line.Contains('<');

    /// <summary>
    /// Fits a zone line to <paramref name="width"/>: a short line is padded with fillers, a long
    /// one loses trailing fillers. Null when it is too far off or has no filler at all.
    /// </summary>
    private static string? Fit(string line, int width)
    {
        if (!line.Contains('<') || Math.Abs(line.Length - width) > FitSlack)
            return null;
        if (line.Length < width)
            return line.PadRight(width, '<');
        if (line.Length > width)
        {
            var excess = line.Substring(width);
            return excess.All(c => c == '<') ? line.Substring(0, width) : null;
        }

        return line;
    }

    private static string? FindBlock(IReadOnlyList<string> lines)
    {
        for (var i = 0; i < lines.Count; i++)
        {
            foreach (var (width, count) in new[] { (Td3Length, 2), (Td2Length, 2), (Td1Length, 3) })
            {
                if (i + count > lines.Count)
                    continue;
                var block = new string[count];
                for (var k = 0; k < count; k++)
                {
                    block[k] = Fit(lines[i + k], width)!;
                    if (block[k] is null)
                        break;
                }

                if (block.All(l => l is not null))
                    return string.Join("\n", block);
            }
        }

        return null;
    }
}
