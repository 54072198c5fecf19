using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;

namespace QuaroTro.Bridge.Edge.Core.Ocr;

/// <summary>
/// Decides whether a registered OCR snapshot reaches disk with its recognized
/// <c>ocr_text</c>, independent of the recognition path.
/// </summary>
public static class OcrSnapshotTextPolicy
{
    /// <summary>
    /// Whether this snapshot's <c>ocr_text</c> is written. Returns <c>true</c> when
    /// text persistence is enabled and either no sampling is configured (<c>1</c>) or
    /// this session's stable hash lands on the configured every-Nth boundary. Sampling
    /// is keyed on the session, not the snapshot index, so the kept fraction stays
    /// <c>1/N</c> regardless of how many passes a session fires.
    /// </summary>
    public static bool ShouldPersistText(string sessionId, PostUploadCleanupOptions? options)
    {
        if (options is null || !options.PersistRecognizedOcrText) return false;
        // A configured value of zero or below is treated like 1, so all text is kept.
        var every = options.EffectiveOcrTextSampleEveryNth;
        if (every <= 1) return true;
        // An absent session id cannot be sampled, so its text is persisted.
        if (string.IsNullOrEmpty(sessionId)) return true;
        // With every = 4, about one session in four hashes to a multiple of 4 and keeps its text;
        // the same session id always gets the same answer.
        return CalibrationRetentionGovernor.StableHash(sessionId) % (uint)every == 0;
    }
}
