/*
 * Gathers the parts of one document scan as they arrive and packs them into a single
 * CapturedSession when Build is called. The parts are IR, visible and UV images for each side, raw
 * barcode and MRZ text, vendor-parsed fields, security signals, a face photo and a barcode crop.
 * Every field is read and written under one lock, so setters, evidence properties and Build can
 * run on different threads. Image setters overwrite earlier buffers, while text, parsed fields,
 * signals, photo and crop keep the first value supplied. Build can exchange front and back and
 * sends each image through the normalizer with its side's rotation.
 */
using System.Drawing;
using QuaroTro.Bridge.Edge.Core.Imaging;
using QuaroTro.Bridge.Edge.Core.Identity;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

internal sealed class ScanAccumulator
{
    /// <summary>
    /// Fixed at construction, so every Build of the same accumulator reports the same SessionId.
    /// </summary>
    private readonly string _sessionId;
    private readonly ScannerFamily _family;
    private readonly IImageNormalizer _normalizer;

    /// <summary>
    /// Six side-by-channel image slots; null means nothing arrived for that slot, and Build reads
    /// them swapped when sides are reversed.
    /// </summary>
    private byte[]? _irFrontImage;
    private byte[]? _irBackImage;
    private byte[]? _visFrontImage;
    private byte[]? _visBackImage;
    private byte[]? _uvFrontImage;
    private byte[]? _uvBackImage;
    private string? _rawBarcodeData;
    private string? _rawMrzData;
    private ExtractedBarcodeData? _vendorParsedBarcode;
    private VendorMrzFields? _vendorParsedMrz;
    private VendorSecuritySignals? _vendorSecuritySignals;
    private byte[]? _photoImage;
    private byte[]? _barcodeCropImage;
    private bool _hasVendorAamva;
    /// <summary>
    /// Guards every mutable field below, including reads made by the evidence properties and Build.
    /// </summary>
    private readonly object _lock = new();

    public ScanAccumulator(ScannerFamily family, IImageNormalizer normalizer)
    {
        _family = family;
        _normalizer = normalizer;
        // Family name, a UTC timestamp down to milliseconds and the first 8 hex characters of a
        // dash-free GUID, joined by hyphens; the GUID part keeps accumulators created in the same
        // millisecond distinct.
        _sessionId = $"{family}-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid().ToString("N")[..8]}";
    }

    /// <summary>
    /// Unlike the photo and crop setters, these assign without any first-wins or empty check, so
    /// the last buffer per slot is kept.
    /// </summary>
    public void SetIrFrontImage(byte[] data) { lock (_lock) _irFrontImage = data; }
    public void SetIrBackImage(byte[] data) { lock (_lock) _irBackImage = data; }
    public void SetVisFrontImage(byte[] data) { lock (_lock) _visFrontImage = data; }
    public void SetVisBackImage(byte[] data) { lock (_lock) _visBackImage = data; }
    public void SetUvFrontImage(byte[] data) { lock (_lock) _uvFrontImage = data; }
    public void SetUvBackImage(byte[] data) { lock (_lock) _uvBackImage = data; }

    /// <summary>Feeds one transport slot's raw image into the accumulator's front/rear×IR/VIS/UV
    /// buckets. No decoding, no parsing, no normalization happens here — <see cref="Build"/> still
    /// runs the orientation/normalization step. A later slot for the same (channel,pass) overwrites the
    /// earlier one.</summary>
    public void SetFrontSlotImage(ScanChannel channel, ScanPass pass, byte[] data)
    {
        // Any pass other than the first falls into the back buckets.
        if (pass == ScanPass.FirstPass)
        {
            // A channel other than Ir, Vis or Uv matches no case, and the data is dropped.
            switch (channel)
            {
                case ScanChannel.Ir: SetIrFrontImage(data); break;
                case ScanChannel.Vis: SetVisFrontImage(data); break;
                case ScanChannel.Uv: SetUvFrontImage(data); break;
            }
        }
        else
        {
            switch (channel)
            {
                case ScanChannel.Ir: SetIrBackImage(data); break;
                case ScanChannel.Vis: SetVisBackImage(data); break;
                case ScanChannel.Uv: SetUvBackImage(data); break;
            }
        }
    }

    /// <summary>
    /// Rear slots always land in the back buckets; a non-first pass from SetFrontSlotImage writes
    /// the same slots, so whichever call comes later wins.
    /// </summary>
    public void SetRearSlotImage(ScanChannel channel, byte[] data)
    {
        switch (channel)
        {
            case ScanChannel.Ir: SetIrBackImage(data); break;
            case ScanChannel.Vis: SetVisBackImage(data); break;
            case ScanChannel.Uv: SetUvBackImage(data); break;
        }
    }

    /// <summary>
    /// First non-empty wins: a stored null or empty string can still be replaced, so an empty call
    /// followed by real text keeps the real text.
    /// </summary>
    public void SetRawBarcodeData(string data) { lock (_lock) if (string.IsNullOrEmpty(_rawBarcodeData)) _rawBarcodeData = data; }
    public void SetRawMrzData(string data) { lock (_lock) if (string.IsNullOrEmpty(_rawMrzData)) _rawMrzData = data; }

    /// <summary>
    /// The flag is set on every call, even when an earlier barcode is kept, so it records that some
    /// vendor barcode was supplied rather than which one is stored.
    /// </summary>
    public void SetVendorParsedBarcode(ExtractedBarcodeData data) { lock (_lock) { if (_vendorParsedBarcode is null) _vendorParsedBarcode = data; _hasVendorAamva = true; } }
    public void SetVendorSecuritySignals(VendorSecuritySignals signals) { lock (_lock) if (_vendorSecuritySignals is null) _vendorSecuritySignals = signals; }
    // First non-empty wins; empty buffers are ignored.
    public void SetPhotoImage(byte[] bytes)
    {
        // Checked outside the lock because it only inspects the argument.
        if (bytes.Length == 0)
            return;
        lock (_lock)
            if (_photoImage is null || _photoImage.Length == 0)
                _photoImage = bytes;
    }

    /// <summary>Barcode crop image. Same first-wins guard as face; empty chunks ignored.</summary>
    public void SetBarcodeCropImage(byte[] bytes)
    {
        if (bytes.Length == 0)
            return;
        lock (_lock)
            if (_barcodeCropImage is null || _barcodeCropImage.Length == 0)
                _barcodeCropImage = bytes;
    }

    /// <summary>Whether a vendor-parsed barcode has been supplied for this session.</summary>
    public bool HasVendorAamva { get { lock (_lock) return _hasVendorAamva; } }
    public void SetVendorParsedMrz(VendorMrzFields data) { lock (_lock) if (_vendorParsedMrz is null) _vendorParsedMrz = data; }

    public bool HasBarcodeData { get { lock (_lock) return !string.IsNullOrEmpty(_rawBarcodeData); } }
    /// <summary>True when barcode data was captured for this session.</summary>
    public bool HasBarcodeEvidence { get { lock (_lock) return !string.IsNullOrEmpty(_rawBarcodeData) || _vendorParsedBarcode is not null; } }
    /// <summary>True when the MRZ indicates a passport booklet (DocType starts with 'P').</summary>
    public bool IsPassportBookletEvidence
    {
        get
        {
            lock (_lock)
            {
                // Vendor MRZ takes priority; when present, raw text is not consulted, and an empty
                // DocType gives false.
                if (_vendorParsedMrz is not null)
                    return !string.IsNullOrEmpty(_vendorParsedMrz.DocType) && _vendorParsedMrz.DocType[0] == 'P';
                if (string.IsNullOrWhiteSpace(_rawMrzData))
                    return false;
                // Leading whitespace is skipped before testing, e.g. raw "  P<" trims to "P<" and
                // gives true.
                var raw = _rawMrzData.TrimStart();
                return raw.Length > 0 && raw[0] == 'P';
            }
        }
    }
    public bool HasMrzOnlyEvidence
    {
        get
        {
            lock (_lock)
            {
                // Either raw text or vendor fields count for each kind, e.g. a vendor MRZ with no
                // barcode of either kind gives true, and any barcode evidence gives false.
                var hasMrz = !string.IsNullOrEmpty(_rawMrzData) || _vendorParsedMrz is not null;
                var hasBarcode = !string.IsNullOrEmpty(_rawBarcodeData) || _vendorParsedBarcode is not null;
                return hasMrz && !hasBarcode;
            }
        }
    }
    public bool HasMachineReadableEvidence { get { lock (_lock) return !string.IsNullOrEmpty(_rawBarcodeData) || !string.IsNullOrEmpty(_rawMrzData) || _vendorParsedBarcode is not null || _vendorParsedMrz is not null; } }
    /// <summary>
    /// Only front slots are checked, so a session holding only back images reports false.
    /// </summary>
    public bool HasAnyImage { get { lock (_lock) return _irFrontImage is not null || _visFrontImage is not null || _uvFrontImage is not null; } }

    /// <summary>
    /// Applies one rotation to both sides, leaves the orientation marked as verified and passes no
    /// timings.
    /// </summary>
    public CapturedSession Build(RotateFlipType rotation = RotateFlipType.RotateNoneFlipNone, bool swapFrontBack = false)
        => Build(rotation, rotation, swapFrontBack, false, null);

    public CapturedSession Build(RotateFlipType frontRotation, RotateFlipType backRotation,
        bool swapFrontBack = false, bool scannerOrientationUnverified = false,
        CaptureTimings? captureTimings = null)
    {
        lock (_lock)
        {
            // Null only when neither vendor barcode nor vendor MRZ arrived; one without the other
            // still yields a VendorParsedFields with the missing part null.
            var parsed = _vendorParsedBarcode is null && _vendorParsedMrz is null
                ? null
                : new VendorParsedFields(_vendorParsedBarcode, _vendorParsedMrz);

            // Swapping exchanges image sources and rotations together, so each image keeps the
            // rotation chosen for the side it came from, e.g. with swap, the stored back IR image
            // becomes IrFrontImage and is rotated by backRotation.
            var irFrontSrc = swapFrontBack ? _irBackImage : _irFrontImage;
            var irBackSrc = swapFrontBack ? _irFrontImage : _irBackImage;
            var visFrontSrc = swapFrontBack ? _visBackImage : _visFrontImage;
            var visBackSrc = swapFrontBack ? _visFrontImage : _visBackImage;
            var uvFrontSrc = swapFrontBack ? _uvBackImage : _uvFrontImage;
            var uvBackSrc = swapFrontBack ? _uvFrontImage : _uvBackImage;
            var frontRot = swapFrontBack ? backRotation : frontRotation;
            var backRot = swapFrontBack ? frontRotation : backRotation;

            // CapturedAtUtc is taken at Build time, not construction; NormalizationAppliedRotation
            // records only the front rotation after any swap, and photo, crop and raw text pass
            // through without the normalizer.
            return new CapturedSession(
                SessionId: _sessionId,
                ScannerFamily: _family,
                CapturedAtUtc: DateTime.UtcNow,
                IrFrontImage: _normalizer.Rotate(irFrontSrc, frontRot),
                IrBackImage: _normalizer.Rotate(irBackSrc, backRot),
                VisFrontImage: _normalizer.Rotate(visFrontSrc, frontRot),
                VisBackImage: _normalizer.Rotate(visBackSrc, backRot),
                UvFrontImage: _normalizer.Rotate(uvFrontSrc, frontRot),
                UvBackImage: _normalizer.Rotate(uvBackSrc, backRot),
                RawBarcodeData: _rawBarcodeData,
                RawMrzData: _rawMrzData,
                NormalizationAppliedRotation: frontRot,
                VendorParsed: parsed,
                VendorSecuritySignals: _vendorSecuritySignals,
                PhotoImage: _photoImage,
                ScannerOrientationUnverified: scannerOrientationUnverified,
                CaptureTimings: captureTimings,
                BarcodeCropImage: _barcodeCropImage);
        }
    }
}
