namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Result of the duplicate-detection step. NotDuplicate is the
/// common case; on duplicate the record carries AlertText.
/// </summary>
public sealed record DuplicateCheckResult(
    bool IsDuplicate,
    TimeSpan? Elapsed,
    string? AlertText,
    Decision.DecisionVerdict? OriginalVerdict = null,
    string? PriorSessionId = null)
{
    /// <summary>
    /// One shared instance for the common case; Elapsed, AlertText, OriginalVerdict and
    /// PriorSessionId are all null here.
    /// </summary>
    public static readonly DuplicateCheckResult NotDuplicate = new(false, null, null);
}
