namespace QuaroTro.Bridge.Edge.Core.Ocr;
/// <summary>
/// Execution policy for one candidate read.
/// </summary>
/// <param name="Label">Diagnostic label for the candidate.</param>
/// <param name="BudgetMs">Intended per-read budget in milliseconds.</param>
/// <param name="Priority">Priority class for candidate planning.</param>
public sealed record OcrCandidateBudget(string Label, int BudgetMs, OcrPriority Priority);
