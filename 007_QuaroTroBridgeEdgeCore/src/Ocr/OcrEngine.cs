namespace QuaroTro.Bridge.Edge.Core.Ocr;

/// <summary>
/// Identifies which engine an adapter wraps; None stands for no engine.
/// </summary>
public enum OcrEngine
{
    None,
    Tesseract,
    RapidOcr,
}
