/*
 * Settings holder with defaults of minimum age 21 and an OCR confidence threshold of 0.8.
 */
namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class AgeVerificationOptions
{
    public const string SectionName = "AgeVerification";

    public int MinimumAge { get; set; } = 21;

    public float OcrConfidenceThreshold { get; set; } = 0.8f;
}
