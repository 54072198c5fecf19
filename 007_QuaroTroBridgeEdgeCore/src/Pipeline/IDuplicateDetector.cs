using QuaroTro.Bridge.Edge.Core.Identity;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Duplicate detection seam: a content-based check on the primary image behind
/// <see cref="IsDuplicate"/>, and an identity lookup against prior sessions behind
/// <see cref="CheckIdentity"/>, which flags a different session with the same patron (by SA ID
/// number, or first+last+DOB) inside a configurable window (ARB §6.4).
/// </summary>
public interface IDuplicateDetector
{
    /// <summary>
    /// Content check on the primary image for the given session. Returns true when it is judged a
    /// duplicate.
    /// </summary>
    bool IsDuplicate(string sessionId, byte[] primaryImage);

    /// <summary>
    /// Identity-based check against prior sessions.
    /// </summary>
    DuplicateCheckResult CheckIdentity(ExtractedBarcodeData barcodeData, string sessionId, DateTime utcNow);
}
