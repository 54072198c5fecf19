/*
 * Override decisions are carried as immutable records: an OverrideRecord describes one verdict
 * change and checks its own shape, and an OverrideResult wraps success or failure.
 */
namespace QuaroTro.Bridge.Edge.Core.Decision;

public sealed record OverrideRecord(
    string SessionId,
    DecisionVerdict OriginalVerdict,
    DecisionVerdict OverrideVerdict,
    string ReasonText,
    string OverriddenByPinHash,
    DateTime OverriddenAtUtc)
{
    /// <summary>
    /// Only a Deny or ManualReview original can be overridden, only to Allow or Deny, and both the
    /// reason and PIN hash must be non-blank.
    /// </summary>
    public bool IsValid =>
        (OriginalVerdict == DecisionVerdict.Deny || OriginalVerdict == DecisionVerdict.ManualReview)
        && (OverrideVerdict == DecisionVerdict.Allow || OverrideVerdict == DecisionVerdict.Deny)
        && !string.IsNullOrWhiteSpace(ReasonText)
        && !string.IsNullOrWhiteSpace(OverriddenByPinHash);
}

public sealed record OverrideResult(
    bool Success,
    OverrideRecord? Record,
    string? ErrorMessage)
{
    /// <summary>
    /// A failed result always carries a null Record and the given message.
    /// </summary>
    public static OverrideResult Failed(string message) =>
        new(false, null, message);
}
