namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>OCR extraction of checker-readable issuer labels from document header text.</summary>
public sealed class OcrLabelExtractionOptions
{
    /// <summary>
    /// Binding section for issuer-label extraction.
    /// </summary>
    public const string SectionName = "OcrLabelExtraction";

    /// <summary>Master switch. Disabled, OCR still reads MRZ and quality keywords and every label field is omitted.</summary>
    public bool Enabled { get; set; } = true;
}
