namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// CL-4.3 — outcome of a <c>GET /feedback</c> pull against the cloud. Mirrors
/// <see cref="FeedbackUploadResult"/> for the download direction.
/// </summary>
/// <remarks>
/// <para>
/// On success the per-table JSON strings are raw arrays of typed row objects,
/// ready to deserialize into the matching C# feedback DTOs
/// (ScoringFeedbackRecord / TamperFeedbackRecord / LayoutSampleRecord /
/// UvFingerprintFeedbackRecord / UvProfileFeedbackRecord).
/// </para>
/// <para>
/// <c>ServerUtc</c> is the cloud's clock at query time and should be persisted
/// as the next poll's watermark so only NEW rows arrive the next time.
/// </para>
/// </remarks>
public sealed record FeedbackDownloadResult(
    bool Success,
    string? ScoringFeedbackJson,
    string? TamperFeedbackJson,
    string? LayoutSamplesJson,
    string? UvProfilesJson,
    string? ServerUtc,
    string? TotalCountsJson,
    string? ErrorMessage,
    string? IrProfilesJson = null
)
{
    /// <summary>
    /// Every payload field and ServerUtc are null, so a failed pull never carries a watermark
    /// forward; IrProfilesJson falls back to its default null.
    /// </summary>
    public static FeedbackDownloadResult Failed(string error) =>
        new(false, null, null, null, null, null, null, error);
}
