namespace QuaroTro.Bridge.Edge.Core.Decision;

public enum DecisionVerdict
{
    Allow,
    ManualReview,
    Deny,
    Error,
    AutoAccept,
    Review,
    Approve,
    ISO,
    OverAge,
    Rejected,
}
