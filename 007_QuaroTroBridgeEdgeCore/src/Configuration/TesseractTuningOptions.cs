/*
 * Settings bound from TesseractTuning: GeneralPageSegMode defaults to Auto and UserDefinedDpi to
 * zero.
 */
namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class TesseractTuningOptions
{
    public const string SectionName = "TesseractTuning";

    public string GeneralPageSegMode { get; set; } = "Auto";
    public int UserDefinedDpi { get; set; }
}
