using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Identity.Dod;

namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>M1-aware decoder facade. Dispatches to <see cref="MilitaryBarcodeDecoder"/>
/// when the raw string is a recognized AAMVA 2020 M1 military barcode; otherwise falls
/// through to <see cref="Pdf417BarcodeDecoder"/> for civilian AAMVA + MRZ.
///
/// Routing decision happens on the RAW string, not on a <see cref="ParsedArtifacts.Documents"/> entry —
/// this lets the edge short-circuit BEFORE Python's general scanner.parse_scanner_payload
/// could mis-flag the M1 barcode (which historically false-positived as ACUANT_BOF).
///
/// Wiring: <see cref="ServiceCollectionExtensions"/> registers THIS as IBarcodeDecoder. Existing consumers
/// (Pdf417SignatureRenderer, ParsedArtifacts.BarcodeDecoder) get M1 support transparently.</summary>
public sealed class CompositeBarcodeDecoder : IBarcodeDecoder
{
    private readonly Pdf417BarcodeDecoder _aamva;
    private readonly MilitaryBarcodeDecoder _military;
    private readonly UsidBarcodeDecoder _usid;
    private readonly IBofBarcodeDecoder _bof;

    public CompositeBarcodeDecoder(Pdf417BarcodeDecoder aamva, MilitaryBarcodeDecoder military,
                                    UsidBarcodeDecoder usid, IBofBarcodeDecoder? bof = null)
    {
        _aamva    = aamva;
        _military = military;
        _usid     = usid;
        // With no BOF decoder injected, a null-object decoder is used so the field is never null.
        _bof      = bof ?? new NullBofBarcodeDecoder();
    }

    public ExtractedBarcodeData? Decode(string rawBarcodeData)
    {
        // Blank input is rejected before any detector runs, so the detectors never see null or
        // whitespace.
        if (string.IsNullOrWhiteSpace(rawBarcodeData)) return null;

        // M1 short-circuit FIRST — before any AAMVA marker search. Recognizer matches
        // the AAMVA 2020 header "M1<DOD-EDIPI><RANK><NAME>" that starts every CAC barcode.
        if (MilitaryIdDetector.IsM1(rawBarcodeData))
        {
            return _military.Decode(rawBarcodeData);
        }

        // Header-corruption fallback. Some CAC scans deliver a raw payload
        // whose first chars are missing OR have been overwritten by OCR misreads. Examples
        // captured in the wild: "MAKD5DPAJJOMIN..." (M1 lost) and "MIMIDODTAJYIVE..." (M→MI).
        // HasRankPattern returns true for these — we repair the leading bytes, then dispatch.
        if (MilitaryIdDetector.HasRankPattern(rawBarcodeData))
        {
            // The header is rewritten only when IsM1 fails on the trimmed text; otherwise the
            // trimmed text passes through unchanged.
            var repaired = RepairM1Header(rawBarcodeData);
            return _military.Decode(repaired);
        }

        if (UsidDetector.IsUsid(rawBarcodeData)) return _usid.Decode(rawBarcodeData);

        // Check if this is a BOF barcode (or FOPD raw document)
        if (BofDetector.IsBof(rawBarcodeData))
        {
            // Try semantic BOF decode first
            var bofResult = _bof.DecodeBof(rawBarcodeData);
            // A null BOF result does not end the decode; the payload continues to the AAMVA
            // decoder.
            if (bofResult != null) return bofResult;
            // Fall through to generic decoders if BOF decoding yields nothing
        }

        // Both branches call the same decoder; the "@ANSI" check does not change the outcome.
        if (LooksLikeAamva(rawBarcodeData))
        {
            return _aamva.Decode(rawBarcodeData);
        }

        // Fallback to AAMVA decoder (which handles both AAMVA and MRZ fallbacks internally)
        return _aamva.Decode(rawBarcodeData);
    }

    public string? DecodeMrz(string rawMrzData) => _aamva.DecodeMrz(rawMrzData);

    private static bool LooksLikeAamva(string raw) =>
        raw.IndexOf("@ANSI", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>Detect leading-byte corruption in an M1-shaped barcode and restore the missing/mangled
    /// "M1" header. Strategy:
    ///   1. If already starts with a valid M1 header → return as-is.
    ///   2. Else replace the first two chars with "M1" (or prefix "M1" when shorter than two chars).</summary>
    private static string RepairM1Header(string raw)
    {
        var trimmed = raw.TrimStart();
        if (MilitaryIdDetector.IsM1(trimmed)) return trimmed;
        // Synthesize "M1" in front; MilitaryBarcodeDecoder tolerates the leftover junk byte.
        if (trimmed.Length < 2) return "M1" + trimmed;
        // The first two chars are replaced, not prefixed. Example: "MAKD5..." becomes "M1KD5...".
        return "M1" + trimmed.Substring(2);
    }
}
