namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// The result of decoding an MRZ, plus two flags that let downstream callers
/// distinguish a strict ICAO 9303 success from a tolerant rescue, and whether
/// a checksum-guided correction was applied.
/// </summary>
public sealed record MrzDecodeResult(
    ExtractedBarcodeData Data,
    bool Tolerant,
    bool WasCorrected = false);
