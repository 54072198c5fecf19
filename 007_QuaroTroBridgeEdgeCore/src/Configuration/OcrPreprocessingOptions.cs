/*
 * Plain settings bag bound from the OcrPreprocessing section. Enabled defaults to false, while the
 * contrast, width and JPEG quality values carry non-zero defaults.
 */
namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class OcrPreprocessingOptions
{
    public const string SectionName = "OcrPreprocessing";

    public bool Enabled { get; set; }
    public double ClaheClipLimit { get; set; } = 2.0;
    public int ClaheTileGridSize { get; set; } = 8;
    public int MaxWidth { get; set; } = 2000;
    public int MinWidth { get; set; } = 1000;
    public int JpegQuality { get; set; } = 95;
}
