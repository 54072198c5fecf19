/*
 * Settings bound from the OcrReview section. ConfirmThreshold defaults to 0.6, and of the three
 * switches only TreatBlankDocumentAsUnknown starts true.
 */
namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class OcrReviewOptions
{
    public const string SectionName = "OcrReview";

    public float ConfirmThreshold { get; set; } = 0.6f;
    public bool EnableOnHandheld { get; set; }
    public bool PauseForOperatorReview { get; set; }
    public bool TreatBlankDocumentAsUnknown { get; set; } = true;
}
