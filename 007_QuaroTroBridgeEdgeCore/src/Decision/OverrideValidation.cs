/*
 * Helpers that check and interpret operator override input: required-field checks on PIN and
 * reason, the list of override targets, and turning a free-text selection into a verdict; results
 * of the input check come back as OverrideValidationResult.
 */
namespace QuaroTro.Bridge.Edge.Core.Decision;

public static class OverrideValidation
{
    /// <summary>
    /// The original verdict is not consulted; every call yields a one-item list holding Allow.
    /// </summary>
    public static IReadOnlyList<DecisionVerdict> GetAllowedOverrideVerdicts(DecisionVerdict originalVerdict)
    {
        return [DecisionVerdict.Allow];
    }

    /// <summary>
    /// The PIN is checked before the reason, so when both are blank only the PIN message is
    /// returned.
    /// </summary>
    public static OverrideValidationResult ValidateInputs(string? pin, string? reason)
    {
        if (string.IsNullOrWhiteSpace(pin))
        {
            return OverrideValidationResult.Invalid("PIN is required.");
        }

        if (string.IsNullOrWhiteSpace(reason))
        {
            return OverrideValidationResult.Invalid("Reason is required.");
        }

        return OverrideValidationResult.Valid();
    }

    /// <summary>
    /// Matching is case-insensitive on "Deny" only; null, empty or any other text, such as "deny "
    /// with a trailing space, falls back to Allow.
    /// </summary>
    public static DecisionVerdict ParseSelectedVerdict(string? selection)
    {
        if (string.Equals(selection, "Deny", StringComparison.OrdinalIgnoreCase))
        {
            return DecisionVerdict.Deny;
        }

        return DecisionVerdict.Allow;
    }
}

public sealed record OverrideValidationResult(
    bool IsValid,
    string? ErrorMessage)
{
    public static OverrideValidationResult Valid() => new(true, null);

    public static OverrideValidationResult Invalid(string message) => new(false, message);
}
