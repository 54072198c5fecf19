using System;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Canonical loyalty-tier identifier set.
///
/// The empty-string entry is the "unset" sentinel for a guest that has no
/// classification yet.
/// </summary>
public static class LoyaltyTier
{
    /// <summary>
    /// Unset counts as known, so IsKnown accepts the empty string as a valid tier.
    /// </summary>
    public const string Unset = "";
    public const string Vip = "VIP";
    public const string Member = "Member";
    public const string Premium = "Premium";
    public const string Elite = "Elite";
    public const string Staff = "Staff";

    /// <summary>
    /// Canonical order: "" sentinel first, then the named tiers.
    /// </summary>
    public static readonly string[] All = new[]
    {
        Unset, Vip, Member, Premium, Elite, Staff,
    };

    public static bool IsKnown(string? value)
    {
        // Null is unknown and is kept distinct from the empty Unset value.
        if (value is null)
        {
            return false;
        }
        foreach (var tier in All)
        {
            // Ordinal — case-sensitive. A capitalisation or whitespace
            // variant is a different value that should be treated as
            // unknown rather than silently coerced.
            if (string.Equals(tier, value, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }
}
