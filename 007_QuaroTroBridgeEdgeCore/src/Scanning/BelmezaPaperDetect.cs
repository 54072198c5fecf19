namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Helpers for interpreting Belmeza paper-detection results: the cached
/// 32-bit status word and the return code of the pre-scan paper-ready check.
/// </summary>
internal static class BelmezaPaperDetect
{
    /// <summary>
    /// Belmeza-specific paper-ready return code when the device reports that
    /// no document is inserted.
    /// </summary>
    public const int NoDocumentRc = -97;

    /// <summary>
    /// Belmeza "empty" status value.
    /// </summary>
    public const int StatusEmpty = 3; // STATUS_EMPTY (0x003)

    /// <summary>
    /// Paper-present status value.
    /// </summary>
    public const int StatusDocument = 0x015;

    /// <summary>STATUS_DOCUMENT bit — the paper-present flag.</summary>
    private const int DocumentBit = 0x004;

    /// <summary>
    /// True when the engine's cached status word indicates a document is
    /// currently in the feeder. Reads the STATUS_DOCUMENT bit (0x004) only.
    /// </summary>
    public static bool StatusIndicatesDocument(int status) =>
        (status & DocumentBit) != 0;

    /// <summary>
    /// True when the paper-ready check reports a document is loaded (rc == 0).
    /// </summary>
    public static bool PaperReadyIndicatesDocument(int paperReadyRc) =>
        paperReadyRc == 0;
}
