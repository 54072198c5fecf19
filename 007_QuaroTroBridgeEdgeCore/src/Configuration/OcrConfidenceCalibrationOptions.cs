using QuaroTro.Bridge.Edge.Core.Ocr;

namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// Per-engine confidence calibration for the inbound OCR fallback chain. Each engine carries its own
/// gamma, clamped to [0.02, 50].
/// </summary>
public sealed class OcrConfidenceCalibrationOptions
{
    public const string SectionName = "OcrConfidenceCalibration";
    /// <summary>
    /// Clamp bounds keep a mistyped gamma from collapsing or exploding calibrated confidence.
    /// </summary>
    internal const double MinGamma = 0.02;
    internal const double MaxGamma = 50.0;

    public bool Enabled { get; set; } = true;

    public double TesseractGamma { get; set; } = 1.0;

    /// <summary>
    /// Engine-specific gamma; Tesseract at 1.0 is left on its native scale.
    /// </summary>
    public double RapidOcrGamma { get; set; } = 5.8585;

    /// <summary>
    /// Returns the configured gamma for an engine, clamped into the safe range.
    /// <see cref="OcrEngine.None" /> yields 1; an engine unknown to this build throws.
    /// </summary>
    public double GammaFor(OcrEngine engine) => Math.Clamp(engine switch
    {
        OcrEngine.Tesseract => TesseractGamma,
        OcrEngine.RapidOcr => RapidOcrGamma,
        OcrEngine.None => 1.0,
        _ => throw new ArgumentOutOfRangeException(
            nameof(engine), engine,
            "OCR engine has no confidence calibration. Add one derived from OcrConfidenceCalibrationHarness "
                + "rather than letting the engine join cross-engine comparison on its own scale."),
    }, MinGamma, MaxGamma);
}
