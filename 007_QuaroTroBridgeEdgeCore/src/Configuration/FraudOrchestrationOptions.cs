/*
 * Settings holder for fraud orchestration, mixing millisecond budgets, OCR similarity thresholds
 * defaulting between 0.65 and 0.85, a word-confidence floor of 60, and float score caps and
 * floors.
 */
namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class FraudOrchestrationOptions
{
    public const string SectionName = "FraudOrchestration";

    /// <summary>
    /// Has no initializer, so it starts at 0 unless configuration sets it, unlike BudgetMs, which
    /// defaults to 2500.
    /// </summary>
    public int OcrGraceMs { get; set; }

    public int BudgetMs { get; set; } = 2500;

    public double OcrSimilarityThreshold { get; set; } = 0.65;

    public int OcrWordConfidenceFloor { get; set; } = 60;

    public double OcrNameSimilarityThreshold { get; set; } = 0.65;

    public double OcrIdSimilarityThreshold { get; set; } = 0.85;

    public double OcrCitySimilarityThreshold { get; set; } = 0.7;

    public int LowOcrFieldThreshold { get; set; } = 4;

    public float DegradedOcrScoreCap { get; set; } = 30.0f;

    public float HardFailFullFloor { get; set; } = 60.0f;

    public float HardFailDegradedFloor { get; set; } = 45.0f;
}
