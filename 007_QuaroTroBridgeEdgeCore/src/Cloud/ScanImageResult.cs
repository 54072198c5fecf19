namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Cloud scan-image round-trip outcome. <see cref="Bytes"/> is non-null only
/// when <see cref="Status"/> is <c>Success</c> or <c>NotFound</c> (the latter
/// carries the operator-uploaded placeholder PNG). Every other status leaves
/// the bytes null and the caller is expected to fall back to a local
/// placeholder asset.
/// </summary>
/// <param name="Status">Round-trip outcome status.</param>
/// <param name="Bytes">
/// PNG bytes returned by the cloud. Populated only on a 2xx response —
/// for Success/NotFound those bytes are non-empty PNG payloads. Null on
/// Skipped/Retryable/Permanent.
/// </param>
/// <param name="ContentType">
/// Echo of the cloud's Content-Type when present, defaulting to "image/png".
/// Diagnostic only — callers do not branch on this.
/// </param>
/// <param name="HttpStatusCode">
/// Raw HTTP status code from the cloud response when a request was actually
/// attempted. Null on Skipped (no request issued).
/// </param>
public sealed record ScanImageResult(
    ScanImageStatus  Status,
    byte[]?          Bytes,
    string?          ContentType    = null,
    int?             HttpStatusCode = null)
{
    /// <summary>
    /// Factory for the local-pre-condition skip path. Mirrors the
    /// AgeVerificationSubmissionResult.Skipped convention.
    /// </summary>
    public static ScanImageResult Skipped() => new(
        Status: ScanImageStatus.Skipped,
        Bytes:  null);
}
