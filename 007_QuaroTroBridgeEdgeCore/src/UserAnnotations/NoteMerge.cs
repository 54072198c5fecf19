using System.Text.RegularExpressions;
using QuaroTro.Bridge.Edge.Core.Cloud;

namespace QuaroTro.Bridge.Edge.Core.UserAnnotations;

/// <summary>
/// Note-merge helper. Combines an operator's on-disk
/// interaction notes with the cloud-stored note set returned by
/// <c>QuaroTroClient.GetNotesByIdentityAsync</c>, deduplicating any entry
/// whose text matches a local note verbatim. Cloud-unique notes are
/// materialised as local entries so the operator sees a single timeline.
/// </summary>
/// <remarks>
/// <para>
/// The match-by-exact-text rule is deliberately conservative: a cloud
/// revision to a local note's wording (e.g. fixed typo) is treated as a
/// distinct note. The operator's local note is the canonical record; an
/// auditor in the portal can correlate the two by handler + timestamp if
/// needed.
/// </para>
/// <para>
/// Whitespace normalisation (trim leading/trailing, collapse runs of
/// internal whitespace to a single space) IS applied before comparison so
/// the same prose written by two different operators with different
/// indentation produces a single merged entry rather than two near-duplicates.
/// </para>
/// </remarks>
public static class NoteMerge
{
    private static readonly Regex WhitespaceRun = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Result holds every local note plus each cloud note that has no unmatched local twin, ordered
    /// newest first; neither input list is modified.
    /// </summary>
    public static IReadOnlyList<UserNoteEntry> Merge(
        IReadOnlyList<UserNoteEntry> localNotes,
        IReadOnlyList<PortalNote> cloudNotes)
    {
        ArgumentNullException.ThrowIfNull(localNotes);
        ArgumentNullException.ThrowIfNull(cloudNotes);

        // Counts duplicates so each local note absorbs at most one cloud note: two local "ok" and
        // three cloud "ok" give three rows of "ok" in total... local two plus one cloud.
        var normalisedLocal = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var note in localNotes)
        {
            var key = NormaliseText(note.Text);
            normalisedLocal[key] = normalisedLocal.GetValueOrDefault(key) + 1;
        }

        // We clone the local list before mutating so the caller's view stays
        // canonical and the merge is observably idempotent.
        var merged = new List<UserNoteEntry>(localNotes.Count + cloudNotes.Count);
        merged.AddRange(localNotes);

        foreach (var cloudNote in cloudNotes)
        {
            var key = NormaliseText(cloudNote.Text);
            // Consumes one local occurrence per match, so a cloud note repeated more often than
            // locally still shows its extra copies.
            if (normalisedLocal.TryGetValue(key, out var count) && count > 0)
            {
                // Already present locally — skip so the operator sees one row.
                normalisedLocal[key] = count - 1;
                continue;
            }

            // A missing or unparseable cloud timestamp becomes the current time, which sorts that
            // note to the top.
            var timestamp = TryParseCloudTimestamp(cloudNote.CreatedAt)
                ?? DateTime.UtcNow;
            merged.Add(new UserNoteEntry(
                Text: cloudNote.Text ?? string.Empty,
                TimestampUtc: timestamp,
                Author: cloudNote.Author));
        }

        // Newest-first to match the panel's existing display order. Stable
        // sort preserves the local-first ordering for rows whose timestamps
        // collide (uncommon at second-resolution but possible on a fast
        // operator + slow API connection).
        return merged
            .OrderByDescending(n => n.TimestampUtc)
            .ToList();
    }

    /// <summary>
    /// Cloud timestamps are ISO-8601 from <c>API</c>'s
    /// <c>DateTime.UtcNow.ToString("o")</c>. Returns <c>null</c> if the
    /// string is missing or unparseable — the merge then stamps the entry
    /// with the current UTC clock so it still appears in the timeline.
    /// </summary>
    public static DateTime? TryParseCloudTimestamp(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        // AssumeUniversal treats offset-less strings as UTC and AdjustToUniversal converts offset
        // strings to UTC, so "2024-01-01T02:00:00+02:00" parses as 00:00 UTC.
        return DateTime.TryParse(
            raw,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal |
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Trim then collapse: "  a \t b " becomes "a b"; case is kept, so "A" and "a" stay distinct.
    /// </summary>
    private static string NormaliseText(string? text)
        => WhitespaceRun.Replace((text ?? string.Empty).Trim(), " ");
}
