/*
 * Scores the header structure of an AAMVA-style barcode payload that contains the "ANSI " marker,
 * and skips military-format cards and payloads without that marker. EvaluateAsync picks the raw
 * text, calls Analyze, and wraps the result in a FraudCheckResult with a non-negative configured
 * weight and JSON detail. Analyze moves one cursor through the header from left to right: a
 * six-digit IIN, a two-digit version, two extra characters from version 2 on, a two-digit entry
 * count, then the ten-character subfile designators read by ReadDesignators. Each structural
 * violation adds a fixed penalty, and the total is clamped to 0–100. Notes are recorded but add
 * nothing to the score.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

public sealed class AamvaStructureFraudCheck : IFraudCheck
{
    private readonly IOptions<ScannerOptions> _scannerOptions;
    private readonly ILogger<AamvaStructureFraudCheck> _logger;

    /// <summary>
    /// Analyze places its cursor right after this marker, so the IIN must follow its trailing space
    /// directly.
    /// </summary>
    internal const string FileTypeMarker = "ANSI ";
    internal const int MaxKnownAamvaVersion = 10;
    internal const int DesignatorLength = 10;
    /// <summary>
    /// Caps how many designators are read when the declared count is missing, below 1 or above this
    /// value, so the loop stays bounded whatever count the payload declares.
    /// </summary>
    internal const int MaxDesignatorsScanned = 32;
    /// <summary>
    /// Each violation type adds its penalty at most once. The largest possible combination,
    /// 45+45+30+25+25+10 = 180, is clamped to 100 by Analyze.
    /// </summary>
    internal const float ScoreSubfileOverlapsHeader = 45;
    internal const float ScoreSubfileRangesOverlap = 45;
    internal const float ScoreEntryCountMismatch = 30;
    internal const float ScoreMalformedEntryCount = 25;
    internal const float ScoreMissingIdentitySubfile = 25;
    internal const float ScoreSubfileZeroLength = 25;
    internal const float ScoreMalformedIin = 20;
    internal const float ScoreUnknownVersion = 10;
    /// <summary>
    /// Notes appear in DetailJson but never change the score.
    /// </summary>
    internal const string NoteNoComplianceIndicator = "no_compliance_indicator";
    internal const string NotePayloadTruncated = "payload_truncated";

    public AamvaStructureFraudCheck(IOptions<ScannerOptions> scannerOptions, ILogger<AamvaStructureFraudCheck> logger)
    {
        _scannerOptions = scannerOptions;
        _logger = logger;
    }

    public string Name => "AamvaStructure";

    public Task<FraudCheckResult> EvaluateAsync(FraudCheckContext context, CancellationToken ct)
    {
        // Returns NotApplicable for military-format data, blank payloads and payloads without the
        // marker, so only payloads that carry the marker are analyzed.
        if (context.BarcodeData?.MilitaryCardFormat != null)
            return Task.FromResult(FraudCheckResult.NotApplicable);

        // Captured raw text takes priority over the decoded barcode's RawData.
        var raw = context.Captured.RawBarcodeData ?? context.BarcodeData?.RawData;
        if (string.IsNullOrWhiteSpace(raw))
            return Task.FromResult(FraudCheckResult.NotApplicable);

        if (raw.IndexOf(FileTypeMarker, StringComparison.Ordinal) < 0)
            return Task.FromResult(FraudCheckResult.NotApplicable);

        ct.ThrowIfCancellationRequested();

        var analysis = Analyze(raw);
        // A negative configured weight becomes 0.
        var weight = MathF.Max(0, _scannerOptions.Value.AamvaStructureFraudCheckWeight);

        // Logs only when something was flagged, so payloads with no violations produce no log
        // line.
        if (analysis.Violations.Count > 0)
        {
            _logger.LogDebug(
                "AAMVA structure: score={Score:F0} violations=[{Violations}] jurisdiction={Jurisdiction}",
                analysis.Score,
                string.Join(",", analysis.Violations),
                context.Jurisdiction?.Code ?? "unknown");
        }

        // Structural problems raise the score but never set a hard fail. A payload that reaches
        // this point is always reported as applicable.
        return Task.FromResult(new FraudCheckResult(
            analysis.Score,
            weight,
            IsApplicable: true,
            IsDemoCardSentinel: false,
            DetailJson: SerializeDetail(analysis),
            HasHardFail: false));
    }

    /// <summary>
    /// Precondition: raw contains the marker. If it did not, IndexOf would return -1 and the cursor
    /// would start at index 4.
    /// </summary>
    internal static AamvaStructureAnalysis Analyze(string raw)
    {
        var violations = new List<string>();
        var notes = new List<string>();
        float score = 0;

        // The '@' must sit within the first five characters; otherwise only a note is added.
        var complianceIndicatorEnd = raw.IndexOf('@');
        if (complianceIndicatorEnd < 0 || complianceIndicatorEnd > 4)
            notes.Add(AamvaStructureFraudCheck.NoteNoComplianceIndicator);

        var ansiPos = raw.IndexOf(FileTypeMarker, StringComparison.Ordinal) + FileTypeMarker.Length;

        // A missing or non-digit IIN stops parsing, because every later field is located relative
        // to it. The result then has score 20 and no version or designators.
        var iin = Slice(raw, ansiPos, 6);
        if (iin is null || !AllAsciiDigits(iin))
        {
            violations.Add("malformed_iin");
            score += ScoreMalformedIin;
            return new AamvaStructureAnalysis(
                Math.Clamp(score, 0, 100),
                violations,
                notes,
                Iin: null,
                Version: null,
                DeclaredEntries: 0,
                ParsedDesignators: 0);
        }

        ansiPos += 6;

        var versionTok = Slice(raw, ansiPos, 2);
        // Version text that is cut off or not all digits becomes null, which counts as unknown.
        // For example, "08" parses to 8 and passes, while "11" exceeds 10 and is flagged.
        int? version = versionTok is not null && AllAsciiDigits(versionTok)
            ? int.Parse(versionTok, CultureInfo.InvariantCulture)
            : null;

        if (version is null or > MaxKnownAamvaVersion)
        {
            violations.Add("unknown_aamva_version");
            score += ScoreUnknownVersion;
        }

        ansiPos += 2;

        // A null version compares false here, so no extra characters are skipped when the version
        // is unreadable.
        if (version >= 2)
            ansiPos += 2;

        var entryCountTok = Slice(raw, ansiPos, 2);
        int? declaredEntries = entryCountTok is not null && AllAsciiDigits(entryCountTok)
            ? int.Parse(entryCountTok, CultureInfo.InvariantCulture)
            : null;

        ansiPos += 2;

        var designatorStart = ansiPos;
        // Designators are read even when the count is unreadable, up to the 32-entry cap.
        var designators = ReadDesignators(raw, designatorStart, declaredEntries);

        // A null or zero count is malformed. Otherwise the parsed count must match the declared
        // one: declaring 3 when the third slice has a non-digit offset gives 2 parsed and adds 30.
        // A declared count above 32 always mismatches, since at most 32 are read.
        if (declaredEntries is null or < 1)
        {
            violations.Add("malformed_entry_count");
            score += ScoreMalformedEntryCount;
        }
        else if (designators.Count != declaredEntries)
        {
            violations.Add("entry_count_mismatch");
            score += ScoreEntryCountMismatch;
        }

        if (designators.Count > 0)
        {
            // Offsets are absolute positions in raw, so any subfile starting before the end of the
            // designator table overlaps the header. For example, designatorStart 21 with 2
            // designators gives defaultStart 41, so an offset of 30 is flagged.
            var defaultStart = designatorStart + designators.Count * DesignatorLength;
            if (designators.Any(d => d.Offset < defaultStart))
            {
                violations.Add("subfile_overlaps_header");
                score += ScoreSubfileOverlapsHeader;
            }

            if (designators.Any(d => d.Length <= 0))
            {
                violations.Add("subfile_zero_length");
                score += ScoreSubfileZeroLength;
            }

            if (HasOverlappingRanges(designators))
            {
                violations.Add("subfile_ranges_overlap");
                score += ScoreSubfileRangesOverlap;
            }

            // At least one subfile must be typed DL or ID, compared case-sensitively.
            var hasIdentitySubfile = designators.Any(d =>
                string.Equals(d.Type, "DL", StringComparison.Ordinal)
                || string.Equals(d.Type, "ID", StringComparison.Ordinal));

            if (!hasIdentitySubfile)
            {
                violations.Add("no_identity_subfile");
                score += ScoreMissingIdentitySubfile;
            }

            // A subfile that extends past the end of raw only earns a note, such as offset 41 with
            // length 300 in a 200-character payload.
            var payloadEnd = designators.Max(d => d.Offset + d.Length);
            if (payloadEnd > raw.Length)
                notes.Add(NotePayloadTruncated);
        }

        return new AamvaStructureAnalysis(
            Math.Clamp(score, 0, 100),
            violations,
            notes,
            iin,
            version,
            declaredEntries ?? 0,
            designators.Count);
    }

    /// <summary>
    /// Zero-length ranges are excluded because they are scored separately. After sorting by offset,
    /// each range is compared with the one before it. For example, (30,10) then (35,5) overlap
    /// because 35 &lt; 40, while (30,10) then (40,5) only touch and pass.
    /// </summary>
    private static bool HasOverlappingRanges(List<SubfileDesignator> designators)
    {
        var ordered = designators
            .Where(d => d.Length > 0)
            .OrderBy(d => d.Offset)
            .ThenBy(d => d.Length)
            .ToList();

        for (var i = 1; i < ordered.Count; i++)
        {
            var prevEnd = ordered[i - 1].Offset + ordered[i - 1].Length;
            if (ordered[i].Offset < prevEnd)
                return true;
        }

        return false;
    }

    private static List<SubfileDesignator> ReadDesignators(string raw, int start, int? declaredEntries)
    {
        var designators = new List<SubfileDesignator>();
        // Reads exactly the declared count when it is between 1 and 32, and otherwise reads up to
        // 32.
        var maxEntries = (declaredEntries is > 0 and <= MaxDesignatorsScanned) ? declaredEntries!.Value : MaxDesignatorsScanned;

        for (var i = 0; i < maxEntries; i++)
        {
            var slice = Slice(raw, start + i * DesignatorLength, DesignatorLength);
            // Reading stops at the first slice that runs past the end, has a non-digit offset or
            // length, or has a non-alphanumeric type, so later entries are never seen.
            if (slice is null)
                break;

            // Each ten-character designator holds two type characters, a four-digit offset and a
            // four-digit length.
            var type = slice[..2];
            var offsetToken = slice.Substring(2, 4);
            var lenToken = slice.Substring(6, 4);

            if (!AllAsciiDigits(lenToken) || !AllAsciiDigits(offsetToken))
                break;

            if (!char.IsLetterOrDigit(type[0]) || !char.IsLetterOrDigit(type[1]))
                break;

            var length = int.Parse(lenToken, CultureInfo.InvariantCulture);
            var offset = int.Parse(offsetToken, CultureInfo.InvariantCulture);
            designators.Add(new SubfileDesignator(type, offset, length));
        }

        return designators;
    }

    private static string? Slice(string value, int start, int length)
    {
        // Returns null instead of throwing when the requested range runs off either end.
        if (start < 0 || start + length > value.Length)
            return null;

        return value.Substring(start, length);
    }

    private static bool AllAsciiDigits(string value)
    {
        foreach (var ch in value)
        {
            if (ch is < '0' or > '9')
                return false;
        }

        // An empty string does not count as digits.
        return value.Length > 0;
    }

    private static string SerializeDetail(AamvaStructureAnalysis analysis) => JsonSerializer.Serialize(new
    {
        analysis.Score,
        analysis.Violations,
        analysis.Notes,
        analysis.Iin,
        analysis.Version,
        analysis.DeclaredEntries,
        analysis.ParsedDesignators
    });

    internal readonly record struct SubfileDesignator(string Type, int Offset, int Length);

    internal sealed record AamvaStructureAnalysis(
        float Score,
        IReadOnlyList<string> Violations,
        IReadOnlyList<string> Notes,
        string? Iin,
        int? Version,
        int DeclaredEntries,
        int ParsedDesignators);
}
