namespace QuaroTro.Bridge.Edge.Core.Diagnostics;

/// <summary>
/// Immutable diagnostic view of what a l1 capture produced — which image channels
/// carry non-empty bytes, which data vectors are populated, and what the vendor
/// credential check returned. Exists so the CLI <c>ocr-test</c> and related
/// diagnostics don't reach into SDK event internals (<c>_ocrPending</c>,
/// <c>FrontColorBytes</c>, <c>MRZData</c>, etc.) to report capture state.
///
/// Built by <see cref="Capture.CaptureResult.ToSnapshot"/> from an L1CaptureResult,
/// and exposed publicly so a broken-read field (empty Rank / empty jurisdiction)
/// can be followed back through PDF417 parse → decode snapshot → capture sample.
/// </summary>
public sealed record CaptureSnapshot
{
    // ---- Image channel byte counts ----
    public required int IrFrontBytes { get; init; }
    /// <summary>
    /// Byte counts are per channel and side; zero means that channel captured no image bytes, and
    /// any positive count means bytes were captured.
    /// </summary>
    public required int IrBackBytes { get; init; }
    /// <summary>
    /// The visible channel sits between IR and UV here, and that ordering has to stay consistent
    /// with the rotation property below.
    /// </summary>
    public required int VisFrontBytes { get; init; }
    public required int VisBackBytes { get; init; }
    /// <summary>
    /// UV front and back are counted separately, so a front-only capture shows a positive front
    /// count with zero on the back.
    /// </summary>
    public required int UvFrontBytes { get; init; }
    public required int UvBackBytes { get; init; }

    // ---- Data-vector presence signals ----
    /// <summary>Any PDF417 barcode payload was captured (non-empty vendor barcode or raw barcode).</summary>
    public required bool HasRawBarcode { get; init; }

    /// <summary>Any MRZ payload was captured.</summary>
    public required bool HasRawMrz { get; init; }

    /// <summary>Vendor parsed-data vector was produced (driver-license handheld capture path).</summary>
    public required bool HasVendorParsed { get; init; }

    /// <summary>Vendor barcode payload present (subset of HasRawBarcode — separated for diagnostics traceability).</summary>
    public bool HasVendorBarcode { get; set; }

    /// <summary>Vendor MRZ payload present.</summary>
    public bool HasVendorMrz { get; set; }

    // ---- Vendor security-check registers ----
    /// <summary>
    /// Vendor's raw "Security - Result" register byte. Skia-computed verdicts
    /// (VendorIrCheckFailed/VendorUvCheckFailed below) are authoritative for
    /// L1 pass/fail because the device register is idle on Front > PDF417.
    /// Null indicates the vendor register read failed.
    /// </summary>
    public int? VendorSecurityRaw { get; set; }

    /// <summary>Parsed from VendorSecurityRaw bit 2. Skia verdict is authoritative.</summary>
    public bool VendorIrCheckFailed { get; set; }

    /// <summary>Parsed from VendorSecurityRaw bit 3. Skia verdict is authoritative.</summary>
    public bool VendorUvCheckFailed { get; set; }

    /// <summary>Vendor face-image channel was populated.</summary>
    public bool HasVendorPhoto { get; set; }

    /// <summary>
    /// Whether normalization flipped the first-non-empty IR/Vis/UV bitmap 180° to
    /// bring it into canonical landscape orientation. Exposed for diagnostics only —
    /// the pipeline follows the flip internally.
    /// </summary>
    public System.Drawing.RotateFlipType NormalizationAppliedRotation { get; set; }

    /// <summary>
    /// No comment in the code explains this flag; being required, every builder must set it
    /// explicitly instead of relying on false as a default.
    /// </summary>
    public bool IsHandheldOnly { get; set; }
}
