/*
 * Settings holder with float defaults: deny threshold 55, review threshold 25 and OCR disagreement
 * confidence threshold 0.7.
 */
namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class FraudThresholdOptions
{
    public const string SectionName = "FraudThresholds";

    public float DenyThreshold { get; set; } = 55f;

    public float ReviewThreshold { get; set; } = 25f;

    public float OcrDisagreementConfidenceThreshold { get; set; } = 0.7f;
}
