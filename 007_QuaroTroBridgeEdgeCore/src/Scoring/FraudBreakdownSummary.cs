/*
 * Turns fraud-check breakdown rows and review reasons into short staff-facing text. RankApplicable
 * is the shared core. It keeps applicable rows whose score × weight is positive, sorts them by
 * that product (largest first), and cuts the list to topCount. TopContributingLines renders each
 * ranked row as an indented line, and FormatAuditLine joins the ranked rows into one audit string.
 * StaffCheckPrompts merges review reasons and ranked checks into one deduplicated list capped at
 * topCount. No state is kept between calls.
 */
using System.Globalization;
using QuaroTro.Bridge.Edge.Core.Decision;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

/// <summary>
/// UI-only rollup of <see cref="FraudCheckBreakdown"/> ranked by
/// <c>score × weight</c> (descending). The doorman dialog shows the top
/// <see cref="DefaultTopCount"/> contributing lines.
/// </summary>
public static class FraudBreakdownSummary
{
    public const int DefaultTopCount = 3;

    public static IReadOnlyList<string> TopContributingLines(
        IReadOnlyList<FraudCheckBreakdown>? breakdown,
        int topCount = DefaultTopCount)
    {
        // A null or empty list, or a topCount of zero or less, returns an empty result before any
        // ranking is done.
        if (breakdown is null || breakdown.Count == 0 || topCount <= 0)
            return Array.Empty<string>();

        var ranked = RankApplicable(breakdown, topCount);
        if (ranked.Count == 0)
            return Array.Empty<string>();

        var lines = new List<string>(ranked.Count);
        foreach (var row in ranked)
            lines.Add(FormatLine(row));
        return lines;
    }

    /// <summary>
    /// Debug audit tail: <c>top: us_state 40.0×0.10, visual_forensics 32.1×0.20</c>.
    /// Empty when no ranked rows.
    /// </summary>
    public static string FormatAuditLine(
        IReadOnlyList<FraudCheckBreakdown>? breakdown,
        int topCount = DefaultTopCount)
    {
        // A null breakdown becomes an empty ranking, so the method returns string.Empty.
        var ranked = breakdown is null
            ? new List<RankedRow>()
            : RankApplicable(breakdown, topCount);
        if (ranked.Count == 0)
            return string.Empty;

        var sb = new System.Text.StringBuilder("top: ");
        for (var i = 0; i < ranked.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            var r = ranked[i];
            // A row named us_state with score 40 and weight 0.1 appends "us_state 40.0×0.10". The
            // invariant culture keeps '.' as the decimal separator whatever the machine locale.
            sb.Append(r.Name)
              .Append(' ')
              .Append(r.Score.ToString("F1", CultureInfo.InvariantCulture))
              .Append('×')
              .Append(r.Weight.ToString("F2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    private static List<RankedRow> RankApplicable(
        IReadOnlyList<FraudCheckBreakdown> breakdown,
        int topCount)
    {
        var rows = new List<RankedRow>(breakdown.Count);
        foreach (var row in breakdown)
        {
            if (!row.Applicable) continue;
            var contribution = row.Score * row.Weight;
            // Rows with a zero or negative contribution are dropped, such as score 0 or weight 0.
            // A list made only of such rows therefore produces no output.
            if (contribution <= 0f) continue;
            rows.Add(new RankedRow(row.Name, row.Score, row.Weight, contribution));
        }

        // Rows are sorted by contribution, largest first, because b is compared against a. Ties
        // are broken by ordinal name, ascending. For example, A at 40×0.1 and B at 20×0.2 both
        // give 4, so A ranks before B.
        rows.Sort(static (a, b) =>
        {
            var byContribution = b.Contribution.CompareTo(a.Contribution);
            return byContribution != 0
                ? byContribution
                : string.CompareOrdinal(a.Name, b.Name);
        });

        if (rows.Count > topCount)
            rows.RemoveRange(topCount, rows.Count - topCount);
        return rows;
    }

    private static string FormatLine(RankedRow row)
    {
        var tag = StaffPromptForCheck(row.Name);
        // A FieldComparer row with score 72.6 renders as "  Check: Verify printed name / DOB / ID#
        // against barcode (FieldComparer 73)". F0 rounds the score to a whole number.
        return FormattableString.Invariant($"  Check: {tag} ({row.Name} {row.Score:F0})");
    }

    private readonly record struct RankedRow(string Name, float Score, float Weight, float Contribution);

    /// <summary>
    /// Staff-facing prompts for the doorman dialog: decision reasons other than
    /// score-band first, then breakdown checks by <c>score × weight</c>, then
    /// score-band reasons.
    /// </summary>
    public static IReadOnlyList<string> StaffCheckPrompts(
        IReadOnlyList<FraudCheckBreakdown>? breakdown,
        IReadOnlyList<ReviewReason>? reasons,
        int topCount = DefaultTopCount)
    {
        // Three passes fill this list, and each pass stops once topCount lines exist. The first
        // takes reasons that are not score bands, the second takes ranked checks, and the third
        // takes score-band reasons. Because prompt text is deduplicated, two checks that map to
        // the same prompt, such as UvZoneAnalyzer and UvChannelPresence, take only one slot.
        var lines = new List<string>(topCount);
        AddReasonPrompts(reasons, lines, topCount, scoreBandOnly: false);

        if (lines.Count < topCount && breakdown is not null)
        {
            // Only the top topCount ranked checks are considered here. If some of them duplicate
            // existing prompts, the list can end shorter than topCount even when lower-ranked
            // checks exist.
            foreach (var row in RankApplicable(breakdown, topCount))
            {
                if (lines.Count >= topCount) break;
                var prompt = StaffPromptForCheck(row.Name);
                if (!lines.Contains(prompt, StringComparer.Ordinal))
                    lines.Add(prompt);
            }
        }

        AddReasonPrompts(reasons, lines, topCount, scoreBandOnly: true);
        return lines;
    }

    private static void AddReasonPrompts(
        IReadOnlyList<ReviewReason>? reasons,
        List<string> lines,
        int topCount,
        bool scoreBandOnly)
    {
        if (reasons is null) return;

        foreach (var reason in reasons)
        {
            if (lines.Count >= topCount) return;
            // With scoreBandOnly false, FraudScoreHigh and FraudScoreMedium are skipped; with it
            // true, only those two are taken.
            if (IsScoreBandReason(reason) != scoreBandOnly) continue;

            var prompt = StaffPromptForReason(reason);
            // A reason with no mapped prompt returns null and uses no slot.
            if (prompt is not null && !lines.Contains(prompt, StringComparer.Ordinal))
                lines.Add(prompt);
        }
    }

    private static bool IsScoreBandReason(ReviewReason reason) =>
        reason is ReviewReason.FraudScoreHigh
               or ReviewReason.FraudScoreMedium;

    /// <summary>
    /// Any unmapped check name falls through to a generic prompt that includes the raw name, so
    /// every check yields some prompt.
    /// </summary>
    private static string StaffPromptForCheck(string checkName) => checkName switch
    {
        "FieldComparer" =>
            "Verify printed name / DOB / ID# against barcode",
        "UvZoneAnalyzer" or "UvChannelPresence" =>
            "Check UV response — look for seals / feathers",
        "IrUvCrossCheck" or "IrChannelPresence" or "IrPixelAnalyzer" =>
            "Compare IR vs visible — look for photo overlay or flat IR",
        "TamperHeuristic" =>
            "Inspect laminate / photo edge for cut-paste or glare",
        "GenuineLayout" or "TemplateFraudCheck" =>
            "Compare layout to known genuine for this state",
        "DemoCardFraudCheck" or "DemoCard" =>
            "Compare printed name and DOB on the ID image to the decoded barcode",
        _ => $"Verify document ({checkName})"
    };

    /// <summary>
    /// Any reason not listed here maps to null, and AddReasonPrompts then skips it.
    /// </summary>
    private static string? StaffPromptForReason(ReviewReason reason) => reason switch
    {
        ReviewReason.FraudScoreHigh =>
            "Verify face crop against visitor; inspect security features",
        ReviewReason.FraudScoreMedium =>
            "Review document carefully before accepting",
        ReviewReason.AuthenticityNotEstablished =>
            "IR/UV incomplete — rescan preferred; verify ID visually if accepting",
        ReviewReason.HardwareDegraded =>
            "Scanner degraded — rescan or verify manually",
        ReviewReason.DemoCardSentinel =>
            "Compare printed name and DOB on the ID image to the decoded barcode",
        ReviewReason.OcrDisagreement =>
            "Confirm printed fields match barcode",
        ReviewReason.VendorSecurityCheck =>
            "Vendor IR/security check failed — inspect carefully",
        _ => null
    };
}
