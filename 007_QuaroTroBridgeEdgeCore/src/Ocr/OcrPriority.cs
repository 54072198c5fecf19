namespace QuaroTro.Bridge.Edge.Core.Ocr;

/// <summary>
/// Two ranks of OCR work: Primary and Secondary.
/// </summary>
public enum OcrPriority
{
    Primary,
    Secondary,
}
