namespace QuaroTro.Bridge.Edge.Core.Decision;

/// <summary>
/// Allow is the zero value, so a default DecisionVerdict reads as Allow.
/// </summary>
public enum DecisionVerdict
{
    Allow,
    ManualReview,
    Deny,
    Error,
    ISO,
    OverAge,
}
