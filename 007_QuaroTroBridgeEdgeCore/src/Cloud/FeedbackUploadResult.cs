namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// ErrorMessage is null on success. On failure it holds either "HTTP &lt;status code&gt;" or the
/// caught exception's message.
/// </summary>
public sealed record FeedbackUploadResult(
    bool Success,
    string? ErrorMessage);

/// <summary>
/// Single round of feedback material uploaded from this device to the cloud.
/// The wire payload is split into one multipart part per category;
/// each property is null when that category is unused this round so the
/// multipart form omits it and the cloud handler defaults to an empty list.
/// </summary>
public sealed record FraudFeedbackBatch(
    string? ScoringFeedbackJson = null,
    string? TamperFeedbackJson = null,
    string? LayoutSamplesJson = null,
    string? UvTelemetryJson = null,
    string? UvProfilesJson = null,
    string? IrTelemetryJson = null,
    string? OcrQualityJson = null,
    string? ScoringCandidatesJson = null,
    /// <summary>
    /// Single <c>PortraitOutcome</c> JSON object (not an array), sent as
    /// the multipart part named <c>portrait_outcome</c>. Omitted when
    /// null or blank.
    /// </summary>
    string? PortraitOutcomeJson = null);

/// <summary>
/// Snapshot of cloud-side feedback + layout samples + UV profiles the
/// bridge can adopt into its local cache. The four arrays come back as
/// independent JSON blobs matching the per-category wire contract; any
/// of them can be null when the cloud genuinely holds no rows for that
/// category this round (the cache loader needs to distinguish "no rows
/// returned" from "parsed empty array").
/// <para>
/// The idempotent refresh adds <see cref="ServerUtc"/> (the
/// cloud's snapshot wall-clock anchor) and <see cref="TotalCounts"/>
/// (per-category SELECT COUNT(*) the cloud can return inside the same
/// transaction). Both are independent of the three row blobs above:
/// the merge code reads counts to decide whether to skip the
/// destructive DELETE-then-INSERT swap, and reads server_utc to anchor
/// any subsequent delta pull. Both fields are null when the cloud
/// cannot supply them — the merge code then falls back to legacy
/// always-swap behaviour.
/// </para>
/// </summary>
public sealed record FeedbackDownloadResult(
    bool Success,
    string? ScoringFeedbackJson = null,
    string? TamperFeedbackJson = null,
    string? LayoutSamplesJson = null,
    string? UvProfilesJson = null,
    string? ServerUtc = null,
    string? TotalCounts = null,
    string? ErrorMessage = null,
    /// <summary>
    /// IR-response baseline rows. Optional because pre-feature cloud builds
    /// don't ship <c>ir_profiles</c> in the response.
    /// </summary>
    string? IrProfilesJson = null)
{
    /// <summary>
    /// Every payload field is left null on failure, so a caller must check Success before reading
    /// the JSON properties. Null there does not by itself mean the cloud had no rows.
    /// </summary>
    public static FeedbackDownloadResult Failed(string message) =>
        new(false, ErrorMessage: message);
}
