using System.Drawing;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Raw, normalized output produced by a single scanner capture cycle.
/// All images are in normalized orientation (Zebra/upside-down and
/// BioSmart/rotated-270 are already flipped to canonical "upright" form
/// by ScannerNormalization before this record is constructed).
/// </summary>
/// <param name="SessionId">Server-assigned UUID, column-shared on every offline queue, rendezvous row, and audit entry emitted for this capture.</param>
/// <param name="ScannerFamily">The controller strategy that produced this capture.</param>
/// <param name="CapturedAtUtc">UTC timestamp the scanner reported completion (or operator-triggered capture timed out).</param>
/// <param name="IrFrontImage">IR-illuminated front-of-card image. Passport face (or ID face when the document is an ID card) — matched against the live-selfie embedding for 1:1 identity verification.</param>
/// <param name="IrBackImage">IR-illuminated back-of-card image. MRZ zone is extracted from this image, NOT the FRONT IR — the front IR shows the passport photo where MRZ lives on the back on ICAO 9303 TD3 documents.</param>
/// <param name="VisFrontImage">Visible (RGB) front-of-card image — the cleanest source for the passport/ID data-page photo region used for the rendezvous preview and per-customer evidence bundle.</param>
/// <param name="VisBackImage">Visible back-of-card image. On ID cards the barcode typically lives here; on some passports the white-ink MRZ is more legible here than on the IR back.</param>
/// <param name="UvFrontImage">Ultraviolet front-of-card image — fluorescent security features (guilloché patterns, value markers, visible ID numbering) emit in this channel.</param>
/// <param name="UvBackImage">Ultraviolet back-of-card image. On many documents the front carries no UV features at all; the back often carries the MRZ fluorescence.</param>
/// <param name="RawBarcodeData">Decoded PDF417/QR/Data-Matrix payload from the capture, if any. Null for MRZ-only documents (most passports) or when barcode decode failed/timed out.</param>
/// <param name="RawMrzData">Raw MRZ text (typically 2x44 for TD3) decoded by the OCR pipeline.</param>
/// <param name="NormalizationAppliedRotation">RotateFlipType already applied to normalize this capture (BioSmart → Rotate270FlipNone, Zebra → RotateNoneFlipXY, otherwise RotateNoneFlipNone). Recorded so reviewers can see at a glance how raw a given ledger row was.</param>
/// <param name="VendorParsed">Pre-parsed fields the vendor scanner extracted natively. Null when the scanner didn't supply them.</param>
/// <param name="VendorSecuritySignals">Pre-flagged security results from the vendor scanner. Null when the scanner didn't supply them.</param>
/// <param name="PhotoImage">Cropped passport/ID photo region as an encoded image. Null when the photo zone couldn't be located on this document variant.</param>
/// <param name="ScannerOrientationUnverified">True when the orientation was inferred rather than verified by the controller; downstream consumers should treat findings on this session with appropriate skepticism.</param>
/// <param name="CaptureTimings">Per-source latency observability for this session. Null on sessions where timing wasn't recorded.</param>
/// <param name="BarcodeCropImage">Tight crop of the barcode frame, ready to OCR. Null when the barcode wasn't decoded or the capture path didn't retain image data.</param>
public sealed record CapturedSession(
    string SessionId,
    ScannerFamily ScannerFamily,
    DateTime CapturedAtUtc,
    byte[]? IrFrontImage,
    byte[]? IrBackImage,
    byte[]? VisFrontImage,
    byte[]? VisBackImage,
    byte[]? UvFrontImage,
    byte[]? UvBackImage,
    string? RawBarcodeData,
    string? RawMrzData,
    RotateFlipType NormalizationAppliedRotation = RotateFlipType.RotateNoneFlipNone,
    VendorParsedFields? VendorParsed = null,
    VendorSecuritySignals? VendorSecuritySignals = null,
    byte[]? PhotoImage = null,
    bool ScannerOrientationUnverified = false,
    CaptureTimings? CaptureTimings = null,
    byte[]? BarcodeCropImage = null)
{
    /// <summary>
    /// Only IR and visible images count toward having a front; a capture holding nothing but a UV
    /// front image reports false. The length check means an empty array counts the same as null, so
    /// a present but zero-byte image never satisfies it.
    /// </summary>
    public bool HasFrontImage => IrFrontImage is { Length: > 0 } || VisFrontImage is { Length: > 0 };
    /// <summary>
    /// Mirrors the front check for the back: IR or visible with at least one byte, UV ignored, null
    /// and empty arrays treated alike. A session can have a back without a front, or neither, so
    /// callers should not treat these two flags as implying each other.
    /// </summary>
    public bool HasBackImage => IrBackImage is { Length: > 0 } || VisBackImage is { Length: > 0 };
    /// <summary>
    /// True only when the producing family is exactly Handheld; every other family, including any
    /// added later, reads as false here without this line changing.
    /// </summary>
    public bool IsHandheldOnly => ScannerFamily == ScannerFamily.Handheld;
}
