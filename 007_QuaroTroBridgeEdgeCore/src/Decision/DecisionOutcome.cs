namespace QuaroTro.Bridge.Edge.Core.Decision;

/// <summary>
/// Adult-lane verdict contract (Vision §7). Cloud miss / expired / mismatch → fail-closed ManualReview.
/// </summary>
public sealed record DecisionOutcome(
    DecisionVerdict Verdict,
    IReadOnlyList<ReviewReason> Reasons,
    EvidenceProfile Evidence,
    DateTime DecidedAtUtc)
{
    /// <summary>
    /// True for Deny and ManualReview verdicts; every other verdict is not actionable.
    /// </summary>
    public bool IsActionable =>
        Verdict is DecisionVerdict.Deny or DecisionVerdict.ManualReview;

    /// <summary>
    /// The first reason is treated as the primary one; an empty list yields the literal "None".
    /// </summary>
    public string PrimaryReason =>
        Reasons.Count > 0 ? Reasons[0].ToString() : "None";
}
